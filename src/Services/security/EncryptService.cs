/*
 * Encrypts and decrypts strings with TripleDES keyed by the MD5 hash of a passphrase, exchanging
 * ciphertext as Base64. Encrypt and Decrypt repeat the same key setup, so output from Encrypt only
 * round-trips through Decrypt with the same passphrase; neither method keeps state between calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValraNix.API.Services.security
{
    public class EncryptService
    {
        // encrypt and decrypt with MD5 3DES
        public static string Encrypt(string value, string passphrase)
        {
            MD5CryptoServiceProvider hashMD5 = null;
            byte[] pwdHash = null;
            byte[] buff = null;
            UTF8Encoding UTFEncoder = new UTF8Encoding();

            try 
            {
                hashMD5 = new MD5CryptoServiceProvider();
                // MD5 always yields 16 bytes, a key length TripleDES accepts, so a passphrase of
                // any length maps to a usable key.
                pwdHash = hashMD5.ComputeHash(UTFEncoder.GetBytes(passphrase));
                using (var TDESAlgorithm = new TripleDESCryptoServiceProvider())
                {
                    TDESAlgorithm.Key = pwdHash;
                    TDESAlgorithm.Padding = PaddingMode.PKCS7;
                    // ECB uses no IV, so the same value and passphrase always produce the same
                    // output.
                    TDESAlgorithm.Mode = CipherMode.ECB;

                    byte[] DataToEncrypt = UTFEncoder.GetBytes(value);
                    try 
                    {
                        ICryptoTransform Encryptor = TDESAlgorithm.CreateEncryptor();
                        // PKCS7 pads to 8-byte blocks: "hello" (5 bytes) becomes 8 bytes, or 12
                        // Base64 characters; an 8-byte value gains a whole block and becomes 16
                        // bytes.
                        buff = Encryptor.TransformFinalBlock(DataToEncrypt, 0, DataToEncrypt.Length);
                    }
                    finally
                    {
                        // Runs even when the transform throws, clearing key material from both
                        // providers.
                        TDESAlgorithm.Clear();
                        hashMD5.Clear();
                    }
                }
            }
            catch 
            {
                throw;
            }
            return Convert.ToBase64String(buff);
        }

        public static string Decrypt(string value, string passphrase)
        {
            MD5CryptoServiceProvider hashMD5 = null;
            byte[] pwdHash = null;
            byte[] buff = null;
            UTF8Encoding UTFEncoder = new UTF8Encoding();
            try
            {
                hashMD5 = new MD5CryptoServiceProvider();
                pwdHash = hashMD5.ComputeHash(UTFEncoder.GetBytes(passphrase));
                using (var TDESAlgorithm = new TripleDESCryptoServiceProvider())
                {
                    TDESAlgorithm.Key = pwdHash;
                    TDESAlgorithm.Padding = PaddingMode.PKCS7;
                    TDESAlgorithm.Mode = CipherMode.ECB;

                    // Input that is not valid Base64 throws FormatException here, before any
                    // decryption.
                    byte[] DataToDecrypt = Convert.FromBase64String(value);
                    try
                    {
                        ICryptoTransform Decryptor = TDESAlgorithm.CreateDecryptor();
                        // Padding is checked on the final block, so a wrong passphrase usually
                        // fails with a CryptographicException rather than returning garbage.
                        buff = Decryptor.TransformFinalBlock(DataToDecrypt, 0, DataToDecrypt.Length);
                    }
                    finally
                    {
                        TDESAlgorithm.Clear();
                        hashMD5.Clear();
                    }
                }
            }
            catch
            {
                throw;
            }
            return UTFEncoder.GetString(buff);
        }
    }
}
