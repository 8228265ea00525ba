using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyvaRa
{
    /// <summary>
    /// Encrypts the offline cache's text at rest: AES-256-CBC with a random IV, then an HMAC-SHA256
    /// over IV and cipher text. Both keys come from the given key text through PBKDF2, so text
    /// encrypted under one key (for example an e-mail address) does not decrypt under another.
    /// </summary>
    public class Cryptor
    {
        public static Cryptor Instance { get; } = new Cryptor();

        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SyvaRa offline cache");
        private readonly ConcurrentDictionary<string, byte[]> derivedKeys = new ConcurrentDictionary<string, byte[]>();

        private byte[] DeriveKeys(string key)
        {
            return derivedKeys.GetOrAdd(key ?? "", k =>
            {
                using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(k), Salt, 10000))
                    return pbkdf2.GetBytes(64);
            });
        }

        /// <summary>Returns base64 of IV, cipher text and MAC.</summary>
        public string EncryptText(string text, string key)
        {
            byte[] keys = DeriveKeys(key);
            using (var aes = Aes.Create())
            {
                aes.Key = keys.Take(32).ToArray();
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] body = aes.IV.Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>Throws CryptographicException when the text was not encrypted under this key.</summary>
        public string DecryptText(string text, string key)
        {
            byte[] keys = DeriveKeys(key);
            byte[] data = Convert.FromBase64String(text);
            if (data.Length < 16 + 32)
                throw new CryptographicException("The text is too short to be encrypted text.");
            byte[] body = data.Take(data.Length - 32).ToArray();
            byte[] mac;
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                mac = hmac.ComputeHash(body);
            if (!mac.SequenceEqual(data.Skip(data.Length - 32)))
                throw new CryptographicException("The text was not encrypted with this key.");
            using (var aes = Aes.Create())
            {
                aes.Key = keys.Take(32).ToArray();
                aes.IV = body.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
            }
        }
    }
}
