/*
 * Encrypts short texts with a key fixed per key size. The constructor takes the first keyBits/8
 * bytes of a SHA-512 hash of a constant, and EncryptBase64 writes a fresh IV followed by the CBC
 * cipher text. MaybeDecryptBase64 splits that same layout apart and gives the default on any
 * failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralsavel.Internal.LibCommon
{
    /// <summary>
    /// Rijndael (AES block) encryption of short texts, as base64 of IV and cipher text.
    /// </summary>
    public class RijndaelEncryption
    {
        private const string Secret = "Ralsavel.Internal.LibCommon.RijndaelEncryption";
        private readonly byte[] _key;

        public RijndaelEncryption(int keyBits)
        {
            using (var sha = SHA512.Create())
            {
                // keyBits 256 takes the first 32 of the hash's 64 bytes; a size Rijndael does not
                // accept makes setting Key in Create throw.
                _key = new byte[keyBits / 8];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(Secret)), _key, _key.Length);
            }
        }

        private RijndaelManaged Create()
        {
            return new RijndaelManaged { Key = _key, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
        }

        public string EncryptBase64(string text)
        {
            using (var r = Create())
            {
                r.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(r.IV, 0, r.IV.Length);
                    using (var cs = new CryptoStream(ms, r.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text ?? "");
                        cs.Write(bytes, 0, bytes.Length);
                    }
                    // Read only after the CryptoStream is disposed, which writes the final padded
                    // block. A 5-byte text gives 16 bytes of IV plus 16 of cipher, which is 44
                    // base64 characters.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public string MaybeDecryptBase64(string base64, string @default)
        {
            try
            {
                var data = Convert.FromBase64String(base64);
                using (var r = Create())
                {
                    var iv = new byte[r.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    r.IV = iv;
                    using (var d = r.CreateDecryptor())
                    {
                        var plain = d.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                // Null or bad base64, data shorter than the IV and padding errors all end here.
                return @default;
            }
        }
    }
}
