/*
 * Encrypts and decrypts strings with AES, using a key derived from a fixed pass phrase and salt,
 * so both directions always use the same key. EncryptString writes a fresh IV followed by the
 * ciphertext and base64-encodes the result. DecryptString takes the IV back from the leading block
 * and decrypts the remaining bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KingDbReader
{
    // Versleutelt de wachtwoorden in de .ini bestanden (AES, IV voor de versleutelde tekst, als base64)
    public static class Cryptor
    {
        private const string passPhrase = "EVBEFEN Connect / King Database Reader";
        private static readonly byte[] salt = Encoding.UTF8.GetBytes("KingDbReader.Cryptor");

        /// <summary>
        /// Derives a 32-byte key (AES-256) with PBKDF2 over 1000 iterations. The random IV from
        /// Aes.Create is used as is for encryption and replaced during decryption.
        /// </summary>
        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passPhrase, salt, 1000))
            {
                aes.Key = key.GetBytes(32);
            }
            return aes;
        }

        public static string EncryptString(string plainText)
        {
            using (Aes aes = CreateAes())
            using (MemoryStream ms = new MemoryStream())
            {
                // The IV is written before the CryptoStream is created, so it is stored
                // unencrypted as the prefix.
                ms.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream flushes the final padded block, so ms.ToArray must
                // run after this using block ends.
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(plainBytes, 0, plainBytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string DecryptString(string cipherText)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes())
            {
                // With 128-bit blocks the IV prefix is 16 bytes, and input shorter than that
                // throws.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipherBytes, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, iv.Length, cipherBytes.Length - iv.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}
