using System;
using System.Security.Cryptography;
using System.Text;

namespace ZallaFen.Encryption
{
    /// <summary>
    /// Reversible AES encryption of short texts (licence file lines, trial date) as Base64
    /// </summary>
    public class SDEncryption
    {
        private static readonly byte[] _key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("ZallaFen.SDEncryption.Key"));
        private static readonly byte[] _iv = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("ZallaFen.SDEncryption.IV"));

        public string Encrypt(string sText)
        {
            byte[] data = Encoding.UTF8.GetBytes(sText);
            using (Aes aes = Aes.Create())
            {
                return Convert.ToBase64String(aes.CreateEncryptor(_key, _iv).TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Throws on text that is no encrypted value
        /// </summary>
        public string Decrypt(string sText)
        {
            byte[] data = Convert.FromBase64String(sText);
            using (Aes aes = Aes.Create())
            {
                return Encoding.UTF8.GetString(aes.CreateDecryptor(_key, _iv).TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
