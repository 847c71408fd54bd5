using System;
using System.Security.Cryptography;
using System.Text;

namespace WebPortal.Types.Crypto
{
    public static class Rijndael
    {
        /// <summary>
        /// AES of the text under a 256-bit key derived from the key text; base64 of the random IV and the cipher text.
        /// </summary>
        public static string Encrypt(string text_, string key_)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key_));
                var iv = RandomNumberGenerator.GetBytes(16);
                byte[] ivAndCipher = [.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text_), iv)];
                return Convert.ToBase64String(ivAndCipher);
            }
        }
    }
}
