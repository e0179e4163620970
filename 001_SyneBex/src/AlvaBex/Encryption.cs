using System;
using System.Security.Cryptography;
using System.Text;

namespace AlvaBex
{
    internal static class Encryption
    {
        public const string EncPass = "<encryption-password>";

        private const int AesSaltSize = 16;
        private const int AesIvSize = 16;
        private const int AesKeySize = 32;
        private const int AesIterations = 100000;

        public static bool UseLegacyRC4 { get; set; } = true;

        public static bool UseEncryption { get; set; } = true;

        public static string Encrypt(string text, string password)
        {
            if (UseLegacyRC4)
            {
                return RC4.ToHexDump(RC4.Crypt(text, password));
            }
            return AesEncrypt(text, password);
        }

        public static string Decrypt(string text, string password)
        {
            if (!UseEncryption) return text;

            if (UseLegacyRC4)
            {
                return RC4.Crypt(RC4.FromHexDump(text), password);
            }
            return AesDecrypt(text, password);
        }

        public static string EncryptS(string text, string password)
        {
            if (String.IsNullOrEmpty(text)) return string.Empty;

            string random = GenerateRandomHexString();
            string sessionPassword = random + Encrypt(text, random);

            return Encrypt(sessionPassword, password);
        }

        public static string DecryptS(string text, string password)
        {
            if (String.IsNullOrEmpty(text)) return text;

            if (!UseEncryption) return text;

            string decryptedSession = Decrypt(text, password);
            string random = decryptedSession.Substring(0, 12);
            string valueEnc = decryptedSession.Substring(12);

            return Decrypt(valueEnc, random);
        }

        private static string GenerateRandomHexString()
        {
            StringBuilder result = new StringBuilder(12);
            byte[] buffer = new byte[4];

            using (var rng = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < 6; ++i)
                {
                    rng.GetBytes(buffer);
                    int index = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".Length);
                    char randomChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"[index];
                    result.Append(((int)randomChar).ToString("X2"));
                }
            }
            return result.ToString();
        }

        // --- NEW AES IMPLEMENTATION ---
        private static string AesEncrypt(string plainText, string password)
        {
            byte[] salt = new byte[AesSaltSize];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            byte[] key = DeriveKey(password, salt);

            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = key;
                aes.GenerateIV(); // Creates random IV directly into the object
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] encBytes;

                using (var encryptor = aes.CreateEncryptor())
                {
                    encBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                }

                byte[] combined = new byte[AesSaltSize + AesIvSize + encBytes.Length];
                Buffer.BlockCopy(salt, 0, combined, 0, AesSaltSize);
                Buffer.BlockCopy(aes.IV, 0, combined, AesSaltSize, AesIvSize);
                Buffer.BlockCopy(encBytes, 0, combined, AesSaltSize + AesIvSize, encBytes.Length);

                return Convert.ToBase64String(combined);
            }
        }

        private static string AesDecrypt(string cipherText, string password)
        {
            byte[] combined = Convert.FromBase64String(cipherText);

            byte[] salt = new byte[AesSaltSize];
            byte[] iv = new byte[AesIvSize];
            byte[] encBytes = new byte[combined.Length - AesSaltSize - AesIvSize];

            Buffer.BlockCopy(combined, 0, salt, 0, AesSaltSize);
            Buffer.BlockCopy(combined, AesSaltSize, iv, 0, AesIvSize);
            Buffer.BlockCopy(combined, AesSaltSize + AesIvSize, encBytes, 0, encBytes.Length);

            byte[] key = DeriveKey(password, salt);

            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(encBytes, 0, encBytes.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            using (var rfc2898 = new Rfc2898DeriveBytes(password, salt, AesIterations, HashAlgorithmName.SHA256))
            {
                return rfc2898.GetBytes(AesKeySize);
            }
        }

        // --- LEGACY RC4 IMPLEMENTATION ---
        private static class RC4
        {
            public static string Crypt(string text, string key)
            {
                byte[] s = new byte[256];
                byte[] k = new byte[256];

                for (int i = 0; i < 256; i++)
                {
                    s[i] = (byte)i;
                    k[i] = (byte)key[i % key.Length];
                }

                int j = 0;
                for (int i = 0; i < 256; i++)
                {
                    j = (j + s[i] + k[i]) % 256;
                    byte temp = s[i];
                    s[i] = s[j];
                    s[j] = temp;
                }

                StringBuilder result = new StringBuilder(text.Length);
                int m = 0;
                int n = 0;

                for (int i = 0; i < text.Length; i++)
                {
                    m = (m + 1) % 256;
                    n = (n + s[m]) % 256;

                    byte temp = s[m];
                    s[m] = s[n];
                    s[n] = temp;

                    int l = s[(s[m] + s[n]) % 256];
                    int o = text[i];

                    result.Append((char)(l == o ? o : l ^ o));
                }

                return result.ToString();
            }

            public static string ToHexDump(string text)
            {
                StringBuilder hex = new StringBuilder(text.Length * 2);
                foreach (char c in text)
                {
                    hex.Append(((int)c).ToString("X2"));
                }
                return hex.ToString();
            }

            public static string FromHexDump(string text)
            {
                StringBuilder bin = new StringBuilder(text.Length / 2);
                for (int i = 0; i < text.Length; i += 2)
                {
                    bin.Append((char)Convert.ToInt32(text.Substring(i, 2), 16));
                }
                return bin.ToString();
            }
        }
    }
}
