/*
 * Turns one base directory into every folder and file location the program uses, each built by
 * joining fixed names under Base. The constructor strips trailing separators once. Every location
 * property then builds a new string through Combine on each access, so nothing is cached and a
 * value always reflects Base. ForCurrentProcess roots all of them at the running application's
 * folder.
 */
using System;
using System.IO;

namespace SyneBex.Core
{
    public sealed class AppPaths
    {
        public const string WorkerName = "WS2";
        public const string ScheduledTaskName = "SYNEBEX-Service";
        public const string ExportTaskName = "SYNEBEX-Export";
        public const string WebServiceName = "SYNEBEX_Web";
        public const string OnboardingServiceName = "COS";

        public AppPaths(string baseDirectory)
        {
            // Null, empty and whitespace-only bases are rejected, so every later Combine starts
            // with a non-empty first segment.
            if (String.IsNullOrWhiteSpace(baseDirectory))
                throw new ArgumentException("Base directory must not be empty.", "baseDirectory");

            // Trailing slashes and backslashes are removed, so "C:\App\" and "C:\App" give the
            // same Base.
            Base = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static AppPaths ForCurrentProcess()
        {
            return new AppPaths(AppDomain.CurrentDomain.BaseDirectory);
        }

        public string Base { get; }

        public string CommandsFolder => Combine("LCMCommands");
        public string CertificatesFolder => Combine("LCMCertificates");
        public string LogsFolder => Combine("Logs");
        public string TempFolder => Combine("Temp");
        public string UpdateFolder => Combine("update");
        public string DocumentationFolder => Combine("Documentation");
        public string WebServiceFolder => Combine("Webservice");
        public string WebUiFolder => Combine("Webservice", "UI");
        /// <summary>
        /// The onboarding folder, its ini and its exe all take their folder name from
        /// OnboardingServiceName, so changing that constant moves all three.
        /// </summary>
        public string OnboardingFolder => Combine(OnboardingServiceName);

        public string OwnIni => Combine("SYNEBEX.ini");
        public string ServiceIni => Combine("SYNEBEX_Service.ini");
        public string WorkerIni => Combine(WorkerName + ".ini");
        public string MailClientIni => Combine("MailClient.ini");
        /// <summary>
        /// The web service ini and exe take their file names from WebServiceName and sit inside the
        /// Webservice folder.
        /// </summary>
        public string WebServiceIni => Combine("Webservice", WebServiceName + ".ini");
        public string OnboardingIni => Combine(OnboardingServiceName, "NorsaFen.ini");
        public string UpdateIni => Combine("update", "update.ini");

        public string ServiceExe => Combine("SYNEBEX_Service.exe");
        public string WorkerExe => Combine(WorkerName + ".exe");
        public string LiveLogExe => Combine("JALNOLIO_LiveLog.exe");
        public string OwnExe => Combine("SYNEBEX.exe");
        public string OwnExeBackup => Combine("_SYNEBEX.exe");
        public string WebServiceExe => Combine("Webservice", WebServiceName + ".exe");
        public string OnboardingExe => Combine(OnboardingServiceName, "NorsaFen.exe");

        public string SqliteInterop => Combine("SQLite.Interop.dll");
        public string SqliteInteropBackup => Combine("_SQLite.Interop.dll");

        public string DocumentationPdf => Combine("Documentation", "SYNEBEX-Documentation.pdf");
        public string ReleaseNotes => Combine("Documentation", "ReleaseNotesLCM.txt");

        public string WebUiIndex => Combine("Webservice", "UI", "index.html");
        public string WebUiVersion => Combine("Webservice", "UI", "version.txt");

        /// <summary>
        /// The command name gets ".mlc" appended inside LCMCommands, so "Default" becomes
        /// Base\LCMCommands\Default.mlc.
        /// </summary>
        public string CommandFile(string commandName)
        {
            return Path.Combine(CommandsFolder, commandName + ".mlc");
        }

        /// <summary>
        /// A rooted name is used unchanged; a relative name is placed under Base, so "SYNEBEX.db"
        /// becomes Base plus "\SYNEBEX.db".
        /// </summary>
        public string Database(string databaseFileName)
        {
            return Path.IsPathRooted(databaseFileName) ? databaseFileName : Combine(databaseFileName);
        }

        /// <summary>
        /// Puts Base in front of the given parts and passes them to Path.Combine; if any part is
        /// itself rooted, Path.Combine drops everything before it, Base included.
        /// </summary>
        private string Combine(params string[] parts)
        {
            var all = new string[parts.Length + 1];
            all[0] = Base;
            Array.Copy(parts, 0, all, 1, parts.Length);
            return Path.Combine(all);
        }
    }
}
