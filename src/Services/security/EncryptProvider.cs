using System;
using System.Security.Cryptography;
using System.Text;

namespace ValraNix.API.Services.security
{
    // AES-256-CBC with a 32-character key and a 16-character IV, as the rijndael key file stores them.
    public class EncryptProvider
    {
        /// <summary>
        /// ASCII letters and digits only: each is one UTF-8 byte, so a generated key's byte length
        /// equals its character count.
        /// </summary>
        private const string KEY_CHARS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string AESEncrypt(string data, string key, string iv)
        {
            using (Aes aes = Create(key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string AESDecrypt(string data, string key, string iv)
        {
            using (Aes aes = Create(key, iv))
            {
                byte[] cipher = Convert.FromBase64String(data);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        public static AESKey CreateAesKey()
        {
            return new AESKey
            {
                Key = RandomNumberGenerator.GetString(KEY_CHARS, 32),
                IV = RandomNumberGenerator.GetString(KEY_CHARS, 16)
            };
        }

        private static Aes Create(string key, string iv)
        {
            Aes aes = Aes.Create();
            // The key is used as its UTF-8 bytes. The setter rejects any length other than 16, 24
            // or 32 bytes; CreateAesKey's 32 characters give 32 bytes, i.e. AES-256.
            aes.Key = Encoding.UTF8.GetBytes(key);
            // The IV must come to exactly 16 bytes, the AES block size.
            aes.IV = Encoding.UTF8.GetBytes(iv);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
