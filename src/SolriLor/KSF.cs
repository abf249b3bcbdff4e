/*
 * KSF models a key or certificate file on the device, keeping its type, option and flag alongside
 * the FileSystemObject state it inherits. There are three ways to fill an object: from a TLV read
 * off the device, from parameters for a new file (InitFromParams, called by typed subclasses), or
 * from another KSF (InitFromKSF), which round-trips that object through BuildTLV and parses the
 * result back. BuildTLV writes the six-byte 0x85 record that InitKSFFromTLV reads, so the two must
 * change together. WriteKSFData selects the file and sends its data as a chain of commands through
 * Evrivex.SendCommand.
 */
using System;
using System.Linq;

namespace SolriLor
{
    class KSF : FileSystemObject
    {
        /// <summary>
        /// These three fields are set by InitFromParams or InitKSFFromTLV. For a CERT type,
        /// InitKSFFromTLV leaves the option and flag as they already were.
        /// </summary>
        protected KSFType KsfType;
        protected KSFOption KsfOption;
        protected KSFFlag KsfFlag;

        // Constructors
        public KSF() : base(FileType.KSF)
        {
        }

        // From TLV read from the device
        public KSF(ByteVector tlvStructure, ByteVector path, Evrivex evrivex) : base(tlvStructure, path, evrivex)
        {
            // Type comes from the base object. Anything other than FileType.KSF is rejected before
            // the KSF-specific fields are parsed.
            if (FileType.KSF != Type)
            {
                throw new Exception("Attempt to create KSF object from illegal tlv.");
            }
            InitKSFFromTLV(tlvStructure);
        }

        // Access to KSF flags
        public KSFType GetKSFType()
        {
            return KsfType;
        }

        public KSFFlag GetKSFFlag()
        {
            return KsfFlag;
        }

        public KSFOption GetKSFOption()
        {
            return KsfOption;
        }

        // Default KSF read for all KSF types
        public virtual ByteVector ReadKSFData()
        {
            // This default reads through the base ReadData. KSF_CERT overrides it with its own
            // block reads.
            return ReadData();
        }

        /// <summary>
        /// Writes the whole buffer into the key file. It checks that the data fits, selects the
        /// file, then sends the data in blocks of at most 248 bytes, where only the first command
        /// carries a size TLV for the whole buffer.
        /// </summary>
        public void WriteKSFData(ByteVector dataToWrite)
        {
            //Check KSF capacity
            long ksfSize = GetSizeAsNumber(), dataToWriteSize = dataToWrite.Size();
            // Equal sizes are allowed. Longer data fails before the file is selected or any
            // command is sent.
            if (ksfSize < dataToWriteSize)
            {
                throw new Exception("Provided data is larger than KSF size during attempt to write KSF data.");
            }

            // Select self
            SelectSelf();

            // Build data length TLV
            ByteVector dataSizeForTLV = ByteVector.FromLong(dataToWriteSize, 2);
            // The size TLV is tag 0x80, one length byte, then the total size from
            // ByteVector.FromLong with argument 2. It describes the whole buffer, not the block it
            // travels with.
            ByteVector dataSizeTLV = new ByteVector(2 + dataSizeForTLV.Size());
            dataSizeTLV.PushBack(0x80);
            dataSizeTLV.PushBack(dataSizeForTLV.Size());
            dataSizeTLV.Append(dataSizeForTLV);

            // Send data
            int offset = 0;
            // Full 248-byte blocks are sent only while more data follows, so the final block holds
            // 1 to 248 bytes, or 0 for empty input. For 600 bytes, blocks 0–248 and 248–496 go
            // here and 496–600 (104 bytes) goes last. For exactly 496 bytes, the second 248 bytes
            // go last.
            for(; offset + 248 < dataToWriteSize; offset += 248)
            {
                var blockToWrite = dataToWrite.SubVector(offset, offset + 248);
                WriteKSFDataBlock(dataSizeTLV, blockToWrite);
                // After the first block the size TLV is emptied, so later blocks carry only their
                // A5 data TLV. A write that fits in one block therefore sends the size TLV with
                // the last block.
                dataSizeTLV.Clear();
            }
            var lastBlock = dataToWrite.SubVector(offset, dataToWrite.Size());
            WriteKSFLastDataBlock(dataSizeTLV, lastBlock);
        }

        // KSF security attributes update
        public Role GetAccessRequirementRead()
        {
            // Each accessor reads one security attribute byte and casts it to Role. The byte is
            // whatever InitFromParams or the parsed TLV stored.
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Read);
        }

