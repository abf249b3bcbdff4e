/*
 * Symmetric key file (fixed size 32, SYM flag) that runs encryption, decryption and MAC
 * computation or checking on the device. Each public method first sends a setup command that names
 * this key by the last byte of Name, then streams the data in blocks. Non-final blocks start with
 * 0x10 and the final block with 0x00, so a block's results rely on the setup sent just before it.
 * Status words are checked inside Evrivex.SendCommand, except in MAC verification, which maps
 * 0x6996 to false.
 */
using System;
using System.Linq;

namespace SolriLor
{
    class KSF_GOST28147 : KSF
    {
        // Constructors
        // From universal KSF object
        public KSF_GOST28147(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_GOST28147(byte ksfID, KSFOption option, Role owner, ByteVector path)
        {
            // The key size is fixed at 32 and the flag at SYM, the only flag InitKSFFromTLV
            // accepts for this type.
            InitFromParams(ksfID, KSFType.GOST28147, 32, option, KSFFlag.SYM, owner, path);
        }

        // Encrypt/decrypt
        public ByteVector EncryptData(GOST28147Mode mode, ByteVector sync, ByteVector dataToEncrypt)
        {
            // The setup must come first, since the block commands carry no key or mode of their
            // own.
            SetupEncryptionAndDecryption(mode, sync);
            ByteVector encryptedData = new ByteVector();
            int offset = 0, dataToEncryptSize = dataToEncrypt.Size();

            bool firstBlock = true;
            // Blocks of 248 bytes are sent while more than 248 remain, so the last block holds 1
            // to 248 bytes, or 0 for empty input.
            while (dataToEncryptSize - offset > 248)
            {
                var blockToEncrypt = dataToEncrypt.SubVector(offset, offset + 248);
                // Only the first block expects one extra output byte (Le = size + 1). For 300
                // bytes, a 248-byte block returns 249 bytes and the last 52 return 52, so the
                // result is 301 bytes.
                var encryptedBlock = EncryptDataBlock(firstBlock, blockToEncrypt);
                encryptedData.Append(encryptedBlock);
                offset += 248;
                firstBlock = false;
            }
            var lastDataBlock = dataToEncrypt.SubVector(offset, dataToEncrypt.Size());
            var encryptedLastDataBlock = EncryptLastDataBlock(firstBlock, lastDataBlock);
            encryptedData.Append(encryptedLastDataBlock);

            return encryptedData;
        }

        public ByteVector DecryptData(GOST28147Mode mode, ByteVector sync, ByteVector dataToDecrypt)
        {
            SetupEncryptionAndDecryption(mode, sync);
            ByteVector decryptedData = new ByteVector();

            int offset = 0, dataToDecryptSize = dataToDecrypt.Size();
            // Decryption mirrors encryption: the first block is 249 bytes and expects 248 back,
            // and later blocks are 248 in and 248 out. The 301 bytes from the encryption example
            // split into 249 then 52, which decrypt back to 300.
            int blockSize = 249;
            bool firstBlock = true;
            while (dataToDecryptSize - offset > blockSize)
            {
                var blockToDecrypt = dataToDecrypt.SubVector(offset, offset + blockSize);
                var decryptedBlock = DecryptDataBlock(blockToDecrypt, firstBlock);
                decryptedData.Append(decryptedBlock);
                offset += blockSize;
                blockSize = 248;
                firstBlock = false;
            }
            var lastDataBlock = dataToDecrypt.SubVector(offset, dataToDecrypt.Size());
            var decryptedLastDataBlock = DecryptLastDataBlock(lastDataBlock, firstBlock);
            decryptedData.Append(decryptedLastDataBlock);

            return decryptedData;
        }

        public ByteVector ComputeCryptographicChecksum(ByteVector dataToProceed)
        {
            // Non-final blocks only feed the device, and their responses are dropped. The MAC
            // comes from the last block alone.
            SetupMAC();
            int offset = 0, dataSize = dataToProceed.Size();
            while (dataSize - offset > 248)
            {
                var blockToProceed = dataToProceed.SubVector(offset, offset + 248);
                CccDataBlock(blockToProceed);
                offset += 248;
            }
            var lastDataBlock = dataToProceed.SubVector(offset, dataToProceed.Size());
            return CccLastDataBlock(lastDataBlock);
        }

        public bool VerifyCryptographicChecksum(ByteVector dataToProceed, ByteVector MAC)
        {
            SetupMAC();
            int offset = 0, dataSize = dataToProceed.Size();
            // The last block keeps at most 247 bytes, so that its Lc, with the header and MAC
            // bytes, fits the one length byte; it may be left empty.
            while (dataSize - offset > 247)
            {
                var blockToProceed = dataToProceed.SubVector(offset, offset + 248);
                VccDataBlock(blockToProceed);
                offset += 248;
            }
            var lastDataBlock = dataToProceed.SubVector(offset, dataToProceed.Size()) ?? new ByteVector();
            return VccLastDataBlock(lastDataBlock, MAC);
        }

        // Internal methods
        // SE selection
        protected void SetupEncryptionAndDecryption(GOST28147Mode mode, ByteVector sync)
        {
            // Build TLV
            ByteVector setEncSettingsTLV = new ByteVector(100);
            // Tag 0x83 with length 1 carries the key reference, taken from the last byte of Name.
            setEncSettingsTLV.PushBack(0x83);
            setEncSettingsTLV.PushBack(0x01);
            if (!Name.IsEmpty())
            {
                setEncSettingsTLV.PushBack(Name.Back());
            }
            else
            {
                throw new Exception("Empty key file name during an attempt to setup encryption.");
            }

            // The sync TLV (0x87) is added only for a non-empty sync. Its length is one byte, so
            // sync must be under 256 bytes.
            if (sync.Size() > 0)
            {
                setEncSettingsTLV.PushBack(0x87);
                setEncSettingsTLV.PushBack(sync.Size());
                setEncSettingsTLV.Append(sync);
            }

            // The mode TLV (0x89) is left out for DEFAULT.
            if (mode != GOST28147Mode.DEFAULT)
            {
                setEncSettingsTLV.PushBack(0x89);
                setEncSettingsTLV.PushBack(0x01);
                setEncSettingsTLV.PushBack((byte)mode);
            }

            // Build command
            ByteVector command = new ByteVector(5 + setEncSettingsTLV.Size());
            command.PushBack(0x00);
            command.PushBack(0x22);
            command.PushBack(0xC1);
            command.PushBack(0xB8);
            command.PushBack(setEncSettingsTLV.Size());
            command.Append(setEncSettingsTLV);
            Evrivex.SendCommand(command);
        }

        // Encryption
        // Encrypt data block
        protected ByteVector EncryptDataBlock(bool firstBlock, ByteVector dataToEncrypt)
        {
            ByteVector command = new ByteVector(5 + dataToEncrypt.Size() + 1);
            // Apart from the first byte (0x10 here, 0x00 in EncryptLastDataBlock), the two
            // encryption commands are the same. The trailing byte is Le.
            command.PushBack(0x10);
            command.PushBack(0x2A);
            command.PushBack(0x86);
            command.PushBack(0x80);
            command.PushBack(dataToEncrypt.Size());
            command.Append(dataToEncrypt);
            if (firstBlock)
            {
                command.PushBack(dataToEncrypt.Size() + 1);
            }
            else
            {
                command.PushBack(dataToEncrypt.Size());
            }

            return Evrivex.SendCommand(command);
        }

        // Encrypt last data block
        protected ByteVector EncryptLastDataBlock(bool firstBlock, ByteVector dataToEncrypt)
        {
            ByteVector command = new ByteVector(5 + dataToEncrypt.Size() + 1);
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x86);
            command.PushBack(0x80);
            command.PushBack(dataToEncrypt.Size());
            command.Append(dataToEncrypt);
            if (firstBlock)
            {
                command.PushBack(dataToEncrypt.Size() + 1);
            }
            else
            {
                command.PushBack(dataToEncrypt.Size());
            }

            return Evrivex.SendCommand(command);
        }

