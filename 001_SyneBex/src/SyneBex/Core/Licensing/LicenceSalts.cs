using System;
using System.Collections.Generic;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The salts baked into this build.
    ///
    /// PRODUCTION — Generate fresh random values and bake them in here
    ///
    /// PowerShell:
    /// $bytes=New-Object byte[] 32
    /// [System.Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($bytes)
    /// [Convert]::ToBase64String($bytes)
    ///
    /// A key carries the version of the salt it was generated with, in its first character, and this file carries
    /// the salt itself; the two are matched in <see cref="LicenceKey.Check(string, string)"/>. So:
    ///
    /// 1. Never change an existing licence, machine or guard salt, as that would void every key already issued.
    /// 2. When a new salt is needed, bump CurrentVersion and add the new salt to the dictionary below.
    /// 3. Never remove an entry from the dictionary, or every key carrying that version stops validating.
    /// </summary>
    public static class LicenceSalts
    {
        /// <summary>
        /// Demo licence salt. Whoever holds it can mint keys that a build carrying it will accept.
        ///
        /// ** THIS SALT MUST NOT BE USED for SELLING AN APPLICATION to any clients/licensees **
        /// </summary>
        public const string DemoLicenceSalt = "TU9TQ0EtREVNTy1TQUxULURPLU5PVC1VU0UtMDEyMzQ=";

        /// <summary>
        /// Demo machine salt, paired with the demo licence salt for the same reason:
        /// 
        /// This salt OR
        /// DemoLicenceSalt
        ///
        /// MUST NOT BE USED when selling an application to any clients/licensees
        /// </summary>
        public const string DemoMachineSalt = "JALNOLIO-DEMO-MACHINE-SALT-00000001";

        /// <summary>Salt version the build writes into the keys it derives.</summary>
        public const int CurrentVersion = 1;

        /// <summary>True when this build baked in the committed DEMO salts.</summary>
        public static bool UsesDemoSalt
        {
            // Either machine salt or any licence salt version equal to a demo value counts.
            get
            {
                if (MachineSaltValue == DemoMachineSalt) return true;

                // Every stored version is checked, not just CurrentVersion, because old versions
                // stay accepted.
                foreach (string salt in LicenceSaltsByVersion.Values)
                {
                    if (salt == DemoLicenceSalt) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The licence salt for one version of salt, or NULL when the build carries no salt of that version.
        /// </summary>
        public static string ForVersion(int version)
        {
            string salt;
            // Unknown versions give null, which Check reports as UnknownVersion rather than as a
            // mismatch.
            return LicenceSaltsByVersion.TryGetValue(version, out salt) ? salt : null;
        }

        /// <summary>The machine salt as the byte sequence the installation ID is derived with.</summary>
        public static byte[] MachineSalt()
        {
            // Changing this value changes every installation ID, and so voids keys already issued
            // for those IDs.
            return Encoding.ASCII.GetBytes(MachineSaltValue);
        }

        /// <summary>The guard salt as the byte sequence the settings record is checked against.</summary>
        public static byte[] GuardSalt()
        {
            // Changing the guard salt makes every stored record read back as tampered.
            return Encoding.ASCII.GetBytes(GuardSaltValue);
        }

        private static readonly Dictionary<int, string> LicenceSaltsByVersion = new Dictionary<int, string>
        {
            { 1, "LICENCE_SALT_V1_PLACEHOLDER" },
        };

        private static readonly string MachineSaltValue = "MACHINE_SALT_PLACEHOLDER";

        private static readonly string GuardSaltValue = "GUARD_SALT_PLACEHOLDER";
    }
}
