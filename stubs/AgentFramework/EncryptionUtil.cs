// Stand-in for the agent framework's encryption helper. Secrets are AES-encrypted with the key and
// vector that the schedule module uses for the same proxy strings, and kept as base64; an
// obfuscated string is plain base64.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Novell.Talsario
{
    public static class EncryptionUtil
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("<encryption-key>");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("<init-vector-iv>");

        public static string AESEncrypt(string clearText)
        {
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                byte[] data = Encoding.UTF8.GetBytes(clearText);
                return Convert.ToBase64String(aes.CreateEncryptor(Key, IV).TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string AESDecrypt(string cipherText)
        {
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                byte[] data = Convert.FromBase64String(cipherText.Trim());
                return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, IV).TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>Reads a secret the agent stored encrypted, such as the device password.</summary>
        public static string DecryptString(string cipherText)
        {
            return AESDecrypt(cipherText);
        }

        public static string EncryptPassword(string password)
        {
            return AESEncrypt(password);
        }

        public static string DecryptObfuscatedString(string obfuscated)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(obfuscated.Trim()));
        }
    }
}
