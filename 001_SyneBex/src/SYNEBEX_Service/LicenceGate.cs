using System.Globalization;
using System.IO;
using System.Windows.Forms;
using SyneBex.Core.Abstractions;
using SyneBex.Core.Licensing;
using SyneBex.Core.Licensing.Adapters;

namespace SYNEBEX_Service
{
    /// <summary>
    /// The service's licence check, on SYNEBEX.ini [Licence] in the program folder (the store the
    /// web's WebLicenceSettings uses): it runs while the trial runs or once activated.
    /// </summary>
    internal static class LicenceGate
    {
        public static LicenceStatus Status { get; private set; }

        public static bool Evaluate()
        {
            Status = new LicenceService(new IniLicenceSettings(new IniHelperFile(Path.Combine(Application.StartupPath, "SYNEBEX.ini")))).Evaluate();
            Logger.Write("Licence: " + Describe(Status) + ", installation ID " + Status.InstallationId + ".", false);
            return Status.IsUsable;
        }

        public static string BlockingSysLogMessage(LicenceStatus status)
        {
            return "SYNEBEX service stopped: licence " + Describe(status) + ". Start SYNEBEX.exe and enter a licence key for installation ID "
                + status.InstallationId + ".";
        }

        private static string Describe(LicenceStatus status)
        {
            switch (status.State)
            {
                case LicenceState.Activated:
                    return "ACTIVATED";
                case LicenceState.TrialRunning:
                    return "TRIAL RUNNING, " + status.DaysRemaining.ToString(CultureInfo.InvariantCulture) + " of "
                        + LicenceService.TrialDays.ToString(CultureInfo.InvariantCulture) + " days remaining";
                case LicenceState.TrialExpired:
                    return "TRIAL EXPIRED";
                default:
                    return "LICENCE DATA DAMAGED";
            }
        }

        private sealed class IniHelperFile : IIniFile
        {
            private readonly string _path;

            public IniHelperFile(string path) { _path = path; }

            public string Read(string section, string key, string defaultValue) { return IniHelper.GetINISetting(_path, section, key, defaultValue); }

            public void Write(string section, string key, string value) { IniHelper.SaveINISetting(_path, section, key, value); }
        }
    }
}
