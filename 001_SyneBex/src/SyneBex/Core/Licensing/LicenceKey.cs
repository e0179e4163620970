using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The licence key a customer types in to unlock an installation.
    ///
    /// Sixteen hex characters, printed in four hyphen-separated groups of four.
    /// The first hex character is the salt version, the other 15 are the start of a digest over the installation ID
    /// and the licence salt of that version. A key is therefore tied to one installation ID and one licence salt.
    /// </summary>
    public static class LicenceKey
    {
        /// <summary>
        /// The version in the input text makes each version's digest distinct even if two salts
        /// were equal.
        /// </summary>
        private const string DomainSeparator = "JALNOLIO-LIC-V1|";

        /// <summary>Characters in the key, hyphens excluded.</summary>
        public const int Length = 16;

        /// <summary>Largest salt version that can be carried, as it must fit in the one hex character set aside for it.</summary>
        public const int MaxVersion = 15;

        /// <summary>
        /// The key for the given salt version.
        ///
        /// inputText = "JALNOLIO-LIC-V1|" + licenceSalt + "|" + normalizedId + "|" + versionHexDigit
        /// digest    = SHA256(UTF-8(inputText)), 32 bytes, printed as 64 upper-case hex characters
        /// item      = versionHexDigit followed by the first 15 characters of the digest
        /// key       = item in groups of four, upper-cased, separated by hyphens
        /// </summary>
        public static string Create(string installationId, int version, string salt)
        {
            if (salt == null) throw new ArgumentNullException("salt");
            // Versions above 15 would need two hex digits and would shift the 16-character layout.
            if (version < 0 || version > MaxVersion) throw new ArgumentOutOfRangeException("version", "The version must fit in one hex character.");

            string versionDigit = version.ToString("X1", CultureInfo.InvariantCulture);

            // The ID is normalized, so any grouping, case or presence of the prefix yields the
            // same key.
            string inputText = DomainSeparator + salt + "|" + InstallationId.Normalize(installationId) + "|" + versionDigit;

            string digestHex;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(inputText));
                StringBuilder hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) hex.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                digestHex = hex.ToString();
            }

            // 1 version character plus 15 digest characters makes the 16 of Length. MaxVersion
            // doubles as the digest slice length here.
            return Group(versionDigit + digestHex.Substring(0, MaxVersion));
        }

        /// <summary>
        /// Checks a key the user has typed against the installation it claims to unlock, trying the salts built into this build.
        /// </summary>
        /// <param name="key">The key as typed: hyphens, spaces and any case are accepted; anything outside the hex alphabet once those are removed is not.</param>
        public static LicenceKeyCheck Check(string key, string installationId)
        {
            return Check(key, installationId, LicenceSalts.ForVersion);
        }

        /// <summary>
        /// Checks a key against the salts of one build. The version character in the key is found first and the salt looked up for it;
        /// a version the build does not carry is reported, rather than a plain "does not match", so the caller can say why.
        /// </summary>
        public static LicenceKeyCheck Check(string key, string installationId, Func<int, string> saltForVersion)
        {
            if (saltForVersion == null) throw new ArgumentNullException("saltForVersion");

            string folded = CrockfordBase32.Fold(key);
            // Length is checked before characters, so a short key is reported as a length problem
            // even if it also holds bad characters.
            if (folded.Length != Length) return LicenceKeyCheck.Failed(LicenceKeyProblem.Length);
            if (!IsHex(folded)) return LicenceKeyCheck.Failed(LicenceKeyProblem.Characters);

            int version = HexValue(folded[0]);
            string salt = saltForVersion(version);
            // A null or empty salt counts as an unknown version, so it is never used for hashing.
            if (string.IsNullOrEmpty(salt)) return LicenceKeyCheck.Failed(LicenceKeyProblem.UnknownVersion);

            // The expected key is folded too, so the comparison ignores the hyphens that Group
            // adds.
            return string.Equals(CrockfordBase32.Fold(Create(installationId, version, salt)), folded, StringComparison.Ordinal)
                ? LicenceKeyCheck.Succeeded(version)
                : LicenceKeyCheck.Failed(LicenceKeyProblem.DoesNotMatch);
        }

        /// <summary>Groups 16 characters of key as XXXX-XXXX-XXXX-XXXX; any other number of characters is returned unchanged.</summary>
        public static string Group(string body)
        {
            if (body == null || body.Length != Length) return body;
            return body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8, 4) + "-" + body.Substring(12, 4);
        }

        private static bool IsHex(string folded)
        {
            for (int i = 0; i < folded.Length; i++)
            {
                char c = folded[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>The value of a hex character; the input is upper case and known to be hex, by the IsHex check above.</summary>
        private static int HexValue(char c)
        {
            // This works only because IsHex has already limited c to 0-9 and A-F.
            return c <= '9' ? c - '0' : c - 'A' + 10;
        }
    }
}
