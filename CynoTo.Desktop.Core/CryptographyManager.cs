/*
 * Encrypts strings to Base64 AES-256 text and decrypts them back, with a key derived from a seed
 * read from the database when the object is built. Encrypt puts a fresh IV in front of each
 * result. Decrypt reads that IV back, so both methods change the IV held on the shared AES object.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using CynoTo.Desktop.DataAccess;

namespace CynoTo.Desktop
{
    public class CryptographyManager
    {
        private AesManaged _crypto;
        private string _guid;

        public CryptographyManager(string guid = "ENCRYPTION_SEED")
        {
            guid = Database.GetSeed();

            if (guid == null)
            {
                throw new ArgumentNullException("guid", "Parameter GUID cannot be assigned to null");
            }

            // Accepted seeds have 15 to 20 characters inclusive.
            if (guid.Length < 15 || guid.Length > 20)
            {
                throw new ArgumentOutOfRangeException("guid", "Parameter GUID must not have length less than 15 or greater than 20.");
            }

            this._guid = guid;

            this._crypto = new AesManaged();
            this._crypto.KeySize = 256;
            this._crypto.Mode = CipherMode.CBC;
            // GenerateKey returns two 16-byte MD5 hashes joined into 32 bytes, which matches the
            // 256-bit key size set above.
            this._crypto.Key = GenerateKey(this._guid);
            this._crypto.Padding = PaddingMode.ISO10126;
        }

        public string Encrypt(string plainText)
        {
            // Null comes back as null and an empty string as empty, with no IV prefix.
            if (plainText == null || plainText == "")
            {
                return plainText;
            }

            var buffer = Encoding.UTF8.GetBytes(plainText);
            this._crypto.GenerateIV();

            var encryptor = this._crypto.CreateEncryptor();

            using (var ms = new MemoryStream())
            {
                // Disposing the CryptoStream writes the final padded block, so the memory stream
                // is read only after this block ends.
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(buffer, 0, buffer.Length);
                }

                var encryptedBytes = ms.ToArray();

                var textEncrypted = Convert.ToBase64String(encryptedBytes);
                var iv = this._crypto.IV;
                var ivEncrypted = Convert.ToBase64String(iv);
                // A 16-byte IV is always 24 Base64 characters, the prefix length Decrypt splits
                // off; a 5-byte plaintext pads to one block, giving 48 characters in total.
                var finalText = ivEncrypted + textEncrypted;

                return finalText;
            }
        }

        public string Decrypt(string cipherText)
        {
            if (cipherText == null || cipherText == "")
            {
                return "";
            }

            try
            {
                // Failures reach the caller, such as input shorter than 24 characters, bad Base64
                // or invalid padding.
                string ivEncrypted = cipherText.Substring(0, 24);
                this._crypto.IV = Convert.FromBase64String(ivEncrypted);
                cipherText = cipherText.Substring(24);

                var buffer = Convert.FromBase64String(cipherText);

                var decryptor = this._crypto.CreateDecryptor();

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(buffer, 0, buffer.Length);
                    }

                    var decryptedBytes = ms.ToArray();

                    var textDecrypted = Encoding.UTF8.GetString(decryptedBytes);
                    return textDecrypted;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The same seed always yields the same key: eight rounds each pad the text to 256
        /// characters, hash its two halves and decode the 48 hash bytes back into a string as
        /// UTF-8.
        /// </summary>
        public static byte[] GenerateKey(string guid)
        {           
            string part1 = "";
            string part2 = "";
            for (int i = 1; i < 9; i++)
            {
                guid = PadValue(guid);
                part1 = guid.Substring(0, 128);
                part2 = guid.Substring(128, 128);
                var p1 = Encoding.UTF8.GetBytes(part1);
                var p2 = Encoding.UTF8.GetBytes(part2);
                var p = PerformRound(p1, p2, i);
                guid = Encoding.UTF8.GetString(p);
            }

            byte[] bOne = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(guid));
            byte[] bFinal = MD5.Create().ComputeHash(bOne);
            byte[] finalGUID = bOne.Concat(bFinal).ToArray();
            return finalGUID;
        }

        /// <summary>
        /// Appends the reversed text until it has at least 256 characters, then cuts it to 256; a
        /// 15-character seed grows to 30, 60, 120, 240 and 480 before the cut.
        /// </summary>
        private static string PadValue(string value)
        {
            while (value.Length < 256)
            {
                value += Reverse(value);
            }

            return value.Substring(0, 256);
        }

        private static byte[] PerformRound(byte[] part1, byte[] part2, int roundNumber)
        {
            // Odd rounds give MD5 then SHA-256 and even rounds the reverse; either way the result
            // is 16 + 32 = 48 bytes.
            if(roundNumber % 2 > 0)
            {
                part1 = MD5.Create().ComputeHash(part1);
                part2 = SHA256.Create().ComputeHash(part2);
            }
            else
            {
                part1 = SHA256.Create().ComputeHash(part1);
                part2 = MD5.Create().ComputeHash(part2);
            }

            var p = part1.Concat(part2).ToArray();
            return p;
        }

        private static string Reverse(string value)
        {
            string reversedValue = string.Empty;
            char[] cloneValue = value.ToCharArray();

            Array.Reverse(cloneValue);

            reversedValue = new string(cloneValue);
            return reversedValue;
        }
    }
}
