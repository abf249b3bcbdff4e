/*
 * Lists the direct children of a folder on the token. Each list method selects the folder, asks
 * for the first child, then keeps asking for the child after the previous child's name until the
 * token answers 6A 82, reselecting the folder after each of these selects. Every child TLV is
 * tried as the wanted type; when that constructor throws, the child is parsed as a plain
 * FileSystemObject only to get its name, so the walk goes on past children of other types. Folder
 * security slots are positions 0 to 4 and 6.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriLor
{
    class Folder : FileSystemObject
    {
        public Folder() : base(FileType.Folder)
        {
        }

        public Folder(ByteVector tlvStructure, ByteVector path, Evrivex evrivex) : base(tlvStructure, path, evrivex) {
            // Same check as in File's constructor; the list methods rely on this throw to pass
            // over children that are not folders.
            if (FileType.Folder != Type)
            {
                throw new Exception("Attempt to create folder object from illegal tlv");
            }
        }

        public List<File> GetFileList()
        {
            if (!OnEvrivex)
            {
                throw new Exception("Attempt to list files in folder that is not in device memory.");
            }
            SelectSelf();
            List<File> result = new List<File>();

            ByteVector firstChild = GetFirstChildFSO();
            // A folder with no children gets 6A 82 on the first select, which yields null and an
            // empty list.
            if (null == firstChild)
            {
                return result;
            }
            File temFile;
            ByteVector tempFsoName;
            try {
                // Children get this folder's full name as their path; for the root 3F 00 the base
                // constructor drops it.
                temFile = new File(firstChild, GetFullName(), Evrivex);
                result.Add(temFile);
                tempFsoName = temFile.GetName();
            }
            catch 
            {
                // If this plain parse also throws, as for a broken TLV, the exception leaves the
                // method and no list is returned.
                FileSystemObject temFso = new FileSystemObject(firstChild, GetFullName(), Evrivex);
                tempFsoName = temFso.GetName();
            }
            // The next child is found by the previous child's name whatever its type, so the walk
            // covers every child while only matching ones are added.
            ByteVector nextChild = GetNextChildFSO(tempFsoName);
            while (null != nextChild)
            {
                try
                {
                    temFile = new File(nextChild, GetFullName(), Evrivex);
                    result.Add(temFile);
                    tempFsoName = temFile.GetName();
                } catch
                {
                    FileSystemObject temFso = new FileSystemObject(nextChild, GetFullName(), Evrivex);
                    tempFsoName = temFso.GetName();
                }
                nextChild = GetNextChildFSO(tempFsoName);
            }
            return result;
        }

        public List<KSF> GetKSFList()
        {
            if (false == OnEvrivex)
            {
                throw new Exception("Attempt to list KSFs in folder that is not in device memory.");
            }
            SelectSelf();
            List<KSF> result = new List<KSF>();

            ByteVector firstChild = GetFirstChildFSO();
            if (null == firstChild)
            {
                return result;
            }
            KSF temKSF;
            ByteVector tempFsoName;
            try {
                // Same walk as GetFileList with KSF as the wanted type; KSF's constructor decides
                // which TLVs it accepts.
                temKSF = new KSF(firstChild, GetFullName(), Evrivex);
                result.Add(temKSF);
                tempFsoName = temKSF.GetName();
            }
            catch
            {
                FileSystemObject temFso = new FileSystemObject(firstChild, GetFullName(), Evrivex);
                tempFsoName = temFso.GetName();
            }
            ByteVector nextChild = GetNextChildFSO(tempFsoName);
            while (null != nextChild)
            {
                try
                {
                    temKSF = new KSF(nextChild, GetFullName(), Evrivex);
                    result.Add(temKSF);
                    tempFsoName = temKSF.GetName();
                }
                catch
                {
                    FileSystemObject temFso = new FileSystemObject(nextChild, GetFullName(), Evrivex);
                    tempFsoName = temFso.GetName();
                }
                nextChild = GetNextChildFSO(tempFsoName);
            }
            return result;
        }

        public List<Folder> GetFolderList()
        {
            if (!OnEvrivex)
            {
                throw new Exception("Attempt to list KSFs in folder that is not in device memory.");
            }
            SelectSelf();
            List<Folder> result = new List<Folder>();

            ByteVector firstChild = GetFirstChildFSO();
            if (null == firstChild)
            {
                return result;
            }
            Folder temFolder;
            ByteVector tempFsoName;
            try
            {
                // Children accepted as folders are not walked further, so the list holds direct
                // children only.
                temFolder = new Folder(firstChild, GetFullName(), Evrivex);
                result.Add(temFolder);
                tempFsoName = temFolder.GetName();
            }
            catch
            {
                FileSystemObject temFso = new FileSystemObject(firstChild, GetFullName(), Evrivex);
                tempFsoName = temFso.GetName();
            }
            ByteVector nextChild = GetNextChildFSO(tempFsoName);
            while (null != nextChild)
            {
                try
                {
                    temFolder = new Folder(nextChild, GetFullName(), Evrivex);
                    result.Add(temFolder);
                    tempFsoName = temFolder.GetName();
                }
                catch
                {
                    FileSystemObject temFso = new FileSystemObject(nextChild, GetFullName(), Evrivex);
                    tempFsoName = temFso.GetName();
                }
                nextChild = GetNextChildFSO(tempFsoName);
            }
            return result;
        }

        public Role GetAccessRequirementCreate()
        {
            // These fixed positions differ from File's FileSecurityAttribute slots and pass
            // through the int overload, which casts them to byte.
            return (Role)GetSecurityAttribute(0);
        }

        public Role GetAccessRequirementCreateSpecial()
        {
            return (Role)GetSecurityAttribute(1);
        }
        public Role GetAccessRequirementPut()
        {
            return (Role)GetSecurityAttribute(2);
        }

        public Role GetAccessRequirementActivate()
        {
            return (Role)GetSecurityAttribute(4);
        }

        /// <summary>
        /// Deactivate uses slot 3 and Activate slot 4; the setters below use the same pairs.
        /// </summary>
        public Role GetAccessRequirementDeactivate()
        {
            return (Role)GetSecurityAttribute(3);
        }

        public Role GetAccessRequirementDelete()
        {
            // Slot 6 holds the delete requirement; slot 5 is not read or written here.
            return (Role)GetSecurityAttribute(6);
        }

        public void SetAccessRequirementCreate(Role newRequirement)
        {
            SetSecurityAttribute(0, (byte)newRequirement);
        }

        public void SetAccessRequirementCreateSpecial(Role newRequirement)
        {
            SetSecurityAttribute(1, (byte)newRequirement);
        }

        public void SetAccessRequirementPut(Role newRequirement)
        {
            SetSecurityAttribute(2, (byte)newRequirement);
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

        protected ByteVector GetFirstChildFSO()
        {
            // Selecting the child moves the token's selection away, so the folder is selected
            // again before the caller sends its next select.
            ByteVector response = SelectFirstChildFSO();
            SelectSelf();
            return response;
        }

        protected ByteVector SelectFirstChildFSO()
        {
            // SELECT with P1 00, P2 04, no data and Le 00; the response body is used as the first
            // child's TLV.
            ByteVector selectCommand = new ByteVector(5);
            selectCommand.PushBack(0x00);
            selectCommand.PushBack(0xA4);
            selectCommand.PushBack(0x00);
            selectCommand.PushBack(0x04);
            selectCommand.PushBack(0x00);

            // Errors are not checked on send because 6A 82 is an expected answer; the last two
            // bytes are popped as SW2 then SW1. 90 00 returns the rest, 6A 82 means no child and
            // returns null, and any other pair throws EvrivexException.
            ByteVector result = Evrivex.SendCommandWithoutErrorCheck(selectCommand);
            int statusCode2 = result.PopBackUnsigned();
            int statusCode1 = result.PopBackUnsigned();
            if (0x90 == statusCode1 && 0x00 == statusCode2)
            {
                return result;
            }
            else if (0x6A == statusCode1 && 0x82 == statusCode2)
            {
                return null;
            }
            else
            {
                throw new EvrivexException(statusCode1, statusCode2);
            }
        }

        protected ByteVector GetNextChildFSO(ByteVector fsoName)
        {
            ByteVector response = SelectNextChildFSO(fsoName);
            SelectSelf();
            return response;
        }

        protected ByteVector SelectNextChildFSO(ByteVector fsoName)
        {
            // Same as the first-child select, but with P2 06 and the previous child's name as data
            // after a one-byte length, then Le 00; 6A 82 here ends the walk.
            ByteVector selectCommand = new ByteVector(6 + fsoName.Size());
            selectCommand.PushBack(0x00);
            selectCommand.PushBack(0xA4);
            selectCommand.PushBack(0x00);
            selectCommand.PushBack(0x06);
            selectCommand.PushBack(fsoName.Size());
            selectCommand.Append(fsoName);
            selectCommand.PushBack(0x00);

            ByteVector result = Evrivex.SendCommandWithoutErrorCheck(selectCommand);
            int statusCode2 = result.PopBackUnsigned();
            int statusCode1 = result.PopBackUnsigned();
            if (0x90 == statusCode1 && 0x00 == statusCode2)
            {
                return result;
            }
            else if (0x6A == statusCode1 && 0x82 == statusCode2)
            {
                return null;
            }
            else
            {
                throw new EvrivexException(statusCode1, statusCode2);
            }
        }
    }
}
