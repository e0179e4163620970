using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace WS2.Tests
{
    /// <summary>
    /// The LBP device stand-in (stubs/device/lbp_device.py) on 127.0.0.1:80, and WS2.exe in an
    /// installation folder of its own, started as SYNEBEX_Service starts it.
    /// </summary>
    public sealed class Ws2Installation : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "synebex-ws2-" + Guid.NewGuid().ToString("N"));
        public readonly string DeviceState;
        public readonly string Repo;
        readonly Process _device;

        /// <param name="basic">USER:PASSWORD of the basic authentication the device sits behind, if any.</param>
        public Ws2Installation(string basic = "")
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SyneBex.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            Repo = repo;
            Directory.CreateDirectory(Folder);
            // The program's files are linked, not copied: the Playwright driver is large.
            string[] own = { "Logs", "LCMCertificates", "LCMCommands", "CA_JALNOLIO", "Temp", "SYNEBEX.db" };
            foreach (string entry in Directory.GetFileSystemEntries(Path.Combine(repo, "out")).Where(e => !e.EndsWith(".ini") && !own.Contains(Path.GetFileName(e))))
                Process.Start("ln", "-s \"" + entry + "\" \"" + Path.Combine(Folder, Path.GetFileName(entry)) + "\"").WaitForExit();
            DeviceState = Path.Combine(Folder, "device");
            _device = Process.Start(new ProcessStartInfo("python3", Path.Combine(repo, "stubs", "device", "lbp_device.py") + " 80 devpass " + DeviceState + " " + basic) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(DeviceState, "keys.json")); i++) Thread.Sleep(100);
            Thread.Sleep(500);
        }

        public void Credentials(string lbpPassword, string lmPassword = "")
        {
            Directory.CreateDirectory(Path.Combine(Folder, "LCMCertificates"));
            File.WriteAllText(Path.Combine(Folder, "WS2.ini"), "[Settings]\nCertificateBasePath=" + Path.Combine(Folder, "LCMCertificates") + "\nUseChromiumHeadless=1\nChromiumHeadlessPath=/usr/bin/chromium\nLogging=1\n[Credentials]\nLBPRuiPass="
                + AlvaBex.Encryption.EncryptS(lbpPassword, WS2.Globals.PL()) + "\n" + (lmPassword == "" ? "" : "LMUser=lm\nLMPass=" + AlvaBex.Encryption.EncryptS(lmPassword, WS2.Globals.PL()) + "\n"));
        }

        /// <summary>
        /// Runs WS2.exe with the service's argument; returns WS2Result.ini [host] command, or null.
        /// A run that wrote no result at all is tried once more: under load a WS2 start now and then
        /// ends without one.
        /// </summary>
        public string Run(string argument)
        {
            return RunOnce(argument) ?? RunOnce(argument);
        }

        string RunOnce(string argument)
        {
            string host = argument.Split(';')[3], command = argument.Split(';')[2];
            File.Delete(Path.Combine(Folder, "WS2Result.ini"));
            var start = new ProcessStartInfo("mono", "WS2.exe \"" + argument + "\"") { WorkingDirectory = Folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(120000), "WS2 did not end.");
            string result = Path.Combine(Folder, "WS2Result.ini");
            return File.Exists(result)
                ? File.ReadAllLines(result).SkipWhile(l => l != "[" + host + "]").Skip(1).Where(l => l.StartsWith(command + "=")).Select(l => l.Substring(command.Length + 1)).FirstOrDefault()
                : null;
        }

        public string Keys => File.ReadAllText(Path.Combine(DeviceState, "keys.json"));

        public string Log => File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "Logs"), "DebugLog*").Single());

        public void Dispose()
        {
            if (!_device.HasExited) _device.Kill();
            _device.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class WS2Tests
    {
        /// <summary>Runs a program in a folder; returns what it wrote to its output and error streams.</summary>
        static string Output(string program, string folder, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string OpenSsl(string folder, string arguments) => Output("openssl", folder, arguments);

        /// <summary>Signs name.csr in the certificate folder with a test CA made there, into name.cer.</summary>
        static void SignWithTestCa(string certs, string name, string outform = "pem")
        {
            OpenSsl(certs, "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=TestCA -keyout ca.key -out ca.pem");
            OpenSsl(certs, "x509 -req -in " + name + ".csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -outform " + outform + " -out " + name + ".cer");
        }

        [Fact]
        public void Logon_RightAndWrongCredentials_AndNoDevice()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                Assert.Null(ws2.Run("01;0;Debug;127.0.0.1"));
                Assert.Contains("Login successful.", ws2.Log);

                // A model that WS2.ini adds only to an NCA sub-platform is an NCA device.
                File.AppendAllText(Path.Combine(ws2.Folder, "WS2.ini"), "[Platforms]\nAdditional_NCA33_platforms=LBP352\n");
                ws2.Run("01;0;GetActiveCertificates;127.0.0.1");
                Assert.Contains("Device platform is NCAx.", ws2.Log);

                ws2.Credentials("wrong");
                Assert.Equal("Error. Login failure.", ws2.Run("01;0;GetActiveCertificates;127.0.0.1"));
                Assert.Equal("Error. Offline.", ws2.Run("01;0;GetActiveCertificates;127.0.0.2"));
            }
        }

        // A headless run (as the service starts WS2) passes the basic authentication with the LM credentials.
        [Fact]
        public void Logon_BehindBasicAuthentication()
        {
            using (var ws2 = new Ws2Installation("lm:lmpass"))
            {
                ws2.Credentials("devpass", "lmpass");
                Assert.StartsWith("Success,TLS:default key#", ws2.Run("01;0;GetActiveCertificates;127.0.0.1"));
                Assert.Contains("Basic authentication detected.", ws2.Log);

                ws2.Credentials("devpass", "wrong");
                Assert.Equal("Error. Login failure.", ws2.Run("01;0;GetActiveCertificates;127.0.0.1"));
            }
        }

        [Fact]
        public void GetActiveCertificates_ReportsTheDevicesCertificates()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                string result = ws2.Run("01;0;GetActiveCertificates;127.0.0.1");

                var fields = OpenSsl(ws2.DeviceState, "x509 -in 1/cert.pem -noout -serial -startdate -enddate").Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
                Func<string, string> date = d => DateTime.ParseExact(string.Join(" ", d.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(4)), "MMM d HH:mm:ss yyyy", null).ToString("yyyy-MM-dd");
                Assert.Equal("Success,TLS:default key#" + fields["serial"].ToLowerInvariant() + "#" + date(fields["notBefore"]) + "#" + date(fields["notAfter"])
                    + "#lbp352|802.1X:-####|LBP352|XYZ01234|1", result);
            }
        }

        [Fact]
        public void RequestCsr_InstallCertificateFromCsr_ActivateSslCertificate_ForACapitalisedName()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                File.AppendAllText(Path.Combine(ws2.Folder, "WS2.ini"), "[CertificateRequests]\nKeyAlg=RSA4096\nSigAlg=SHA384\n");
                string certs = Path.Combine(ws2.Folder, "LCMCertificates");
                Assert.Equal("Successfully requested CSR.", ws2.Run("01;0;RequestCSR;127.0.0.1;PRN1.csr;PRN1.example.local#DE#BY#Town#Example#IT"));
                // A second request replaces the pending one.
                Assert.Equal("Successfully requested CSR.", ws2.Run("01;0;RequestCSR;127.0.0.1;PRN1.csr;PRN1.example.local#DE#BY#Town#Example#IT"));
                Assert.Single(ws2.Keys.Split(new[] { "\"usage\": 128" }, StringSplitOptions.None).Skip(1));
                string request = OpenSsl(certs, "req -in PRN1.csr -noout -subject -text");
                Assert.Contains("subject=C = DE, ST = BY, L = Town, O = Example, OU = IT, CN = PRN1.example.local", request);
                Assert.Contains("Public-Key: (4096 bit)", request);
                Assert.Contains("Signature Algorithm: sha384WithRSAEncryption", request);

                SignWithTestCa(certs, "PRN1", "der");
                Assert.Equal("Successfully installed certificate from CSR.", ws2.Run("01;0;InstallCertificateFromCSR;127.0.0.1;PRN1.cer"));
                Assert.DoesNotContain("\"usage\": 128", ws2.Keys);
                // With no CSR left on the device nothing is installed.
                Assert.Equal("Error installing certificate from CSR.", ws2.Run("01;0;InstallCertificateFromCSR;127.0.0.1;PRN1.cer"));

                string name = "PRN1_" + DateTime.Now.ToString("yyMMdd");
                Assert.Equal("Successfully activated SSL certficate.", ws2.Run("01;0;ActivateSSLCertificate;127.0.0.1;PRN1.cer"));
                Assert.Contains("{\"id\": 1, \"name\": \"Default Key\", \"usage\": 0}", ws2.Keys);
                Assert.Contains("\"name\": \"" + name + "\", \"usage\": 1}", ws2.Keys);
                // The pages are read lower-cased.
                Assert.StartsWith("Success,TLS:" + name.ToLowerInvariant() + "#", ws2.Run("01;0;GetActiveCertificates;127.0.0.1"));
                Assert.StartsWith("Error", ws2.Run("01;0;ActivateExistingSSLCertificate;127.0.0.1;nokey_010101"));
            }
        }

        [Fact]
        public void Activate8021X_SslAnd8021X_AndTheExistingOnes()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                string certs = Path.Combine(ws2.Folder, "LCMCertificates");
                ws2.Run("01;0;RequestCSR;127.0.0.1;dot1x.csr;dot1x.example.local#DE#BY#Town#Example#IT");
                SignWithTestCa(certs, "dot1x");
                ws2.Run("01;0;InstallCertificateFromCSR;127.0.0.1;dot1x.cer");
                string name = "dot1x_" + DateTime.Now.ToString("yyMMdd");

                Assert.Equal("Successfully activated 802.1X certficate.", ws2.Run("01;0;Activate8021XCertificate;127.0.0.1;dot1x.cer;host/dot1x;radius.example.local"));
                Assert.Contains("\"name\": \"" + name + "\", \"usage\": 16}", ws2.Keys);
                Assert.Equal("{\"use\": \"1\", \"tls\": \"1\", \"login\": \"host/dot1x\"}", File.ReadAllText(Path.Combine(ws2.DeviceState, "ieee8021x.json")));

                Assert.StartsWith("Success", ws2.Run("01;0;ActivateExisting8021XCertificate;127.0.0.1;default key;host/default;radius.example.local"));
                Assert.Contains("{\"id\": 1, \"name\": \"Default Key\", \"usage\": 17}", ws2.Keys);

                Assert.StartsWith("Success", ws2.Run("01;0;ActivateSSLAnd8021XCertificate;127.0.0.1;dot1x.cer;host/dot1x;radius.example.local"));
                Assert.Contains("\"name\": \"" + name + "\", \"usage\": 17}", ws2.Keys);
                Assert.StartsWith("Success", ws2.Run("01;0;ActivateExistingSSLCertificate;127.0.0.1;Default Key"));
                Assert.Contains("{\"id\": 1, \"name\": \"Default Key\", \"usage\": 1}", ws2.Keys);
            }
        }

        [Fact]
        public void InstallCaCertificate_InstallPkcs12Certificate()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                string certs = Path.Combine(ws2.Folder, "LCMCertificates");
                OpenSsl(certs, "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=TestCA -keyout ca.key -out RootCA.cer");
                OpenSsl(certs, "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=pfx.example.local -keyout p.key -out p.pem");
                OpenSsl(certs, "pkcs12 -export -in p.pem -inkey p.key -out Pfx1.pfx -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");

                Assert.Equal("Successfully installed CA certificate.", ws2.Run("01;0;InstallCACertificate;127.0.0.1;RootCA.cer"));
                Assert.Equal(File.ReadAllText(Path.Combine(certs, "RootCA.cer")), File.ReadAllText(Path.Combine(ws2.DeviceState, "ca", "RootCA.cer")));
                Assert.Empty(Directory.GetFiles(Path.Combine(ws2.DeviceState, "ca_temp")));
                // A name with several dots is uploaded, and so registered, under its short name.
                File.Copy(Path.Combine(certs, "RootCA.cer"), Path.Combine(certs, "Root.2026.cer"));
                Assert.Equal("Successfully installed CA certificate.", ws2.Run("01;0;InstallCACertificate;127.0.0.1;Root.2026.cer"));
                Assert.True(File.Exists(Path.Combine(ws2.DeviceState, "ca", "Root.cer")));

                Assert.Equal("Successfully installed PKCS12 certificate.", ws2.Run("01;0;InstallPKCS12Certificate;127.0.0.1;Pfx1.pfx;secret"));
                Assert.Contains("\"name\": \"Pfx1_" + DateTime.Now.ToString("yyMMdd") + "\", \"usage\": 0}", ws2.Keys);
                Assert.Contains("CN = pfx.example.local", OpenSsl(Path.Combine(ws2.DeviceState, "2"), "x509 -in cert.pem -noout -subject"));
            }
        }

        [Fact]
        public void EnableTls_DisableTls()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                Assert.Equal("Successfully disabled TLS.", ws2.Run("01;0;DisableTLS;127.0.0.1"));
                Assert.Equal("0", File.ReadAllText(Path.Combine(ws2.DeviceState, "tls")));
                Assert.Equal("Successfully enabled TLS.", ws2.Run("01;0;EnableTLS;127.0.0.1"));
                Assert.Equal("1", File.ReadAllText(Path.Combine(ws2.DeviceState, "tls")));
            }
        }

        [Fact]
        public void RemoveUnusedCertificates_KeepsTheKeysInUse()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                string certs = Path.Combine(ws2.Folder, "LCMCertificates");
                // An unused key with its certificate, then a pending CSR.
                ws2.Run("01;0;RequestCSR;127.0.0.1;old.csr;old.example.local#DE#BY#Town#Example#IT");
                SignWithTestCa(certs, "old");
                ws2.Run("01;0;InstallCertificateFromCSR;127.0.0.1;old.cer");
                ws2.Run("01;0;RequestCSR;127.0.0.1;new.csr;new.example.local#DE#BY#Town#Example#IT");
                Assert.Equal(3, ws2.Keys.Split(new[] { "\"id\"" }, StringSplitOptions.None).Length - 1);

                Assert.Equal("Successfully removed unused certificates.", ws2.Run("01;0;RemoveUnusedCertificates;127.0.0.1"));
                Assert.Equal("[{\"id\": 1, \"name\": \"Default Key\", \"usage\": 1}]", ws2.Keys);
            }
        }

        // The device is read first (GetActiveCertificates: its certificate is not from the CA), then the workflow runs.
        [Fact]
        public void Chain_SynebexServiceRunsAWholeWorkflowThroughWS2()
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                string folder = ws2.Folder, ca = Path.Combine(folder, "CA_JALNOLIO");
                File.WriteAllText(Path.Combine(folder, "SYNEBEX_Service.ini"), "[Settings]\nLogging=1\n[Development]\nCodeIntegrityVerification=Disabled\n");
                Directory.CreateDirectory(ca);
                OpenSsl(ca, "req -x509 -newkey rsa:2048 -sha256 -days 3650 -subj /CN=JALNOLIO-CA -keyout ca-key.pem -out ca-root.pem -passout pass:KEY_PASSWORD_PLACEHOLDER");
                Directory.CreateDirectory(Path.Combine(folder, "LCMCommands"));
                File.WriteAllText(Path.Combine(folder, "LCMCommands", "Chain.mlc"), "[SSLWorkflow]\nElements=5\n1=RequestCSR\n2=SignJALNOLIO\n3=InstallCertificateFromCSR\n4=ActivateSSLCertificate\n5=end\n"
                    + "[SSLCertificateRequirements]\nIssuedBy=jalnolio-ca\n[SSLCertificateRequest]\nC=DE\nO=Example\n");
                File.Copy(Path.Combine(ws2.Repo, "install", "SYNEBEX.db"), Path.Combine(folder, "SYNEBEX.db"));
                var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(folder, "SYNEBEX.db"));
                db.Open();
                new System.Data.SQLite.SQLiteCommand("INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto, Status, LastContact) VALUES ('127.0.0.1', 'prn1.example.local', 'S1', 'Chain', 1, 0, '2000-01-01')", db).ExecuteNonQuery();

                var start = new ProcessStartInfo("mono", "SYNEBEX_Service.exe") { WorkingDirectory = folder, UseShellExecute = false };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process service = Process.Start(start))
                    Assert.True(service.WaitForExit(300000), File.ReadAllText(Path.Combine(folder, "Logs", "SYNEBEX_Service_Log.txt")));

                string log = File.ReadAllText(Path.Combine(folder, "Logs", "SYNEBEX_Service_Log.txt"));
                string name = "prn1_" + DateTime.Now.ToString("yyMMdd");
                Assert.True(ws2.Keys.Contains("\"name\": \"" + name + "\", \"usage\": 1}"), ws2.Keys + "\n" + log);
                Assert.Contains("Ended SSL certificate enrollment for device 'prn1.example.local'.", log);
                using (var reader = new System.Data.SQLite.SQLiteCommand("SELECT Status, CertNameTLS, SerialNumber, ActualCommand FROM LCMDevices", db).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(7L, reader["Status"]);
                    Assert.StartsWith("default key", (string)reader["CertNameTLS"]);
                    Assert.Equal("XYZ01234", reader["SerialNumber"]);
                    Assert.Equal("", reader["ActualCommand"]);
                }
                db.Close();
                Assert.Contains("JALNOLIO-CA", OpenSsl(ws2.DeviceState, "x509 -in " + ws2.Keys.Split(new[] { "\"id\": " }, StringSplitOptions.None).Last().Split(',')[0] + "/cert.pem -noout -issuer"));
            }
        }

        static string XDoTool(string arguments) => Output("xdotool", "", arguments).Trim();

        static bool BrowserRuns() => Process.GetProcesses().Any(p =>
        {
            try { return p.ProcessName == "chromium"; }
            catch (InvalidOperationException) { return false; } // it ended meanwhile
        });

        // The form a person uses (no argument, or one beginning with #), on the test run's X display: the visible
        // browser is the msedge stand-in; an address typed in and "Logon + GAC" pressed, the result is logged.
        [Theory]
        [InlineData("")]
        [InlineData("\"#;0\"")]
        public void Form_LogonAndGetActiveCertificates_ForATypedAddress(string argument)
        {
            using (var ws2 = new Ws2Installation())
            {
                ws2.Credentials("devpass");
                // A browser of an earlier run may still be closing.
                for (int i = 0; i < 40 && BrowserRuns(); i++) Thread.Sleep(250);
                var start = new ProcessStartInfo("mono", "WS2.exe " + argument) { WorkingDirectory = ws2.Folder, UseShellExecute = false, RedirectStandardError = true };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Only 127.0.0.1 is reached: the form's address box starts with another address.
                start.EnvironmentVariables["http_proxy"] = start.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:9";
                start.EnvironmentVariables["no_proxy"] = "127.0.0.1";
                var errors = new StringBuilder();
                using (Process process = Process.Start(start))
                {
                    process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
                    process.BeginErrorReadLine();
                    try
                    {
                        string window = "";
                        for (int i = 0; i < 60 && window == "" && !process.HasExited; i++, Thread.Sleep(500))
                            if (BrowserRuns()) window = XDoTool("search --name ^WS2$").Split('\n')[0];
                        Assert.False(window == "", "No window; WS2 " + (process.HasExited ? "ended: " : "runs: ") + errors);
                        XDoTool("windowfocus --sync " + window);
                        XDoTool("mousemove --window " + window + " 150 20 click 1");
                        Assert.Equal(window, XDoTool("getwindowfocus"));
                        XDoTool("key End " + string.Join(" ", Enumerable.Repeat("BackSpace", 20)));
                        XDoTool("type 127.0.0.1");
                        // Until the browser is ready the button only logs "Playwright is not ready."
                        for (int i = 0; i < 15 && !(File.Exists(Path.Combine(ws2.Folder, "Logs", "DebugLog.txt")) && ws2.Log.Contains("Logging on")); i++, Thread.Sleep(2000))
                            XDoTool("mousemove --window " + window + " 55 20 click 1");
                        string result = Path.Combine(ws2.Folder, "WS2Result.ini");
                        for (int i = 0; i < 120 && !(File.Exists(result) && File.ReadAllText(result).Contains("=Success")); i++) Thread.Sleep(500);
                        Assert.Contains("GetActiveCertificates=Success,TLS:default key#", File.ReadAllText(result));
                        Assert.Contains("|LBP352|XYZ01234|1", ws2.Log);
                    }
                    finally
                    {
                        if (!process.HasExited) process.Kill();
                        process.WaitForExit();
                    }
                }
            }
        }
    }
}
