/*
 * Decides whether the EMC API may start tasks by evaluating the licence kept in the Licence
 * section of SYNEBEX.ini, through LicenceService and WebLicenceSettings. Only an activated
 * licence, or a check that fails, allows work. Every outcome also sets a message in detail for the
 * caller to report.
 */
using System.Globalization;
using SyneBex.Core.Licensing;

namespace SYNEBEX_Web
{
    // The web side of the licence: the EMC API only starts tasks on an activated installation.
    internal static class WebLicenceGate
    {
        // true: work may start. false: work would start without the right to do so and is skipped.
        public static bool AllowsTaskStart(string jalnolioFolder, out string detail)
        {
            LicenceStatus status;
            try
            {
                // A new settings object is built on every call, so no licence state is kept
                // between checks.
                status = new LicenceService(new WebLicenceSettings(jalnolioFolder)).Evaluate();
            }
            catch (System.Exception ex)
            {
                // Never let a licence fault break the EMC API.
                detail = "Licence: the check failed and was skipped, the request continues: " + ex.Message;
                return true;
            }

            if (status.State == LicenceState.Activated)
            {
                detail = "Licence: activated, ID " + status.InstallationId + ".";
                return true;
            }

            string rejected = status.StoredKeyRejected
                ? " A licence key is stored, but it was issued for a different machine, so it does not apply here."
                : string.Empty;

            // Every state other than Activated ends here with false; the message names the
            // installation ID that a key must be issued for.
            detail = "Licence: " + Describe(status) + " - the EMC API only starts tasks on an activated installation, so no devices will be processed and no certificates will be issued or renewed."
                   + rejected
                   + " Remedy: start SYNEBEX.exe on this machine and enter a licence key for installation ID " + status.InstallationId + ".";
            return false;
        }

        /// <summary>
        /// Reached only for states other than Activated. The trial text uses a fixed total of 7
        /// days, for example "TRIAL RUNNING, 3 of 7 days remaining", and any state not listed reads
        /// as damaged data.
        /// </summary>
        private static string Describe(LicenceStatus status)
        {
            switch (status.State)
            {
                case LicenceState.TrialRunning:
                    return "TRIAL RUNNING, " + status.DaysRemaining.ToString(CultureInfo.InvariantCulture)
                           + " of " + 7.ToString(CultureInfo.InvariantCulture) + " days remaining";
                case LicenceState.TrialExpired:
                    return "TRIAL EXPIRED";
                default:
                    return "LICENCE DATA DAMAGED";
            }
        }
    }

    // SYNEBEX.ini inside the JALNOLIO folder.
    internal sealed class WebLicenceSettings : ILicenceSettings
    {
        public const string Section = "Licence";

        private readonly IniFile _ini;

        public WebLicenceSettings(string jalnolioFolder)
        {
            // IniPath is set before the IniFile is built from it.
            IniPath = System.IO.Path.Combine(jalnolioFolder, "SYNEBEX.ini");
            _ini = new IniFile(this.IniPath);
        }

        public string IniPath { get; }

        public string Read(string key, string defaultValue)
        {
            string value = _ini.IniReadValue(Section, key);
            // A missing or empty entry yields the default, and a null default becomes "", so Read
            // never returns null.
            return string.IsNullOrEmpty(value) ? (defaultValue ?? string.Empty) : value;
        }

        public void Write(string key, string value)
        {
            // Null is written as an empty string, which Read later treats as a missing entry.
            _ini.IniWriteValue(Section, key, value ?? string.Empty);
        }
    }
}
