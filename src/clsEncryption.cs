using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace galnoVio
{
    class clsEncryption
    {
        // AES-256-CBC with PKCS7 padding over Base64 text. The key is the SHA-256 of the key
        // string and the IV its MD5, so a plain text always gives the same cipher text.
        public string AesDecryptString(string cipherText, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipher = Convert.FromBase64String(cipherText);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
