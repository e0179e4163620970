using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SYNEBEX_Service.Tests
{
    /// <summary>
    /// A fresh installation folder with the built SYNEBEX_Service.exe, its settings and SYNEBEX.db;
    /// Run starts the program there under Mono (the test run's X display) and waits for it to end.
    /// </summary>
    public sealed class ServiceInstallation : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "synebex-svc-" + Guid.NewGuid().ToString("N"));
        public readonly UdpClient SysLog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public string Db => Path.Combine(Folder, "SYNEBEX.db");
        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        string LogFile => Path.Combine(Folder, "Logs", "SYNEBEX_Service_Log.txt");

        /// <summary>The repository's root folder (the one with SyneBex.sln).</summary>
        public static readonly string Repo = FindRepo();

        static string FindRepo()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SyneBex.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            return repo;
        }

        /// <summary>A TCP port on 127.0.0.1 that nothing listens on, for a stand-in server.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ServiceInstallation(string settings = "")
        {
            string repo = Repo;
            Directory.CreateDirectory(Path.Combine(Folder, "LCMCommands"));
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "out")).Where(f => !f.EndsWith(".ini") && !f.EndsWith(".db")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            File.Copy(Path.Combine(repo, "install", "SYNEBEX.db"), Db);
            Directory.CreateDirectory(Path.Combine(Folder, "OpenSSL"));
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "out", "OpenSSL")))
                File.Copy(file, Path.Combine(Folder, "OpenSSL", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(Folder, "LCMCertificates"));
            File.WriteAllText(Path.Combine(Folder, "SYNEBEX_Service.ini"), settings + "\n[Settings]\nLogging=1\n[Development]\nCodeIntegrityVerification=Disabled\n[SysLog]\nSysLogServer=127.0.0.1\nSysLogPort="
                + ((IPEndPoint)SysLog.Client.LocalEndPoint).Port + "\nStartStopService=6\nAddedDevice=6\nServiceError=3\nExceededMaxDaysSinceLastContact=4\nEnrollmentError=3\n");
            SysLog.Client.ReceiveTimeout = 200;
        }

        /// <summary>Makes the local CA in CA_JALNOLIO as the README says.</summary>
        public void CreateCa()
        {
            string ca = Path.Combine(Folder, "CA_JALNOLIO");
            Directory.CreateDirectory(ca);
            OpenSsl(ca, "req -x509 -newkey rsa:2048 -sha256 -days 3650 -subj /CN=JALNOLIO-CA -keyout ca-key.pem -out ca-root.pem -passout pass:KEY_PASSWORD_PLACEHOLDER");
            OpenSsl(ca, "genrsa -out certificate-key2048.pem 2048");
        }

        public string OpenSsl(string folder, string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Sql(string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            {
                connection.Open();
                new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public List<Dictionary<string, object>> Devices()
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            {
                connection.Open();
                using (var reader = new SQLiteCommand("SELECT * FROM LCMDevices ORDER BY DeviceID", connection).ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            }
            return rows;
        }

        /// <summary>Runs the program until it ends by itself (else, with endsByItself false, until
        /// seconds have passed); returns its exit code.</summary>
        public int Run(int seconds = 60, bool endsByItself = true)
        {
            var start = new ProcessStartInfo("mono", "SYNEBEX_Service.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                if (!process.WaitForExit(seconds * 1000))
                {
                    process.Kill();
                    if (!endsByItself) return -1;
                    throw new TimeoutException("SYNEBEX_Service did not end. Log:\n" + Log);
                }
                return process.ExitCode;
            }
        }

        public List<string> SysLogMessages()
        {
            var messages = new List<string>();
            try
            {
                IPEndPoint from = null;
                while (true) messages.Add(Encoding.UTF8.GetString(SysLog.Receive(ref from)));
            }
            catch (SocketException) { }
            return messages;
        }

        public void Dispose()
        {
            SysLog.Close();
            Directory.Delete(Folder, true);
        }
    }
}
