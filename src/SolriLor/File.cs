/*
 * Represents a token object of type FileType.File, built either empty for local setup or from a
 * TLV read off the token. Its access-requirement accessors map each FileSecurityAttribute to a
 * slot in the inherited security attribute bytes, where the base class stores the Role value and
 * keeps the bitmask in byte 0 in step.
 */
using System;
using System.Linq;

namespace SolriLor
{
    class File: FileSystemObject
    {
        public File(): base(FileType.File)
        {
        }

        public File(ByteVector tlvStructure, ByteVector path, Evrivex evrivex): base(tlvStructure, path, evrivex) {
            // The base constructor has already parsed the TLV and set Type, so any other type is
            // rejected here; the Folder list methods catch this throw to pass over children that
            // are not files.
            if (FileType.File != Type)
            {
                throw new Exception("Attempt to create file object from illegal tlv.");
            }
        }

        public Role GetAccessRequirementRead()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Read);
        }

        public Role GetAccessRequirementUpdate()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Update);
        }

        public Role GetAccessRequirementActivate()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Activate);
        }

        public Role GetAccessRequirementDeactivate()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Deactivate);
        }

        public Role GetAccessRequirementDelete()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Delete);
        }

        public void SetAccessRequirementRead(Role newRequirement)
        {
            SetSecurityAttribute((byte)FileSecurityAttribute.Read, (byte)newRequirement);
        }

        public void SetAccessRequirementUpdate(Role newRequirement)
        {
            SetSecurityAttribute((byte)FileSecurityAttribute.Update, (byte)newRequirement);
        }

        public void SetAccessRequirementActivate(Role newRequirement)
        {
            SetSecurityAttribute((byte)FileSecurityAttribute.Activate, (byte)newRequirement);
        }

        public void SetAccessRequirementDeactivate(Role newRequirement)
        {
            SetSecurityAttribute((byte)FileSecurityAttribute.Deactivate, (byte)newRequirement);
        }

        public void SetAccessRequirementDelete(Role newRequirement)
        {
            SetSecurityAttribute((byte)FileSecurityAttribute.Delete, (byte)newRequirement);
        }
    }
}
