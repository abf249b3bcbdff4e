namespace SolriLor
{
    /// <summary>
    /// Key file types as stored on the token; the values come from the token format and cannot be
    /// renumbered.
    /// </summary>
    enum KSFType : byte
    {
        GOST28147 = 0x02, // Symmetric encryption is defined over GOST 28147-89
        GOST34310_PRIV = 0x03, // private key of ECDSA is defined over GOST R 34.10-2001
        GOST34310_PUB = 0x13, // public key of ECDSA is defined over GOST R 34.10-2001
        GOST3410y12_PRIV = 0x43, // private key of ECDSA is defined over GOST R 34.10-2012
        GOST3410y12_PUB = 0x53, // public key of ECDSA is defined over GOST R 34.10-2012
        RSA_PRIV = 0x23, // private key of RSA
        RSA_PUB = 0x33, // public key of RSA
        CERT = 0x14, // certificate of key
        NOTDEF = 0xff
    }

    /// <summary>
    /// SYM and ASYM_SIGN_KE share 0x01, and ASYM_SIGN equals DEFAULT, so meaning depends on the key
    /// type.
    /// </summary>
    enum KSFFlag : byte
    {
        SYM = 0x01,
        ASYM_SIGN_KE = 0x01,
        ASYM_SIGN = 0x00,
        DEFAULT = 0x00,
        NOTDEF = 0xff
    }
    /// <summary>
    /// Values overlap between algorithm families, so an option is only meaningful together with its
    /// KSFType.
    /// </summary>
    enum KSFOption : byte
    {
        GOST28147_ECB = 0x11,
        GOST28147_OFB = 0x12,
        GOST28147_CFB = 0x13,

        GOST34310_KT = 0x10,
        GOST34310_A = 0x20,
        GOST34310_B = 0x30,
        GOST34310_C = 0x40,

        GOST3410y12_TEST = 0x10,
        GOST3410y12_A = 0x20,
        GOST3410y12_B = 0x30,
        GOST3410y12_C = 0x40,
        GOST3410y12_256_TEST = 0x10,
        GOST3410y12_256_B = 0x20,
        GOST3410y12_256_C = 0x30,
        GOST3410y12_256_D = 0x40,
        GOST3410y12_256_A = 0x50,


        RSA_RABINTESTS0 = 0x00,
        RSA_RABINTESTS1 = 0x01,
        RSA_RABINTESTS2 = 0x02,

        DEFAULT = 0x00,
        NOTDEF = 0xff,

    }
    /// <summary>
    /// Sizes are in bytes, e.g. S2048 = 256 bytes for a 2048-bit key; NOTDEF 0xffff marks an
    /// unknown size.
    /// </summary>
    enum KeySize : ushort
    {
        S256    = 32,
        S512    = 64,
        S1024   = 128,
        S1536   = 192,
        S2048   = 256,
        S4096   = 512,
        NOTDEF = 0xffff
    }
}
