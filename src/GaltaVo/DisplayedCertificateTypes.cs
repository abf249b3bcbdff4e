/*
 * Enumerates three certificate display categories, numbered explicitly from 0 to 2.
 */
namespace GaltaVo
{
    public enum DisplayedCertificateTypes
    {
        General = 0,
        Auth = 1,
        Sign = 2,
    }
}
