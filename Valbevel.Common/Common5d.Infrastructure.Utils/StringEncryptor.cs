using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valbevel.Common5d.Infrastructure.Utils
{
    /// <summary>
    /// Encrypts text with a key string: AES-256-CBC, with the key and IV derived from the key string and a
    /// random salt (PBKDF2). The result is base64 of salt and cipher, without '=' padding so that it can stand
    /// as a value in a connection string.
    /// </summary>
    public static class StringEncryptor
    {
        private const int SaltSize = 16;

        public static string Encrypt(string plain, string key)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (var aes = Create(key, salt))
            using (var encryptor = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
                var body = salt.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
                return Convert.ToBase64String(body).TrimEnd('=');
            }
        }

        public static string Decrypt(string cipher, string key)
        {
            var bytes = Convert.FromBase64String(cipher.PadRight((cipher.Length + 3) / 4 * 4, '='));
            using (var aes = Create(key, bytes.Take(SaltSize).ToArray()))
            using (var decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, SaltSize, bytes.Length - SaltSize));
            }
        }

        private static Aes Create(string key, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(key ?? string.Empty, salt, 10000))
            {
                var aes = Aes.Create();
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                return aes;
            }
        }
    }
}
