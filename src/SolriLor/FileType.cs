/*
 * Byte codes that distinguish file, folder and KSF entry types.
 */
namespace SolriLor
{
    enum FileType : byte
    {
        File = 0x01,
        Folder = 0x38,
        KSF = 0x10
    }
}
