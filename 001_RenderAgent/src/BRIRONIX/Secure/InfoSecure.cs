using System;
using System.Security.Cryptography;
using System.Text;

namespace BRIRONIX.Secure
{
    public static class InfoSecure
    {
        /// <summary>
        /// Decrypts a stored value: Base64 of a 16-byte IV followed by the AES-256-CBC (PKCS7)
        /// ciphertext of the value's UTF-8 bytes, the key being the SHA-256 of the ID's UTF-8 bytes.
        /// Text that does not decrypt so gives an empty string.
        /// </summary>
        public static string FXCDecrypt(string text, string key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(text);
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                using (Aes aes = Aes.Create())
                using (SHA256 sha = SHA256.Create())
                {
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
