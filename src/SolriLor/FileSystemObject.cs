/*
 * Holds the attributes of one object in the token's file system and moves them to and from the
 * token. An object is either built locally through the setters and BuildTLV, or parsed from a tag
 * 0x62 TLV sent by the token, which binds it to an Evrivex and sets OnEvrivex. Reads and writes
 * select the object by its full name, path plus two-byte name, then send binary read or update
 * commands in chunks. Security attributes share one vector whose first byte marks which slots are
 * set.
 */
using System;
using System.Linq;

namespace SolriLor
{
    /// <summary>
    /// Base for token file system objects. OnEvrivex marks an object parsed from the token; such
    /// objects reject changes to name and size, and only they can be read, written or removed.
    /// </summary>
    class FileSystemObject
    {
        protected ByteVector Size = new ByteVector(2, 0x00);
        protected ByteVector SizeWithHeader = new ByteVector();
        protected ByteVector Name = new ByteVector();
        protected ByteVector Path = new ByteVector();
        protected ByteVector LcsInteger = new ByteVector();
        /// <summary>
        /// Byte 0 is the bitmask of set slots; bytes 1 to 14 hold the requirements for slots 0 to
        /// 13.
        /// </summary>
        protected ByteVector SecurityAttributes = new ByteVector(15, 0x00);
        protected FileType Type;
        protected Evrivex Evrivex;
        protected bool OnEvrivex;

        protected FileSystemObject(FileType fileType)
        {
            Type = fileType;
            OnEvrivex = false;
        }

        public FileSystemObject(ByteVector tlvStructure, ByteVector path, Evrivex evrivex)
        {
            InitFromTLV(tlvStructure);
            Evrivex = evrivex;
            ByteVector mf = new ByteVector(2);
            mf.PushBack(0x3F);
            mf.PushBack(0x00);
            // The root identifier 3F 00 is not kept as a path, so a child of the root has an empty
            // Path and its full name is just its own name.
            if (!mf.Equals(path))
            {
                Path = path;
            }
            OnEvrivex = true;
        }

        public virtual ByteVector BuildTLV()
        {
            // Layout: 62 L, then 80 L size, 82 02 type 00, 83 L name and 86 L attributes. Each
            // length is one byte, so each part must stay under 256 bytes. With two-byte size and
            // name and 15 attribute bytes the inner part is 4 + 4 + 4 + 17 = 29 bytes, giving 62
            // 1D followed by those 29. Path, SizeWithHeader and LcsInteger are not written.
            ByteVector innerTLV = new ByteVector(100);
            innerTLV.PushBack(0x80);
            innerTLV.PushBack(Size.Size());
            innerTLV.Append(Size);
            innerTLV.PushBack(0x82);
            innerTLV.PushBack(0x02);
            innerTLV.PushBack((byte)Type);
            innerTLV.PushBack(0x00);
            innerTLV.PushBack(0x83);
            innerTLV.PushBack(Name.Size());
            innerTLV.Append(Name);
            innerTLV.PushBack(0x86);
            innerTLV.PushBack(SecurityAttributes.Size());
            innerTLV.Append(SecurityAttributes);
            ByteVector outerTLV = new ByteVector(100);
            outerTLV.PushBack(0x62);
            outerTLV.PushBack(innerTLV.Size());
            outerTLV.Append(innerTLV);

            return outerTLV;
        }

        public ByteVector GetSize()
        {
            return new ByteVector(Size);
        }
        
        public long GetSizeAsNumber()
        {
            return Size.ToLong();
        }
        
        public ByteVector GetSizeWithHeader()
        {
            // Tag 0x81 is optional in InitFromTLV, so on a parsed object without it this field is
            // null and the copy throws; GetLCSInteger does the same for tag 0x8A.
            return new ByteVector(SizeWithHeader);
        }

        public ByteVector GetName()
        {
            return new ByteVector(Name);
        }

        public ByteVector GetPath()
        {
            return new ByteVector(Path);
        }

        public ByteVector GetFullName()
        {
            // Path 50 00 and name 12 34 give 50 00 12 34, the identifier used to select or remove
            // the object.
            ByteVector fullName = new ByteVector(Path.Size() + Name.Size());
            fullName.Append(Path);
            fullName.Append(Name);
            return fullName;
        }

        public ByteVector GetLCSInteger()
        {
            return new ByteVector(LcsInteger);
        }

        public ByteVector GetRawSecurityAttributes()
        {
            return new ByteVector(SecurityAttributes);
        }

