/*
 * Certificate variant of KSF. It is created with a fixed option and flag, which InitKSFFromTLV
 * ignores for this type, and it reads its contents by offset in 256-byte steps instead of through
 * the base ReadData.
 */
using System.Linq;

namespace SolriLor
{
    // Certificate KSF
    class KSF_CERT : KSF
    {
        // Constructors
        // From universal KSF object
        public KSF_CERT(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_CERT(byte ksfID, long ksfSize, Role owner, ByteVector path)
        {
            InitFromParams(ksfID, KSFType.CERT, ksfSize, KSFOption.RSA_RABINTESTS0, KSFFlag.ASYM_SIGN, owner, path);
        }

        // Override ReadKSFData for certificate (uses different command)
        public override ByteVector ReadKSFData()
        {
            SelectSelf();
            long certificateSize = GetSizeAsNumber();
            ByteVector certificate = new ByteVector();
            // For a 600-byte certificate the offsets are 0, 256 and 512, sent as P1/P2 pairs
            // (0,0), (1,0) and (2,0). P1 is offset / 256 cut to a byte, so offsets are exact only
            // below 65536.
            for (long offset = 0; offset < certificateSize; offset += 256)
            {
                ByteVector certificateDataBlock = ReadCertificateDataBlock((byte)(offset / 256), (byte)(offset % 256));
                certificate.Append(certificateDataBlock);
            }
            return certificate;

        }

        // Internal methods
        // Read certificate data block
        protected ByteVector ReadCertificateDataBlock(byte offsetHighByte, byte offsetLowByte)
        {
            // Build certificate data read command
            ByteVector command = new ByteVector(5);
            // 00 B0 is ISO 7816 READ BINARY, with the offset split across P1 and P2. Le 0x00 asks
            // for up to 256 bytes.
            command.PushBack(0x00);
            command.PushBack(0xB0);
            command.PushBack(offsetHighByte);
            command.PushBack(offsetLowByte);
            command.PushBack(0x00);

            // Send command
            return Evrivex.SendCommand(command);
        }
    }
}
