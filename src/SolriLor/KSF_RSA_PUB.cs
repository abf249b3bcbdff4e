namespace SolriLor
{
    /// <summary>
    /// RSA public key file: the modulus least significant byte first, then the exponent, so the
    /// file is 4 bytes larger than the modulus.
    /// </summary>
    class KSF_RSA_PUB : KSF
    {
        // Constructors
        // From KSF object
        public KSF_RSA_PUB(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_RSA_PUB(byte ksfID, KeySize keySize, KSFOption option, KSFFlag flag, Role owner, ByteVector path)
        {
            InitFromParams(ksfID, KSFType.RSA_PUB, (ushort)keySize + 4, option, flag, owner, path);
        }
    }
}