        // Decryption
        // Decrypt data block
        protected ByteVector DecryptDataBlock(ByteVector dataToDecrypt, bool firstBlock)
        {
            // Build command
            ByteVector command = new ByteVector(5 + dataToDecrypt.Size() + 1);
            command.PushBack(0x10);
            command.PushBack(0x2A);
            command.PushBack(0x80);
            command.PushBack(0x86);
            command.PushBack(dataToDecrypt.Size());
            command.Append(dataToDecrypt);
            if (firstBlock)
            {
                // For the first block Le is one less than the input, matching the extra byte that
                // encryption adds to its first block.
                command.PushBack(dataToDecrypt.Size() - 1);
            }
            else
            {
                command.PushBack(dataToDecrypt.Size());
            }

            return Evrivex.SendCommand(command);
        }

        // Decrypt last data block
        protected ByteVector DecryptLastDataBlock(ByteVector dataToDecrypt, bool firstBlock)
        {
            // Build command
            ByteVector command = new ByteVector(5 + dataToDecrypt.Size() + 1);
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x80);
            command.PushBack(0x86);
            command.PushBack(dataToDecrypt.Size());
            command.Append(dataToDecrypt);
            if (firstBlock)
            {
                command.PushBack(dataToDecrypt.Size() - 1);
            }
            else
            {
                command.PushBack(dataToDecrypt.Size());
            }

