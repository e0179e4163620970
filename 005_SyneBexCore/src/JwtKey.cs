/*
 * Generates a random key of 220 uppercase hex characters from 110 cryptographically random bytes,
 * two characters per byte through the "X2" format.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core
{
    public static class JwtKey
    {
        public const int HexLength = 220;
        private const int RandomBytesLength = HexLength / 2;

        public static string Generate()
        {
            var bytes = new byte[RandomBytesLength];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);

            var hex = new StringBuilder(HexLength);
            foreach (var b in bytes)
                hex.Append(b.ToString("X2"));

            return hex.ToString();
        }
    }
}
