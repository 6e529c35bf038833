// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>
    /// AES-CBC encryption with an HMAC-SHA256 tag, both keys derived per purpose from a machine key kept in the user's
    /// local application data (Microsoft.Owin/machine.key, made on first use) in place of DPAPI.
    /// </summary>
    internal class DataProtector
    {
        private static readonly Lazy<byte[]> MachineKey = new Lazy<byte[]>(LoadMachineKey);
        private readonly byte[] _encryptionKey;
        private readonly byte[] _validationKey;

        public DataProtector(params string[] purposes)
        {
            using (var hmac = new HMACSHA256(MachineKey.Value))
            {
                var purpose = string.Join("\0", purposes);
                _encryptionKey = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "\0encryption"));
                _validationKey = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "\0validation"));
            }
        }

        public string Protect(byte[] data)
        {
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(_validationKey))
            {
                aes.Key = _encryptionKey;
                aes.GenerateIV();
                var body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray();
                return OwinHelpers.Base64UrlEncode(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        public byte[] Unprotect(string text)
        {
            try
            {
                var data = OwinHelpers.Base64UrlDecode(text);
                if (data.Length < 64)
                {
                    return null;
                }
                using (var aes = Aes.Create())
                using (var hmac = new HMACSHA256(_validationKey))
                {
                    var tag = hmac.ComputeHash(data, 0, data.Length - 32);
                    var diff = 0;
                    for (var i = 0; i < 32; i++)
                    {
                        diff |= tag[i] ^ data[data.Length - 32 + i];
                    }
                    if (diff != 0)
                    {
                        return null;
                    }
                    aes.Key = _encryptionKey;
                    aes.IV = data.Take(16).ToArray();
                    return aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 48);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] LoadMachineKey()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Microsoft.Owin", "machine.key");
            var key = new byte[64];
            try
            {
                // A key file of any other length is overwritten with a new random key, after which
                // text protected under the old key no longer unprotects (the HMAC check fails and
                // Unprotect gives null); Katana's DPAPI protector keeps no such file.
                if (File.Exists(path) && new FileInfo(path).Length == key.Length)
                {
                    return File.ReadAllBytes(path);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                File.WriteAllBytes(path, key);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return key;
        }
    }
}
