namespace SolriLor
{
    /// <summary>
    /// GOST 34.10-2001 private key file, always created with 32 bytes. The token signs with the
    /// same two commands as for the 2012 key, so SignHash is the sibling's.
    /// </summary>
    class KSF_GOST34310_PRIV : KSF_GOST3410y12_PRIV
    {
        // Constructors
        // From KSF object
        public KSF_GOST34310_PRIV(KSF ksf, Evrivex evrivex) : base(ksf, evrivex)
        {
        }

        // From parameters
        public KSF_GOST34310_PRIV(byte ksfID, KSFFlag flag, KSFOption option, Role owner, ByteVector path) : base(ksfID, flag, option, owner, path)
        {
            InitFromParams(ksfID, KSFType.GOST34310_PRIV, 32, option, flag, owner, path);
        }
    }
}
