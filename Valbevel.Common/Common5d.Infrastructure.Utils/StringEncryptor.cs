using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valbevel.Common5d.Infrastructure.Utils
{
    /// <summary>
    /// Encrypts text with a key string: AES-256-CBC and HMAC-SHA256, with the AES key, IV and HMAC key derived
    /// from the key string and a random salt (PBKDF2). The result is base64 of salt, cipher and tag, without '='
    /// padding so that it can stand as a value in a connection string.
    /// </summary>
    public static class StringEncryptor
    {
        private const int SaltSize = 16;
        private const int TagSize = 32;

        public static string Encrypt(string plain, string key)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            var (aes, hmac) = Create(key, salt);
            using (aes)
            using (hmac)
            using (var encryptor = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
                var body = salt.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
                return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray()).TrimEnd('=');
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the text was not encrypted with this key.
        /// </summary>
        public static string Decrypt(string cipher, string key)
        {
            var bytes = Convert.FromBase64String(cipher.PadRight((cipher.Length + 3) / 4 * 4, '='));
            if (bytes.Length < SaltSize + TagSize)
                throw new CryptographicException("The encrypted text is too short.");
            var (aes, hmac) = Create(key, bytes.Take(SaltSize).ToArray());
            using (aes)
            using (hmac)
            using (var decryptor = aes.CreateDecryptor())
            {
                var tag = hmac.ComputeHash(bytes, 0, bytes.Length - TagSize);
                if (!tag.SequenceEqual(bytes.Skip(bytes.Length - TagSize)))
                    throw new CryptographicException("The text was encrypted with another key.");
                return Encoding.UTF8.GetString(
                    decryptor.TransformFinalBlock(bytes, SaltSize, bytes.Length - SaltSize - TagSize));
            }
        }

        private static (Aes, HMACSHA256) Create(string key, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(key ?? string.Empty, salt, 10000))
            {
                var aes = Aes.Create();
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                return (aes, new HMACSHA256(derive.GetBytes(32)));
            }
        }
    }
}
