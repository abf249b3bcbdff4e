/*
 * Byte codes for access roles, numbered 0 through 3.
 */
namespace SolriLor
{
    enum Role : byte
    {
        Anonymous = 0x00,
        Administrator = 0x01,
        User = 0x02,
        Authneticated = 0x03
    }
}