            return Evrivex.SendCommand(command);
        }

        // Cryptographic checksum 
        // Verify/Compute cryptographic checksum setup
        protected void SetupMAC()
        {
            // Build TLV
            ByteVector setMacCalcFileSettingsTLV = new ByteVector(3);
            // MAC setup sends the same 0x83 key reference TLV as encryption setup, but with B4 as
            // the fourth command byte instead of B8.
            setMacCalcFileSettingsTLV.PushBack(0x83);
            setMacCalcFileSettingsTLV.PushBack(0x01);
            if (!Name.IsEmpty())
            {
                setMacCalcFileSettingsTLV.PushBack(Name.Back());
            }
            else
            {
                throw new Exception("Empty key file name during an attempt to setup MAC.");
            }

            // Build command
            ByteVector command = new ByteVector(5 + setMacCalcFileSettingsTLV.Size());
            command.PushBack(0x00);
            command.PushBack(0x22);
            command.PushBack(0xC1);
            command.PushBack(0xB4);
            command.PushBack(setMacCalcFileSettingsTLV.Size());
            command.Append(setMacCalcFileSettingsTLV);
            Evrivex.SendCommand(command);
        }

        // Compute cryptographic checksum data block
        protected void CccDataBlock(ByteVector dataToProceed)
        {
            ByteVector command = new ByteVector(5 + dataToProceed.Size());
            command.PushBack(0x10);
            command.PushBack(0x2A);
            command.PushBack(0x8E);
            command.PushBack(0x80);
            command.PushBack(dataToProceed.Size());
            command.Append(dataToProceed);

            Evrivex.SendCommand(command);
        }

        // Compute cryptographic checksum last data block
        protected ByteVector CccLastDataBlock(ByteVector dataToProceed)
        {
            ByteVector command = new ByteVector(5 + dataToProceed.Size() + 1);
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x8E);
            command.PushBack(0x80);
            command.PushBack(dataToProceed.Size());
            command.Append(dataToProceed);
            // Le 0x04 asks for a four-byte MAC.
            command.PushBack(0x04);

            return Evrivex.SendCommand(command);
        }

        // Verify cryptographic checksum data block
        protected void VccDataBlock(ByteVector dataToProceed)
        {
            ByteVector command = new ByteVector(7 + dataToProceed.Size());
            command.PushBack(0x10);
            command.PushBack(0x2A);
            command.PushBack(0x00);
            command.PushBack(0xA2);
            // Lc counts the data plus the two header bytes of its 0x80 TLV, so a 248-byte block
            // gives Lc 250.
            command.PushBack(dataToProceed.Size() + 2);
            command.PushBack(0x80);
            command.PushBack(dataToProceed.Size());
            command.Append(dataToProceed);

            Evrivex.SendCommand(command);
        }

        // Verify cryptographic checksum last data block
        protected bool VccLastDataBlock(ByteVector dataToProceed, ByteVector MAC)
        {
            ByteVector command = new ByteVector(7 + dataToProceed.Size() + 2 + MAC.Size());
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x00);
            command.PushBack(0xA2);
            // Lc is the data size + 8, covering the 0x80 header (2), the 0x8E header (2) and a
            // four-byte MAC (4). The MAC passed in must therefore be exactly 4 bytes, as the fixed
            // 0x8E length also assumes.
            command.PushBack(dataToProceed.Size() + 8);
            command.PushBack(0x80);
            command.PushBack(dataToProceed.Size());
            command.Append(dataToProceed);
            command.PushBack(0x8E);
            command.PushBack(0x04);
            command.Append(MAC);

            // The status is read by hand here so that a MAC mismatch can be returned as false
            // instead of thrown.
            ByteVector response = Evrivex.SendCommandWithoutErrorCheck(command);

            // The last two response bytes are the status: SW2 is popped first, then SW1.
            int sw2 = response.PopBackUnsigned();
            int sw1 = response.PopBackUnsigned();

            if (sw1 == 0x90 && sw2 == 0x00)
            {
                return true;
            }
            else if (sw1 == 0x69 && sw2 == 0x96)
            {
                // 0x6996 is the code EvrivexException describes as a wrong signature or checksum,
                // so it means the MAC did not match.
                return false;
            }
            else
            {
                // Any other status is raised through EvrivexException with both bytes.
                throw new EvrivexException(sw1, sw2);
            }
        }
    }
}
