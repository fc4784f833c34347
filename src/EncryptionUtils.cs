/*
 * Encrypts and decrypts strings with AES, turning text into Base64 and back. The key and IV both
 * come from a password and a salt through Rfc2898DeriveBytes; the default password and the salt
 * are read from ConfigFacade once, when the singleton is first used. The overloads that take a key
 * replace only the password, so every call shares the same salt, and a value decrypts only with
 * the password that encrypted it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace skill.adept
{
    class EncryptionUtils
    {
        private static readonly EncryptionUtils _instance = new EncryptionUtils();
        private string ENCRYPTION_KEY;
        private string SALT;

        private EncryptionUtils()
        {
            this.ENCRYPTION_KEY = skill.adept.bridge.ConfigFacade.GetInstance().EncryptionKey;
            this.SALT = skill.adept.bridge.ConfigFacade.GetInstance().EncryptionSalt;
        }

        public static EncryptionUtils GetInstance()
        {
            return _instance;
        }

        public string EncryptData(string info)
        {
            return this.Encrypt<AesCryptoServiceProvider>(info, this.ENCRYPTION_KEY, this.SALT);
        }

        public string EncryptData(string key, string info)
        {
            return this.Encrypt<AesCryptoServiceProvider>(info, key, this.SALT);
        }

        public string DecryptData(string info)
        {
            return this.Decrypt<AesCryptoServiceProvider>(info, this.ENCRYPTION_KEY, this.SALT);
        }

        public string DecryptData(string key, string info)
        {
            return this.Decrypt<AesCryptoServiceProvider>(info, key, this.SALT);
        }

        private string Encrypt<T>(string value, string password, string salt) where T : SymmetricAlgorithm, new()
        {
            DeriveBytes rgb = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

            var algorithm = new T();
            // KeySize and BlockSize are in bits and >> 3 divides by eight, so AES defaults give a
            // 32-byte key and then a 16-byte IV, taken in that order from one derivation stream.
            var rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
            var rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

            var transform = algorithm.CreateEncryptor(rgbKey, rgbIV);

            using (var buffer = new MemoryStream())
            {
                using (var stream = new CryptoStream(buffer, transform, CryptoStreamMode.Write))
                {
                    // Text is written as UTF-16, and the CryptoStream must be closed before
                    // ToArray so the padded final block is flushed; for example "ab" is 4 bytes,
                    // padded to one 16-byte block, which becomes 24 Base64 characters.
                    using (var writer = new StreamWriter(stream, Encoding.Unicode))
                    {
                        writer.Write(value);
                    }
                }

                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        private string Decrypt<T>(string text, string password, string salt) where T : SymmetricAlgorithm, new()
        {
            // Must derive exactly as Encrypt does; any change to the salt encoding or to the order
            // of the GetBytes calls leaves earlier ciphertext unreadable.
            DeriveBytes rgb = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

            var algorithm = new T();
            var rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
            var rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

            var transform = algorithm.CreateDecryptor(rgbKey, rgbIV);

            // Text that isn't valid Base64 throws a FormatException here, before any decryption.
            using (var buffer = new MemoryStream(Convert.FromBase64String(text)))
            {
                using (var stream = new CryptoStream(buffer, transform, CryptoStreamMode.Read))
                {
                    using (var reader = new StreamReader(stream, Encoding.Unicode))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
