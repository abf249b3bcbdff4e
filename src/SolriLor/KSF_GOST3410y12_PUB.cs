/*
 * Public key file for GOST 34.10-2012 verification, created with size 128. verifyHash sends a
 * setup command naming this key, then one command carrying the hash and the signature. The device
 * status decides the result: 0x9000 is true, 0x6996 is false, and anything else throws.
 * hashAndVerifyData first hashes the data on the device with the 512-bit size.
 */
using System;
using System.Linq;

namespace SolriLor
{
    class KSF_GOST3410y12_PUB : KSF
    {
        // Constructors
        // From KSF object
        public KSF_GOST3410y12_PUB(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_GOST3410y12_PUB(byte ksfID, KSFFlag flag, KSFOption option, Role owner, ByteVector path)
        {
            // The size is fixed at 128, while the caller picks the flag and option.
            InitFromParams(ksfID, KSFType.GOST3410y12_PUB, 128, option, flag, owner, path);
        }

        public bool verifyHash(ByteVector originalHash, ByteVector signature)
        {
            // Setup must come first so that the verify command uses this key.
            setupVerify();
            return verifySignature(originalHash, signature);
        }

        public bool hashAndVerifyData(ByteVector originalData, GOST3411y12Param hashParam, ByteVector signature)
        {
            ByteVector originalHash = Evrivex.HashDataGOST3411y12(originalData, GOST3411y12Size.GOST3411y12Size_512, hashParam);
            return verifyHash(originalHash, signature);
        }

        // Internal methods
        // Signature verification setup
        protected void setupVerify()
        {
            // Build TLV
            ByteVector setVerCalcFileSettingsTLV = new ByteVector(3);
            setVerCalcFileSettingsTLV.PushBack(0x83);
            setVerCalcFileSettingsTLV.PushBack(0x01);
            if (!Name.IsEmpty())
            {
                setVerCalcFileSettingsTLV.PushBack(Name.Back());
            }
            else
            {
                throw new Exception("Empty key file name during an attempt to setup GOST verification.");
            }

            // Build command
            ByteVector command = new ByteVector(5 + setVerCalcFileSettingsTLV.Size());
            command.PushBack(0x00);
            command.PushBack(0x22);
            command.PushBack(0x81);
            command.PushBack(0xB6);
            command.PushBack(setVerCalcFileSettingsTLV.Size());
            command.Append(setVerCalcFileSettingsTLV);
            Evrivex.SendCommand(command);
        }

        // Verify signature
        protected bool verifySignature(ByteVector originalHash, ByteVector signature)
        {
            // Build TLV
            ByteVector verifySignatureTLV = new ByteVector(2 + originalHash.Size() + 2 + signature.Size());
            // The hash goes under tag 0x9A and the signature under 0x9E, each with a one-byte
            // length. These are the same two bytes the private key's sign command uses as its P1
            // and P2.
            verifySignatureTLV.PushBack(0x9A);
            verifySignatureTLV.PushBack(originalHash.Size());
            verifySignatureTLV.Append(originalHash);
            verifySignatureTLV.PushBack(0x9E);
            verifySignatureTLV.PushBack(signature.Size());
            verifySignatureTLV.Append(signature);

            // Build command
            ByteVector command = new ByteVector(5 + verifySignatureTLV.Size());
            command.PushBack(0x00);
            command.PushBack(0x2A);
            command.PushBack(0x00);
            command.PushBack(0xA8);
            // Lc is one byte, so 2 + hash + 2 + signature must stay under 256. For example, a
            // 64-byte hash and a 128-byte signature give 196.
            command.PushBack(verifySignatureTLV.Size());
            command.Append(verifySignatureTLV);

            // The status is read without an automatic check, so a failed verification can be
            // returned as false.
            ByteVector response = Evrivex.SendCommandWithoutErrorCheck(command);

            int sw2 = response.PopBackUnsigned();
            int sw1 = response.PopBackUnsigned();

            if (sw1 == 0x90 && sw2 == 0x00)
            {
                return true;
            }
            else if (sw1 == 0x69 && sw2 == 0x96)
            {
                // 0x6996 is the code EvrivexException describes as a wrong signature, so it is
                // reported as a failed check, not an error.
                return false;
            }
            else
            {
                throw new EvrivexException(sw1, sw2);
            }
        }
    }
}
