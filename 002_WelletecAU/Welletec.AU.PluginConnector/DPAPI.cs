using System;
using System.Security.Cryptography;
using System.Text;

namespace Welletec.AU
{
    /// <summary>
    /// Protects stored secrets (the proxy password) with the Windows data protection API; the
    /// result is Base64 text for the registry.
    /// </summary>
    public static class DPAPI
    {
        /// <summary>
        /// Whose key protects the data.
        /// </summary>
        public enum KeyType
        {
            LocalMachine = DataProtectionScope.LocalMachine
        }

        public static string Encrypt(KeyType KeyType, string PlainText)
        {
            byte[] Data = Encoding.UTF8.GetBytes(PlainText);
            return Convert.ToBase64String(ProtectedData.Protect(Data, null, (DataProtectionScope)KeyType));
        }

        /// <summary>
        /// Reverses Encrypt; throws CryptographicException on text it did not make.
        /// </summary>
        public static string Decrypt(string CipherText)
        {
            byte[] Data = Convert.FromBase64String(CipherText);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Data, null, DataProtectionScope.LocalMachine));
        }
    }
}
