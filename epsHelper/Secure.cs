/*
 * Encrypts and decrypts text with AES, using one key derived by PBKDF2 from a passphrase and salt
 * fixed in the code, so both directions share it. The output is Base64 of a fresh IV followed by
 * the cipher text, and decryption reads the IV back from the front.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace epsHelper
{
    /// <summary>
    /// AES encryption of a text; the result is Base64 of a random IV followed by the cipher text.
    /// </summary>
    public class Secure
    {
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("epsHelper.Secure");
        const string Passphrase = "PrinterCounters";

        static Aes Create()
        {
            Aes aes = Aes.Create();
            using (var keyBytes = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
                aes.Key = keyBytes.GetBytes(32);
            return aes;
        }

        public static string EncryptString(string text)
        {
            using (Aes aes = Create())
            using (var output = new MemoryStream())
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    crypto.Write(data, 0, data.Length);
                }
                // The CryptoStream is already disposed here, so the final padded block has been
                // written.
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptString(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Create())
            {
                // BlockSize is 128 bits, so the first 16 bytes are the IV; shorter input makes
                // Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var crypto = new CryptoStream(new MemoryStream(data, iv.Length, data.Length - iv.Length), aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
