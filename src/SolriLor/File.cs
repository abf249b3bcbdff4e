using System;
using System.Linq;

namespace SolriLor
{
    /// <summary>
    /// A file system object whose descriptor type must be FileType.File.
    /// </summary>
    class File: FileSystemObject
    {
        public File(): base(FileType.File)
        {
        }

        /// <summary>
        /// Rejects descriptors of any other type, so callers can use the exception to skip folders
        /// and other objects.
        /// </summary>
        public File(ByteVector tlvStructure, ByteVector path, Evrivex evrivex): base(tlvStructure, path, evrivex) {
            if (FileType.File != Type)
            {
                throw new Exception("Attempt to create file object from illegal tlv.");
            }
        }

        /// <summary>
        /// Security attribute positions: 0 read, 1 update, 3 deactivate, 4 activate, 6 delete. The
        /// same positions are used by both getters and setters.
        /// </summary>
        public Role GetAccessRequirementRead()
        {
            return (Role)GetSecurityAttribute(0);
        }

        public Role GetAccessRequirementUpdate()
        {
            return (Role)GetSecurityAttribute(1);
        }

        public Role GetAccessRequirementActivate()
        {
            return (Role)GetSecurityAttribute(4);
        }

        public Role GetAccessRequirementDeactivate()
        {
            return (Role)GetSecurityAttribute(3);
        }

        public Role GetAccessRequirementDelete()
        {
            return (Role)GetSecurityAttribute(6);
        }

        /// <summary>
        /// Setting a requirement also updates the presence bit for that position in the attribute
        /// header byte.
        /// </summary>
        public void SetAccessRequirementRead(Role newRequirement)
        {
            SetSecurityAttribute(0, (byte)newRequirement);
        }

        public void SetAccessRequirementUpdate(Role newRequirement)
        {
            SetSecurityAttribute(1, (byte)newRequirement);
        }

        public void SetAccessRequirementActivate(Role newRequirement)
        {
            SetSecurityAttribute(4, (byte)newRequirement);
        }

        public void SetAccessRequirementDeactivate(Role newRequirement)
        {
            SetSecurityAttribute(3, (byte)newRequirement);
        }

        public void SetAccessRequirementDelete(Role newRequirement)
        {
            SetSecurityAttribute(6, (byte)newRequirement);
        }
    }
}
