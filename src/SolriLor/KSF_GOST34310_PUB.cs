namespace SolriLor
{
    /// <summary>
    /// GOST 34.10-2001 public key file, always created with 64 bytes.
    /// </summary>
    class KSF_GOST34310_PUB : KSF
    {
        // Constructors
        // From KSF object
        public KSF_GOST34310_PUB(KSF ksf, Evrivex evrivex)
        {
            InitFromKSF(ksf, evrivex);
        }

        // From parameters
        public KSF_GOST34310_PUB(byte ksfID, KSFFlag flag, KSFOption option, Role owner, ByteVector path)
        {
            InitFromParams(ksfID, KSFType.GOST34310_PUB, 64, option, flag, owner, path);
        }
    }
}
