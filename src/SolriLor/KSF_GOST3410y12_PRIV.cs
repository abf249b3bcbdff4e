/*
 * Private signing key file for GOST 34.10-2012, created with size 64. Signing sends a setup
 * command naming this key, then one command with the whole hash. HashAndSignData first hashes on
 * the device through Evrivex with the 512-bit size.
 */
using System;
using System.Linq;

namespace SolriLor
{
    class KSF_GOST3410y12_PRIV : KSF
    {
        // Constructors
        // From KSF object
        public KSF_GOST3410y12_PRIV(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_GOST3410y12_PRIV(byte ksfID, KSFFlag flag, KSFOption option, Role owner, ByteVector path)
        {
            InitFromParams(ksfID, KSFType.GOST3410y12_PRIV, 64, option, flag, owner, path);
        }

        public ByteVector SignHash(ByteVector hashToSign)
        {
            SetupSign();
            // Setup and signing are sent back to back, so the sign command uses this key.
            return SignHashBlock(hashToSign);
        }

        public ByteVector HashAndSignData(ByteVector dataToSign, GOST3411y12Param hashParam)
        {
            // The hash size is always 512 bits here, whatever the key option.
            ByteVector hash = Evrivex.HashDataGOST3411y12(dataToSign, GOST3411y12Size.GOST3411y12Size_512, hashParam);
            return SignHash(hash);
        }

        // Internal methods
        // Key file selection
        protected void SetupSign()
        {
            // Build TLV
            ByteVector setSignCalcFileSettingsTLV = new ByteVector(3);
            setSignCalcFileSettingsTLV.PushBack(0x84); // tag 84
            setSignCalcFileSettingsTLV.PushBack(0x01); // length 1 byte
            if (!Name.IsEmpty())
            {
                setSignCalcFileSettingsTLV.PushBack(Name.Back()); // key file ID
            }
            else
            {
                throw new Exception("Empty key file name during an attempt to setup GOST signing.");
            }

            // Build command
            ByteVector command = new ByteVector(5 + setSignCalcFileSettingsTLV.Size());
            command.PushBack(0x00);
            command.PushBack(0x22);
            command.PushBack(0x41); // signature settings
            command.PushBack(0xB6); // Signature des/red
            command.PushBack(setSignCalcFileSettingsTLV.Size());
            command.Append(setSignCalcFileSettingsTLV);
            Evrivex.SendCommand(command);
        }

        // Sign hash block
        protected ByteVector SignHashBlock(ByteVector hashToSign)
        {
            // Build command
            ByteVector command = new ByteVector(5 + hashToSign.Size() + 1);
            // The hash goes in one command with a one-byte Lc, so it must be under 256 bytes. The
            // trailing 0xFF is Le.
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x9E);
            command.PushBack(0x9A);
            command.PushBack(hashToSign.Size());
            command.Append(hashToSign);
            command.PushBack(0xFF);

            return Evrivex.SendCommand(command);
        }
    }
}
