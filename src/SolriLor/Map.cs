/*
 * Byte-coded parameter enums for GOST hash and cipher settings. The first three use 0xff as their
 * not-defined marker, while GOST28147Mode uses DEFAULT = 0x00 instead.
 */
namespace SolriLor
{
    enum GOST34311Param : byte
    {
        USAGE_Q = 0x40,
        KT = 0x10,
        TST = 0x20,
        H = 0xa0,
        NOTDEF = 0xff

    }
    enum GOST3411y12Size : byte
    {
        GOST3411y12Size_512 = 0x01,
        GOST3411y12Size_256 = 0x02,
        GOST3411y12Size_NOTDEF = 0xff
    }

    enum GOST3411y12Param : byte
    {
        H = 0xa0,
        NOTDEF = 0xff,
    }    
    enum GOST28147Mode : byte
    {
        ECB = 0x01,
        OFB = 0x02,
        CFB = 0x03,
        DEFAULT = 0x00,
    }
}
