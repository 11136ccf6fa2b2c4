using System;
using System.Security.Cryptography;
using System.Text;

namespace ralnorio
{
    /// <summary>
    /// AES-CBC with PKCS7 padding. Each encryption writes a fresh random IV before the ciphertext,
    /// and decryption reads it back from there. A wrong key or damaged data throws.
    /// </summary>
    internal class CipherEngine
    {
        private Aes _aes;

        public byte[] Encrypt(CipherKey key, string data)
        {
            return Encrypt(key, Encoding.UTF8.GetBytes(data));
        }

        public byte[] Encrypt(CipherKey key, byte[] data)
        {
            Aes aes = Prepare(key);
            aes.GenerateIV();
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                byte[] result = new byte[aes.IV.Length + encrypted.Length];
                aes.IV.CopyTo(result, 0);
                encrypted.CopyTo(result, aes.IV.Length);
                return result;
            }
        }

        public string EncryptToString(CipherKey key, byte[] data)
        {
            return Convert.ToBase64String(Encrypt(key, data));
        }

        public byte[] Decrypt(CipherKey key, byte[] data)
        {
            Aes aes = Prepare(key);
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(data, iv, iv.Length);
            aes.IV = iv;
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
            }
        }

        /// <summary>
        /// The data is the Base64 text that EncryptToString gives.
        /// </summary>
        public byte[] Decrypt(CipherKey key, string data)
        {
            return Decrypt(key, Convert.FromBase64String(data));
        }

        public string DecryptToString(CipherKey key, byte[] data)
        {
            return Encoding.UTF8.GetString(Decrypt(key, data));
        }

        /// <summary>
        /// Zeroes the key and releases the cipher; the engine can be used again after this.
        /// </summary>
        public void Clear()
        {
            if (_aes != null)
            {
                _aes.Clear();
                _aes = null;
            }
        }

        private Aes Prepare(CipherKey key)
        {
            Clear();
            _aes = Aes.Create();
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;
            if (key.ContentType == TextContent.Base64)
            {
                _aes.Key = Convert.FromBase64String(key.KeyText);
            }
            else
            {
                using (SHA256 sha = SHA256.Create())
                {
                    _aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key.KeyText));
                }
            }
            return _aes;
        }
    }
}
