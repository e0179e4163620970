using System.Collections.Generic;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Every salt the licence scheme uses, in one place.
    /// </summary>
    public static class LicenceSalts
    {
        /// <summary>
        /// The demo keygen salt; a build still carrying it reports <see cref="UsesDemoSalt"/>.
        /// </summary>
        public const string DemoLicenceSalt = "TU9TQ0EtREVNTy1TQUxULURPLU5PVC1VU0UtMDEyMzQ=";

        /// <summary>
        /// The demo machine salt; a build still carrying it reports <see cref="UsesDemoSalt"/>.
        /// </summary>
        public const string DemoMachineSalt = "JALNOLIO-DEMO-MACHINE-SALT-00000001";

        /// <summary>The current keygen salt version.</summary>
        public const int CurrentVersion = 1;

        /// <summary>Keygen salts by version.</summary>
        /// <remarks>
        /// Changing a version's value invalidates every key issued against it.
        /// </remarks>
        private static readonly Dictionary<int, string> LicenceSaltsByVersion = new Dictionary<int, string>
        {
            { 1, "<licence-salt-v1>" },
        };

        /// <summary>
        /// The machine salt the installation identifier is derived with.
        /// </summary>
        private static readonly string MachineSaltValue = "<machine-salt>";

        /// <summary>
        /// The salt for the guard entry. Kept separate from the others.
        /// </summary>
        private static readonly string GuardSaltValue = "<guard-salt>";

        /// <summary>
        /// True while any salt is still a demo value.
        /// </summary>
        public static bool UsesDemoSalt
        {
            // Only the machine salt and the keygen salts are compared with demo values; the guard
            // salt is not checked here.
            get
            {
                if (MachineSaltValue == DemoMachineSalt)
                {
                    return true;
                }

                // Every version is checked, so one version still carrying the demo salt is enough
                // to report true.
                foreach (string salt in LicenceSaltsByVersion.Values)
                    if (salt == DemoLicenceSalt) return true;
                return false;
            }
        }

        /// <summary>The keygen salt for a version, or <c>null</c> when the version is unknown.</summary>
        public static string ForVersion(int version)
        {
            string salt;
            // An unknown version gives null, which LicenceKey.Check turns into UnknownVersion.
            return LicenceSaltsByVersion.TryGetValue(version, out salt) ? salt : null;
        }

        /// <summary>The machine salt's ASCII bytes, for <see cref="InstallationId.Derive"/>.</summary>
        public static byte[] MachineSalt()
        {
            // ASCII encoding means any non-ASCII character in the salt would become '?' and change
            // the derived identifier.
            return Encoding.ASCII.GetBytes(MachineSaltValue);
        }

        /// <summary>The guard salt's ASCII bytes.</summary>
        public static byte[] GuardSalt()
        {
            // The guard salt is only the HMAC key for LicenceStore guards. Changing it makes every
            // stored record read as tampered.
            return Encoding.ASCII.GetBytes(GuardSaltValue);
        }
    }
}
