using System;
using Microsoft.Win32;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Resolves the Windows installation's <c>MachineGuid</c>.
    /// </summary>
    /// <remarks>
    /// The value is read from the 64-bit registry view, so a 32-bit process on 64-bit Windows reads
    /// the same value a 64-bit process does.
    /// </remarks>
    public static class MachineIdentity
    {
        private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValue = "MachineGuid";

        /// <summary>The entry the substitute identity is kept under.</summary>
        public const string FallbackEntry = "MachineFallback";

        /// <summary>
        /// Gives a PC that does not report <c>MachineGuid</c> an identity that still survives restart.
        /// </summary>
        /// <remarks>
        /// A random GUID is created once and stored in the settings, rather than a fixed constant that
        /// would give every such PC the same installation identifier.
        /// </remarks>
        /// <param name="settings">Where the substitute is kept.</param>
        public static string Resolve(ILicenceSettings settings)
        {
            return Resolve(settings, ReadMachineGuid);
        }

        /// <summary>
        /// The seam for tests: the registry read cannot be made to fail on demand.
        /// </summary>
        public static string Resolve(ILicenceSettings settings, Func<string> machineGuidReader)
        {
            if (machineGuidReader == null) throw new ArgumentNullException("machineGuidReader");

            // A MachineGuid from the registry always wins; the stored substitute is used only when
            // it is absent or empty.
            string machineGuid = machineGuidReader();
            if (!string.IsNullOrEmpty(machineGuid))
            {
                return machineGuid;
            }

            // Settings are needed only on the fallback path, so a null store is accepted while the
            // registry read succeeds.
            if (settings == null)
            {
                throw new InvalidOperationException("Windows supplied no MachineGuid and no settings store was available to hold a substitute.");
            }

            string substitute = settings.Read(FallbackEntry, string.Empty);
            if (!string.IsNullOrEmpty(substitute))
            {
                // The substitute is trimmed, matching ReadMachineGuid, so stray whitespace in the
                // stored entry does not change the identifier.
                return substitute.Trim();
            }

            // The GUID is upper-cased in D format. Derive upper-cases the input anyway, so the
            // case here does not change the identifier.
            string created = Guid.NewGuid().ToString("D").ToUpperInvariant();
            // The substitute is written before it is returned, so the next start reads back the
            // same identity. If the write fails, each start gets a new identifier.
            settings.Write(FallbackEntry, created);
            return created;
        }

        /// <summary>
        /// Opens <c>HKEY_LOCAL_MACHINE</c> explicitly in the 64-bit registry view, so a 32-bit build
        /// reaches the same key a 64-bit build does.
        /// </summary>
        /// <remarks>
        /// Returns <c>null</c> when the value cannot be read.
        /// </remarks>
        public static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the real key rather than a
                // redirected WOW6432Node copy.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hive.OpenSubKey(CryptographyKey))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    string value = key.GetValue(MachineGuidValue) as string;
                    // An empty value is treated the same as a missing one, so Resolve falls back
                    // to the substitute.
                    return string.IsNullOrEmpty(value) ? null : value.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
