using System;
using Microsoft.Win32;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The identity the installation ID is derived from: the Windows MachineGuid where there is one, otherwise a random ID
    /// created once per installation and then kept in the installation's own settings store (see FallbackEntry).
    ///
    /// A licence key is bound to the installation ID derived from this identity, so a key only works on the
    /// installation whose identity and machine salt it was issued for.
    /// </summary>
    public static class MachineIdentity
    {
        private const string CryptographyKey = "SOFTWARE\\Microsoft\\Cryptography";
        private const string MachineGuidValue = "MachineGuid";

        /// <summary>The settings-store entry holding the random substitute for the MachineGuid.</summary>
        public const string FallbackEntry = "MachineFallback";

        /// <summary>
        /// Resolves the identity using the live registry as the MachineGuid source.
        /// </summary>
        public static string Resolve(ILicenceSettings settings)
        {
            return Resolve(settings, ReadMachineGuid);
        }

        /// <summary>
        /// Identity resolution with the guid source injected for unit tests.
        ///
        /// Returns the Windows MachineGuid where there is one. Where there is not (the registry value is missing or blank) the
        /// MachineFallback entry is returned, or a random one created and stored when there is none yet.
        ///
        /// 1. While there is a MachineGuid, the fallback is not consulted.
        /// 2. While there is none, the fallback already stored is used rather than choosing afresh, and is not overwritten.
        /// </summary>
        public static string Resolve(ILicenceSettings settings, Func<string> machineGuidReader)
        {
            if (machineGuidReader == null) throw new ArgumentNullException("machineGuidReader");

            string machineGuid = machineGuidReader();
            if (!string.IsNullOrEmpty(machineGuid))
            {
                // The registry value wins even when a fallback is stored, so the ID can change if
                // a MachineGuid appears later.
                return machineGuid;
            }

            if (settings == null)
            {
                throw new InvalidOperationException("Windows supplied no MachineGuid and no settings store was available to hold a substitute.");
            }

            string stored = settings.Read(FallbackEntry, string.Empty);
            if (!string.IsNullOrEmpty(stored))
            {
                // The value is trimmed here but stored untrimmed, which keeps the ID stable
                // despite surrounding whitespace.
                return stored.Trim();
            }

            // The new GUID is upper-cased, as Derive would do anyway.
            string fallback = Guid.NewGuid().ToString("D").ToUpperInvariant();
            settings.Write(FallbackEntry, fallback);
            return fallback;
        }

        /// <summary>
        /// Reads HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid from the 64-bit registry view.
        /// Returns NULL when the key or value is missing or the read fails.
        /// </summary>
        public static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view is forced so that a 32-bit process reads the same value as a
                // 64-bit one.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(CryptographyKey, false))
                {
                    if (key == null) return null;
                    string value = key.GetValue(MachineGuidValue) as string;
                    return string.IsNullOrEmpty(value) ? null : value.Trim();
                }
            }
            catch (Exception)
            {
                // Any failure counts as no MachineGuid, which sends Resolve to the fallback.
                return null;
            }
        }
    }
}