        public Role GetAccessRequirementUpdate()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Update);
        }
        public Role GetAccessRequirementUse()
        {
            return (Role)GetSecurityAttribute((byte)FileSecurityAttribute.Use);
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

        /// <summary>
        /// Builds the device TLV for this file. It takes the 0x62 value from the base TLV and
        /// appends the KSF record, so the output is the form InitKSFFromTLV accepts.
        /// </summary>
        public override ByteVector BuildTLV()
        {
            // Replace value field of OID (0x62) TLV with KSF characteristics
            ByteVector oidValueField = ReadTLVTagValue(base.BuildTLV(), 0x62);
            // Tag 0x85 with length 6 matches the exact-size check in InitKSFFromTLV. Only the
            // first three value bytes (type, option, flag) are read back; the last three are
            // written as fixed constants.
            oidValueField.PushBack(0x85);
            oidValueField.PushBack(6);
            oidValueField.PushBack((byte)KsfType);
            oidValueField.PushBack((byte)KsfOption);
            oidValueField.PushBack((byte)KsfFlag);
            oidValueField.PushBack(0xAA);
            oidValueField.PushBack(0x0);
            oidValueField.PushBack(0x0);

            // Save OID (0x62) TLV
            ByteVector result = new ByteVector(2);
            // The result holds only the 0x62 TLV, and its length is a single byte, so the value
            // field must stay under 256 bytes.
            result.PushBack(0x62);
            result.PushBack(oidValueField.Size());
            result.Append(oidValueField);

            return result;
        }

        // Internal methods
        // From parameters for KSF creation
        protected void InitFromParams(byte ksfID, KSFType ksfType, long ksfSize, KSFOption option, KSFFlag flag, Role owner, ByteVector path)
        {
            // Build name

            var fullName = new ByteVector(path.Size() + 2);
            // The full name is the path followed by 0x00 and the ID, so the ID is its last byte.
            // The setup commands in the subclasses send the last byte of Name as the key
            // reference.
            fullName.Append(path);
            fullName.PushBack(0);
            fullName.PushBack(ksfID);

            SetFullName(fullName);
            SetSize(ksfSize);

            KsfType = ksfType;
            KsfOption = option;
            KsfFlag = flag;

            // Update and destroy have same requirements
            if (KsfType == KSFType.GOST3410y12_PUB ||
                KsfType == KSFType.GOST34310_PUB ||
                KsfType == KSFType.RSA_PUB)
            {
                // The three public-key types get only Update and Delete assigned to the owner.
                // Read and Use are not set by this method.
                SetSecurityAttribute((byte)FileSecurityAttribute.Update, (byte)owner);
                SetSecurityAttribute((byte)FileSecurityAttribute.Delete, (byte)owner);
            }
            else
            {
                // Every other type gets Read, Update, Use and Delete from the owner. Neither
                // branch sets Activate or Deactivate.
                SetSecurityAttribute((byte)FileSecurityAttribute.Read, (byte)owner);
                SetSecurityAttribute((byte)FileSecurityAttribute.Update, (byte)owner);
                SetSecurityAttribute((byte)FileSecurityAttribute.Use, (byte)owner);
                SetSecurityAttribute((byte)FileSecurityAttribute.Delete, (byte)owner);
            }
        }

        // From OID (TLV)
        protected void InitKSFFromTLV(ByteVector tlvStructure)
        {
            // Looking for OID (0x62) TLV
            ByteVector oidValue = ReadTLVTagValue(tlvStructure, 0x62);
            // Without a 0x62 TLV there is nothing to parse, so construction fails here.
            if (oidValue == null)
            {
                throw new Exception("Wrong tlv during initialization of KSF from tlv.");
            }

            // Check KSF type
            ByteVector typeInfoTLV = ReadTLVTagValue(oidValue, 0x85);
            // The record must be exactly six bytes, as BuildTLV writes it. Byte 0 is the type,
            // byte 1 the option, byte 2 the flag.
            if (typeInfoTLV == null || typeInfoTLV.Size() != 0x06)
            {
                throw new Exception("Wrong KSF information size during initialization of KSF from tlv.");
            }

            KSFType type = (KSFType)typeInfoTLV.Get(0);
            switch (type)
            {
                // CERT checks neither option nor flag, so any values in bytes 1 and 2 are accepted
                // and ignored.
                case KSFType.CERT:
                    KsfType = KSFType.CERT;
                    break;
                case KSFType.GOST28147:
                    KsfType = KSFType.GOST28147;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.GOST28147_CFB: KsfOption = KSFOption.GOST28147_CFB; break;
                        case KSFOption.GOST28147_ECB: KsfOption = KSFOption.GOST28147_ECB; break;
                        case KSFOption.GOST28147_OFB: KsfOption = KSFOption.GOST28147_OFB; break;
                        default:
                            throw new Exception("Wrong KSF option of GOST 28147 key during initialization of KSF from tlv.");
                    }
                    // For GOST28147 the flag byte must equal exactly 1. The asymmetric types below
                    // instead test only bit 0.
                    if (typeInfoTLV.Get(2) == 1)
                    {
                        KsfFlag = KSFFlag.SYM;
                    }
                    else
                    {
                        throw new Exception("Wrong KSF flag of GOST 28147 key during initialization of KSF from tlv.");
                    }
                    break;
                case KSFType.GOST34310_PRIV:
                    KsfType = KSFType.GOST34310_PRIV;
                    switch((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.GOST34310_KT: KsfOption = KSFOption.GOST34310_KT; break;
                        case KSFOption.GOST34310_A: KsfOption = KSFOption.GOST34310_A; break;
                        case KSFOption.GOST34310_B: KsfOption = KSFOption.GOST34310_B; break;
                        case KSFOption.GOST34310_C: KsfOption = KSFOption.GOST34310_C; break;
                        case KSFOption.GOST3410y12_256_A: KsfOption = KSFOption.GOST3410y12_256_A; break;
                        default:
                            throw new Exception("Wrong KSF option of GOST 34310 private key during initialization of KSF from tlv.");
                    }
                    // Only the low bit of the flag byte is mapped, so 0x03 and 0x01 give the same
                    // flag.
                    switch((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of GOST 34310 private key during initialization of KSF from tlv.");
                    }
                    break;
                case KSFType.GOST34310_PUB:
                    KsfType = KSFType.GOST34310_PUB;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.GOST34310_KT: KsfOption = KSFOption.GOST34310_KT; break;
                        case KSFOption.GOST34310_A: KsfOption = KSFOption.GOST34310_A; break;
                        case KSFOption.GOST34310_B: KsfOption = KSFOption.GOST34310_B; break;
                        case KSFOption.GOST34310_C: KsfOption = KSFOption.GOST34310_C; break;
                        case KSFOption.GOST3410y12_256_A: KsfOption = KSFOption.GOST3410y12_256_A; break;
                        default:
                            throw new Exception("Wrong KSF option of GOST 34310 public key during initialization of KSF from tlv.");
                    }
                    switch ((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of GOST 34310 public key during initialization of KSF from tlv.");
                    }
                    break;
                case KSFType.RSA_PRIV:
                    KsfType = KSFType.RSA_PRIV;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.RSA_RABINTESTS0: KsfOption = KSFOption.RSA_RABINTESTS0; break;
                        case KSFOption.RSA_RABINTESTS1: KsfOption = KSFOption.RSA_RABINTESTS1; break;
                        case KSFOption.RSA_RABINTESTS2: KsfOption = KSFOption.RSA_RABINTESTS2; break;
                        default:
                            throw new Exception("Wrong KSF option of RSA private key during initialization of KSF from tlv.");
                    }
                    switch ((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of RSA private key during initialization of KSF from tlv.");
                    }
                    break;
                case KSFType.RSA_PUB:
                    KsfType = KSFType.RSA_PUB;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.RSA_RABINTESTS0: KsfOption = KSFOption.RSA_RABINTESTS0; break;
                        case KSFOption.RSA_RABINTESTS1: KsfOption = KSFOption.RSA_RABINTESTS1; break;
                        case KSFOption.RSA_RABINTESTS2: KsfOption = KSFOption.RSA_RABINTESTS2; break;
                        default:
                            throw new Exception("Wrong KSF option of RSA public key during initialization of KSF from tlv.");
                    }
                    switch ((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of RSA public key during initialization of KSF from tlv.");
                    }
                    break;
                // The 2012 key types accept KT, A, B and C, but not GOST3410y12_256_A, which the
                // GOST34310 types above do accept.
                case KSFType.GOST3410y12_PRIV:
                    KsfType = KSFType.GOST3410y12_PRIV;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.GOST34310_KT: KsfOption = KSFOption.GOST34310_KT; break;
                        case KSFOption.GOST34310_A: KsfOption = KSFOption.GOST34310_A; break;
                        case KSFOption.GOST34310_B: KsfOption = KSFOption.GOST34310_B; break;
                        case KSFOption.GOST34310_C: KsfOption = KSFOption.GOST34310_C; break;
                        default:
                            throw new Exception("Wrong KSF option of GOST 34.10 2012 private key during initialization of KSF from tlv.");
                    }
                    switch ((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of GOST 34310 private key during initialization of KSF from tlv.");
                    }
                    break;
                case KSFType.GOST3410y12_PUB:
                    KsfType = KSFType.GOST3410y12_PUB;
                    switch ((KSFOption)typeInfoTLV.Get(1))
                    {
                        case KSFOption.GOST34310_KT: KsfOption = KSFOption.GOST34310_KT; break;
                        case KSFOption.GOST34310_A: KsfOption = KSFOption.GOST34310_A; break;
                        case KSFOption.GOST34310_B: KsfOption = KSFOption.GOST34310_B; break;
                        case KSFOption.GOST34310_C: KsfOption = KSFOption.GOST34310_C; break;
                        default:
                            throw new Exception("Wrong KSF option of GOST 34.10 2012 public key during initialization of KSF from tlv.");
                    }
                    switch ((KSFFlag)(typeInfoTLV.Get(2) & 0x01))
                    {
                        case KSFFlag.ASYM_SIGN: KsfFlag = KSFFlag.ASYM_SIGN; break;
                        case KSFFlag.SYM: KsfFlag = KSFFlag.SYM; break;
                        default:
                            throw new Exception("Wrong KSF flag of GOST 34310 public key during initialization of KSF from tlv.");
                    }
                    break;
                default:
                    throw new Exception("Wrong KSF type during initialization of KSF from tlv.");
            }
            // Path is replaced by the default folder for the key type. This overrides whatever
            // path the TLV-based constructor passed to the base.
            Path = Evrivex.GetDefaultFolderByKSFType(KsfType);
        }

        // From KSF object
        protected void InitFromKSF(KSF ksf, Evrivex evrivex)
        {
            // Evrivex is assigned before parsing so that every later command on this object goes
            // to the given device object.
            Evrivex = evrivex;

            // The source is turned into a TLV and parsed twice, first by the base InitFromTLV and
            // then by InitKSFFromTLV. Only what BuildTLV writes, the single 0x62 TLV, carries
            // over.
            var tlv = ksf.BuildTLV();
            InitFromTLV(tlv);
            InitKSFFromTLV(tlv);

            // OnEvrivex is set only after both parses have returned without throwing.
            OnEvrivex = true;
        }

        // Build command to write KSF data block
        protected void WriteKSFDataBlock(ByteVector dataSizeTLV, ByteVector binaryData)
        {
            // Build data part
            ByteVector data = new ByteVector(dataSizeTLV.Size() + 2 + binaryData.Size());
            // The data part is the size TLV, which is empty after the first block, followed by an
            // A5 TLV with a one-byte length. With a two-byte size, the first 248-byte block gives
            // 4 + 2 + 248 = 254 data bytes.
            data.Append(dataSizeTLV);
            data.PushBack(0xA5);
            data.PushBack(binaryData.Size());
            data.Append(binaryData);

            // Build command
            ByteVector command = new ByteVector(5 + data.Size());
            // The only difference from WriteKSFLastDataBlock is this first byte: 0x10 here marks a
            // block that more blocks will follow, while 0x00 marks the last.
            command.PushBack(0x10);
            command.PushBack(0x24);
            command.PushBack(0x01);
            command.PushBack(0x00);
            // Lc is a single byte holding the data length. This is why blocks are capped at 248
            // bytes.
            command.PushBack(data.Size());
            command.Append(data);

            Evrivex.SendCommand(command);
        }

        // Build command to write KSF last data block
        protected void WriteKSFLastDataBlock(ByteVector dataSizeTLV, ByteVector binaryData)
        {
            // Build data part
            ByteVector data = new ByteVector(dataSizeTLV.Size() + 2 + binaryData.Size());
            data.Append(dataSizeTLV);
            data.PushBack(0xA5);
            data.PushBack(binaryData.Size());
            data.Append(binaryData);

            // Build command
            ByteVector command = new ByteVector(5 + data.Size());
            // A first byte of 0x00 closes the chain started by WriteKSFDataBlock, or forms a
            // one-command write on its own.
            command.PushBack(0x00);
            command.PushBack(0x24);
            command.PushBack(0x01);
            command.PushBack(0x00);
            command.PushBack(data.Size());
            command.Append(data);

            Evrivex.SendCommand(command);
        }
    }
}
