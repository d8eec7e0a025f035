using System;
using System.Security.Cryptography;
using System.Text;

namespace SharedLib
{
    /// <summary>
    /// AES encryption of the register token with the key and IV that the portal shares.
    /// </summary>
    public class SimpleAES
    {
        // The portal's key (32 bytes) and IV (16 bytes) are not kept in the repository.
        private static readonly byte[] key = Encoding.UTF8.GetBytes("YOUR_PORTAL_TOKEN_AES_KEY_32BYTE");
        private static readonly byte[] vector = Encoding.UTF8.GetBytes("YOUR_TOKEN_IV_16");

        /// <summary>
        /// Returns the AES-CBC (PKCS7) encryption of the UTF-8 text as Base64.
        /// </summary>
        public string EncryptToString(string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, vector))
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }
}