        public void SetFullName(ByteVector fullName)
        {
            if (OnEvrivex)
            {
                throw new Exception("Attempt to change full name of the FSO that is already saved to device memory.");
            }
            // The last two bytes become the name and the rest the path: 50 00 12 34 gives path 50
            // 00 and name 12 34, and two bytes alone get an empty path. The length checks keep
            // SubVector off empty ranges, which return null.
            if (fullName.Size() < 2)
            {
                throw new Exception("Wrong full name during attempt to change full name of the FSO.");
            }
            if (2 == fullName.Size())
            {
                SetPathAndName(new ByteVector(), fullName);
            }
            else
            {
                SetPathAndName(fullName.SubVector(0, fullName.Size() - 2), fullName.SubVector(fullName.Size() - 2, fullName.Size()));
            }
        }

        public void SetPathAndName(ByteVector path, ByteVector name)
        {
            if (OnEvrivex)
            {
                throw new Exception("Attempt to change full name of the FSO that is already saved to device memory.");
            }
            Path = new ByteVector(path);
            Name = new ByteVector(name);
        }
        
        public void SetSize(ByteVector fsoSize)
        {
            if (OnEvrivex)
            {
                throw new Exception("Attempt to change size of the FSO that is already saved to device memory.");
            }
            if (fsoSize.Size() != 2)
            {
                throw new Exception("Wrong size format during attempt to change FSO size.");
            }
            Size = new ByteVector(fsoSize);
        }

        /// <summary>
        /// This overload skips the OnEvrivex check that the ByteVector overload enforces. Values 0
        /// to 255 are padded to two bytes; values above 0xFFFF throw.
        /// </summary>
        public void SetSize(long fsoSize)
        {
            // 300 gives 01 2C and is kept as is, 5 gives 05 and becomes 00 05, and 70000 gives
            // three bytes and throws; a negative value yields one byte from its low bits.
            ByteVector size = ByteVector.FromLong(fsoSize);
            if (2 == size.Size())
            {
                Size = size;
            }
            else if (1 == size.Size())
            {
                Size = new ByteVector(new byte[] { 0 });
                Size.Append(size);
            }
            else
            {
                throw new Exception("Specified FSO size is not supported (too large).");
            }
        }
        
        public ByteVector ReadData()
        {
            if (!OnEvrivex)
            {
                throw new Exception("Attempt to read data from the FSO that is not in device memory.");
            }
            SelectSelf();

            long size = GetSizeAsNumber();
            ByteVector response = new ByteVector((int)size);
            // Steps of 256 with the offset split into P1 and P2: a size of 600 reads at 00 00, 01
            // 00 and 02 00, appending each response in order.
            for (long offset = 0; offset < size; offset += 256)
            {
                response.Append(ReadDataBlock((byte)(offset / 256), (byte)(offset % 256)));
            }
            return response;
        }

        public void WriteData(ByteVector binaryData)
        {
            if (false == OnEvrivex)
            {
                throw new Exception("Attempt to write data to the FSO that is not in device memory.");
            }

            // Oversized data throws before anything is sent; empty data still selects the object
            // but sends no write.
            long fsoSize = GetSizeAsNumber();
            long sourceSize = binaryData.Size();
            if (fsoSize < sourceSize)
            {
                throw new Exception("Provided data is larger than FSO size during attempt to write data to the FSO.");
            }
            SelectSelf();
            // Chunks are 255 bytes because the length goes into one command byte: 600 bytes go out
            // as 255 at offset 00 00, 255 at 00 FF and 90 at 01 FE.
            for (int offset = 0; offset < sourceSize; offset += 255)
            {
                ByteVector dataBlock = null;
                if (sourceSize - offset <= 255)
                {
                    dataBlock = binaryData.SubVector(offset, binaryData.Size());
                }
                else
                {
                    dataBlock = binaryData.SubVector(offset, offset + 255);
                }
                WriteDataBlock((byte)(offset / 256), (byte)(offset % 256), dataBlock);
            }
        }

        public void RemoveFromEvrivex()
        {
            if (!OnEvrivex)
            {
                throw new Exception("Attempt to remove the FSO that is not in device memory.");
            }
            // After removal the object counts as local again: name and size can be set, and read,
            // write and remove throw.
            Evrivex.RemoveFileSystemObject(GetFullName());
            OnEvrivex = false;
        }

