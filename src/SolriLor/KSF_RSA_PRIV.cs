namespace SolriLor
{
    /// <summary>
    /// RSA private key file, created with room for the five CRT components of the key.
    /// </summary>
    class KSF_RSA_PRIV : KSF
    {
        // Constructors
        // From KSF object
        public KSF_RSA_PRIV(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_RSA_PRIV(byte ksfID, KeySize keySize, KSFOption option, KSFFlag flag, Role owner, ByteVector path)
        {
            InitFromParams(ksfID, KSFType.RSA_PRIV, (ushort)keySize / 2 * 5, option, flag, owner, path);
        }

        /// <summary>
        /// Runs the private key operation on a block the size of the modulus, least significant
        /// byte first. A block longer than one command carries goes in 248-byte parts with CLA
        /// 0x10, the last part with CLA 0x00.
        /// </summary>
        public ByteVector SignHash(ByteVector blockToSign)
        {
            // Key file selection
            Evrivex.SendCommand(new ByteVector(new byte[] { 0x00, 0x22, 0x41, 0xB6, 0x03, 0x84, 0x01, Name.Back() }));

            int offset = 0;
            for (; offset + 248 < blockToSign.Size(); offset += 248)
            {
                SignHashBlock(0x10, blockToSign.SubVector(offset, offset + 248));
            }
            return SignHashBlock(0x00, blockToSign.SubVector(offset, blockToSign.Size()));
        }

        // Sign hash block
        protected ByteVector SignHashBlock(byte cla, ByteVector block)
        {
            ByteVector command = new ByteVector(new byte[] { cla, 0x2A, 0x9E, 0x9A, (byte)block.Size() });
            command.Append(block);
            if (cla == 0x00)
            {
                // Le 0x00 asks for the whole 256-byte result.
                command.PushBack(0x00);
            }
            return Evrivex.SendCommand(command);
        }
    }
}
