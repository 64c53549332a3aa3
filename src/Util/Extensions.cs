/*
 * String, time, file and collection helpers, plus reversible encryption of the three secrets in a
 * UserInfo. TransformOut encrypts ServerToken, CloudAccessKey and CloudSecretAccessKey in place
 * and stores them as base64, using a Rijndael key and IV derived from a fixed passphrase and the
 * salt from SaltProvider.Instance; TransformIn reverses this. Both need the same salt, so a
 * changed salt leaves stored values undecryptable.
 */
using FileAnalysisConnector.Rest.CbEP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FileAnalysisConnector.Util
{
    public static class Extensions
    {
        /// <summary>
        /// Password input to PBKDF2 in NewRijndaelManaged; the salt is the other input.
        /// </summary>
        private const string InputKey = "2DBB8D5F-7385-40B7-9415-13A7F33D725E";

        public static string Truncate(this string value, int maxLength)
            => value?.Length <= maxLength ? value : value?.Substring(0, maxLength);

        public static DateTime FromUnixTime(this long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Example: 86400 gives one day after the Unix epoch, in UTC.
            return epoch.AddSeconds(unixTime);
        }

        public static bool IsValidFile(this string path) =>
            !String.IsNullOrEmpty(path) && File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.Directory) <= 0);

        public static void SafeAddRange<T>(this List<T> collection, IEnumerable<T> possiblyNull)
        {
            if (possiblyNull == null)
            {
                return;
            }

            collection.AddRange(possiblyNull);
        }

        /// <summary>
        /// Mutates and returns the same instance; null or whitespace fields pass through unchanged.
        /// </summary>
        public static UserInfo TransformIn(this UserInfo info)
        {
            var salt = SaltProvider.Instance.GetSalt();
            info.ProtectionConfig.ServerToken = info.ProtectionConfig.ServerToken.DecryptRijndael(salt);
            info.ThreatIntelConfig.CloudAccessKey = info.ThreatIntelConfig.CloudAccessKey.DecryptRijndael(salt);
            info.ThreatIntelConfig.CloudSecretAccessKey = info.ThreatIntelConfig.CloudSecretAccessKey.DecryptRijndael(salt);
            return info;
        }

        /// <summary>
        /// Works in place, so two calls on one instance encrypt twice and one TransformIn no longer
        /// restores plain text.
        /// </summary>
        public static UserInfo TransformOut(this UserInfo info)
        {
            var salt = SaltProvider.Instance.GetSalt();
            info.ProtectionConfig.ServerToken = info.ProtectionConfig.ServerToken.EncryptRijndael(salt);
            info.ThreatIntelConfig.CloudAccessKey = info.ThreatIntelConfig.CloudAccessKey.EncryptRijndael(salt);
            info.ThreatIntelConfig.CloudSecretAccessKey = info.ThreatIntelConfig.CloudSecretAccessKey.EncryptRijndael(salt);
            return info;
        }
        
        private static string EncryptRijndael(this string text, string salt)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            var rijndaelManaged = NewRijndaelManaged(salt);

            var encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);
            var memoryStream = new MemoryStream();

            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
            {
                using (var streamWriter = new StreamWriter(cryptoStream))
                {
                    streamWriter.Write(text);
                }
            }

            return Convert.ToBase64String(memoryStream.ToArray());
        }

        private static RijndaelManaged NewRijndaelManaged(string salt)
        {
            if (salt == null) throw new ArgumentNullException(nameof(salt));
            byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
            var key = new Rfc2898DeriveBytes(InputKey, saltBytes);

            var aesAlg = new RijndaelManaged();
            // With RijndaelManaged defaults, the first 32 derived bytes become the key and the
            // next 16 the IV, so one salt always gives the same pair.
            aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
            aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

            return aesAlg;
        }

        private static bool IsBase64String(string base64String)
        {
            base64String = base64String.Trim();
            // A length divisible by four with only base64 characters and trailing '=' passes;
            // "QUJD" passes, while "QUJ" fails on length.
            return (base64String.Length % 4 == 0) && Regex.IsMatch(base64String, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);

        }

        private static string DecryptRijndael(this string cipherText, string salt)
        {
            if (string.IsNullOrWhiteSpace(cipherText))
            {
                return cipherText;
            }

            // Rejects plain text early, which is what an unencrypted stored value would give.
            if (!IsBase64String(cipherText))
            {
                throw new System.Exception("The cipherText input parameter is not base64 encoded");
            }

            string text;

            var rijndaelManaged = NewRijndaelManaged(salt);

            var decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

            using (var cipher = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                using (var cryptoStream = new CryptoStream(cipher, decryptor, CryptoStreamMode.Read))
                {
                    using (var srDecrypt = new StreamReader(cryptoStream))
                    {
                        text = srDecrypt.ReadToEnd();
                    }
                }
            }

            return text;
        }
    }
}
