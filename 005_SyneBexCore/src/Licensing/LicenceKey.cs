using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// A licence key: 16 hex characters, tied to one installation.
    /// </summary>
    /// <remarks>
    /// The first character is the version, which selects the keygen salt the key is verified against,
    /// so keys issued under an older salt keep working. The remaining 15 characters are the start of
    /// the SHA-256 over the salt, the normalised installation identifier and the version.
    /// </remarks>
    public static class LicenceKey
    {
        /// <summary>
        /// This prefix separates key material from other hashes. Changing it invalidates every
        /// issued key.
        /// </summary>
        private const string DomainSeparator = "JALNOLIO-LIC-V1|";

        /// <summary>Key length, before grouping.</summary>
        public const int Length = 16;

        /// <summary>The largest version a one-hex-character nybble can carry.</summary>
        public const int MaxVersion = 15;

        /// <summary>
        /// Builds a key for an installation.
        /// </summary>
        /// <param name="installationId">The identifier the operator read from the activation screen.</param>
        /// <param name="version">The salt version; it becomes the key's first character.</param>
        /// <param name="salt">The keygen salt for that version (<see cref="LicenceSalts.ForVersion"/>).</param>
        public static string Create(string installationId, int version, string salt)
        {
            if (salt == null)
            {
                throw new ArgumentNullException("salt");
            }

            // The version is written as one hex character, so only 0..15 can be encoded in the
            // key.
            if (version < 0 || version > MaxVersion)
            {
                throw new ArgumentOutOfRangeException("version", "The version must fit in one hex character.");
            }

            string versionHex = version.ToString("X1", CultureInfo.InvariantCulture);
            // The identifier is normalised, so the prefix, hyphens, case and I/L/O look-alikes in
            // the typed identifier do not change the key. The salt and version are both hashed, so
            // a key cannot be moved to another version.
            string material = DomainSeparator + salt + "|" + InstallationId.Normalize(installationId) + "|" + versionHex;

            string digest;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }

                digest = sb.ToString();
            }

            // The key is 1 version character plus the first 15 hex characters of the digest, 16 in
            // all. For example, version 1 gives "1" followed by 15 digest characters, grouped
            // 4-4-4-4.
            return Group(versionHex + digest.Substring(0, MaxVersion));
        }

        /// <summary>
        /// Verifies a typed key against an installation, using the salt its version selects.
        /// </summary>
        public static LicenceKeyCheck Check(string key, string installationId)
        {
            return Check(key, installationId, LicenceSalts.ForVersion);
        }

        /// <summary>
        /// Verifies a typed key against an installation using a caller-supplied salt lookup, so the check
        /// can be run without the real per-version salts.
        /// </summary>
        public static LicenceKeyCheck Check(string key, string installationId, Func<int, string> saltForVersion)
        {
            if (saltForVersion == null)
            {
                throw new ArgumentNullException("saltForVersion");
            }

            string folded = CrockfordBase32.Fold(key);
            // The length is checked before the characters, so a wrong-length key always reports
            // Length even if it also has bad characters.
            if (folded.Length != Length)
            {
                return LicenceKeyCheck.Failed(LicenceKeyProblem.Length);
            }

            // Folded Crockford text can still contain G-Z, so a separate hex test is needed.
            if (!IsHex(folded))
            {
                return LicenceKeyCheck.Failed(LicenceKeyProblem.Characters);
            }

            // The first character selects the salt. A version with no salt, or an empty one, is
            // reported as UnknownVersion rather than a mismatch.
            int version = HexValue(folded[0]);
            string salt = saltForVersion(version);
            if (string.IsNullOrEmpty(salt))
            {
                return LicenceKeyCheck.Failed(LicenceKeyProblem.UnknownVersion);
            }

            // The expected key is rebuilt and folded the same way, so grouping on either side does
            // not affect the comparison.
            string expected = CrockfordBase32.Fold(Create(installationId, version, salt));
            if (!string.Equals(expected, folded, StringComparison.Ordinal))
            {
                return LicenceKeyCheck.Failed(LicenceKeyProblem.DoesNotMatch);
            }

            return LicenceKeyCheck.Succeeded(version);
        }

        /// <summary>Groups a 16-character key as 4-4-4-4 for display.</summary>
        public static string Group(string body)
        {
            if (body == null || body.Length != Length)
            {
                return body;
            }

            return body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-"
                + body.Substring(8, 4) + "-" + body.Substring(12, 4);
        }

        private static bool IsHex(string folded)
        {
            for (int i = 0; i < folded.Length; i++)
            {
                char c = folded[i];
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                {
                    return false;
                }
            }

            return true;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }

            // This is only reached after IsHex, so c is A-F and gives 10..15.
            return (c - 'A') + 10;
        }
    }

    /// <summary>
    /// The outcome of checking a typed key.
    /// </summary>
    public sealed class LicenceKeyCheck
    {
        private LicenceKeyCheck(bool isValid, int version, LicenceKeyProblem problem)
        {
            IsValid = isValid;
            Version = version;
            Problem = problem;
        }

        /// <summary>True when the key matches this installation.</summary>
        public bool IsValid { get; }

        /// <summary>The key's version nybble; meaningful only when <see cref="IsValid"/> is true.</summary>
        public int Version { get; }

        /// <summary>Why the key failed; <see cref="LicenceKeyProblem.None"/> on success.</summary>
        public LicenceKeyProblem Problem { get; }

        internal static LicenceKeyCheck Succeeded(int version)
        {
            return new LicenceKeyCheck(true, version, LicenceKeyProblem.None);
        }

        internal static LicenceKeyCheck Failed(LicenceKeyProblem problem)
        {
            // Failed results report version 0, so Version is meaningless unless IsValid is true.
            return new LicenceKeyCheck(false, 0, problem);
        }
    }
}
