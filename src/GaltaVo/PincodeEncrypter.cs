using System;
using System.Security.Cryptography;
using System.Text;

namespace GaltaVo
{
    /// <summary>
    /// Encrypts stored secrets (PIN codes, the TLS container password) with DPAPI for the current
    /// user, as base64 text. Failures throw; callers map them to their messages.
    /// </summary>
    internal static class PincodeEncrypter
    {
        public static string StringEncrypt(string plainText, byte[] entropy)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.CurrentUser));
        }

        public static string StringDecrypt(string encryptedText)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.CurrentUser));
        }
    }
}