        protected ByteVector ReadTLVTagValue(ByteVector tlvStructure, Byte tagToFind)
        {
            // Scans one flat level of one-byte tags and lengths without entering nested values.
            // Looking for 0x83 in 80 02 00 20 83 02 12 34 skips four bytes and returns 12 34. A
            // missing tag gives null, as does a zero length, because SubVector returns null for an
            // empty range.
            int cursor = 0;
            while (cursor < tlvStructure.Size())
            {
                Byte tempTag = tlvStructure.Get(cursor);
                cursor++;
                Byte tempLength = tlvStructure.Get(cursor);
                cursor++;
                if (tagToFind == tempTag)
                {
                    return tlvStructure.SubVector(cursor, cursor + tempLength);
                }
                cursor = cursor + tempLength;
            }
            return null;
        }

        protected void InitFromTLV(ByteVector tlvStructure)
        {
            // Tag 0x62 wraps everything, so it is unwrapped first and the other tags are searched
            // inside. Tags 0x80, 0x82, 0x83 and 0x86 are required, and an empty value counts as
            // missing; 0x81 and 0x8A may be absent and leave their fields null.
            ByteVector innerTlv = ReadTLVTagValue(tlvStructure, 0x62);
            if (innerTlv == null)
            {
                throw new Exception("Attempt to build FSO from broken tlv.");
            }
            Size = ReadTLVTagValue(innerTlv, 0x80);
            if (Size == null)
            {
                throw new Exception("Attempt to build FSO from broken tlv.");
            }
            SizeWithHeader = ReadTLVTagValue(innerTlv, 0x81);
            ByteVector fileType = ReadTLVTagValue(innerTlv, 0x82);
            if (fileType == null)
            {
                throw new Exception("Attempt to build FSO from broken tlv.");
            }
            Type = (FileType)fileType.Get(0);
            Name = ReadTLVTagValue(innerTlv, 0x83);
            if (Name == null)
            {
                throw new Exception("Attempt to build FSO from broken tlv.");
            }
            LcsInteger = ReadTLVTagValue(innerTlv, 0x8A);
            SecurityAttributes = ReadTLVTagValue(innerTlv, 0x86);
            if (SecurityAttributes == null)
            {
                throw new Exception("Attempt to build FSO from broken tlv.");
            }
        }

        protected byte GetSecurityAttribute(int position)
        {
            return GetSecurityAttribute((byte) position);
        }

        protected byte GetSecurityAttribute(byte position)
        {
            return SecurityAttributes.Get(position + 1);
        }

        protected void SetSecurityAttribute(int position, byte value)
        {
            SetSecurityAttribute((byte)position, value);
        }
        
        protected void SetSecurityAttribute(byte position, byte value)
        {
            SecurityAttributes.Set(position + 1, value);
            // Bit n of byte 0 marks slot n as set: writing 05 to slot 2 stores 05 at index 3 and
            // ORs in 04, and writing 0 clears it with 0xFF - 04 = FB. The mask covers slots 0 to
            // 7.
            byte bitMask = (byte)Math.Pow(2, position);
            if (0 != value) 
            {
                int updatedFlags = (SecurityAttributes.Get(0) | bitMask);
                SecurityAttributes.Set(0, (byte)updatedFlags);
            }
            else
            {
                int reversedMask = (0xFF - bitMask);
                int updatedFlags = (SecurityAttributes.Get(0) & reversedMask);
                SecurityAttributes.Set(0, (byte)updatedFlags);
            }
        }

        protected void SelectSelf()
        {
            // The read and update commands carry no identifier, so they act on what this selects.
            Evrivex.SelectFileSystemObject(GetFullName());
        }

        protected ByteVector ReadDataBlock(byte offsetHighByte, byte offsetLowByte)
        {
            // ISO 7816-4 READ BINARY: class 00, instruction B0, offset in P1 and P2, and Le 00
            // asking for up to 256 bytes.
            ByteVector readDataCommand = new ByteVector(5);
            readDataCommand.PushBack(0x00);
            readDataCommand.PushBack(0xB0);
            readDataCommand.PushBack(offsetHighByte);
            readDataCommand.PushBack(offsetLowByte);
            readDataCommand.PushBack(0x00);
            
            return Evrivex.SendCommand(readDataCommand);
        }

        protected void WriteDataBlock(byte offsetHighByte, byte offsetLowByte, ByteVector binaryData)
        {
            // ISO 7816-4 UPDATE BINARY: class 00, instruction D6, offset in P1 and P2, then a
            // one-byte length and the data.
            ByteVector writeDataCommand = new ByteVector(5 + binaryData.Size());
            writeDataCommand.PushBack(0x00);
            writeDataCommand.PushBack(0xD6);
            writeDataCommand.PushBack(offsetHighByte);
            writeDataCommand.PushBack(offsetLowByte);
            writeDataCommand.PushBack(binaryData.Size());
            writeDataCommand.Append(binaryData);

            Evrivex.SendCommand(writeDataCommand);
        }
    }
}
