using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SYNEBEX_Service
{
    /// <summary>
    /// Keeps all service logic on the form, so both WinForms timers, the log text box and the
    /// Application.DoEvents calls share the UI thread. The two tick handlers therefore never run in
    /// parallel; they can only interleave where DoEvents pumps messages.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Fires every second, as set in the constructor, for the inactivity shutdown and the
        /// onboarding-folder scan. It is started only at the very end of MainForm_Load.
        /// </summary>
        private readonly System.Windows.Forms.Timer _processTimer;

        /// <summary>
        /// Fires every 5 seconds and drives ServiceTimer_Tick. StartCommand stops it around the
        /// long blocking signing and onboarding calls and restarts it in a finally block.
        /// </summary>
        private readonly System.Windows.Forms.Timer _serviceTimer;

        /// <summary>
        /// Set only by CloseAutomatically. It tells MainForm_FormClosing to refresh the log box and
        /// pause 5 seconds before exiting, so the last messages stay visible.
        /// </summary>
        private bool _autoClose = false;
        /// <summary>
        /// Reentrancy guard for ServiceTimer_Tick. The tick calls Application.DoEvents inside its
        /// loop, which can dispatch another tick before the first one has returned.
        /// </summary>
        private bool _serviceTickRunning = false;
        private IContainer components;
        private TextBox LogTB;
        private Button ClearBT;

        /// <summary>
        /// Ini section holding the onboarding settings. It is also the text StartCommand looks for
        /// in a workflow command to route that command to EmcOnboarding.
        /// </summary>
        private const string EmcSection = "EMCOnboarding";
        /// <summary>
        /// Seconds between device-list polls after a discovery request. With the default 30-second
        /// DiscoveryTimeout this gives at most about ten polls.
        /// </summary>
        private const int EmcPollIntervalSeconds = 3;

        /// <summary>
        /// Match result of EmcFindDevice: the server's device id as text and the hostname it
        /// currently stores, which EmcEnsureHostname compares with the common name.
        /// </summary>
        private sealed class EmcDevice
        {
            public string DeviceId;
            public string Hostname;
        }

        /// <summary>
        /// Carries an already formatted HTTP error text out of EmcFindDevice through
        /// EmcOnboarding's catch blocks. The text is reported as is, instead of being unwrapped to
        /// an inner exception like other failures.
        /// </summary>
        private sealed class EmcHttpException : Exception
        {
            public EmcHttpException(string message) : base(message) { }
        }

        /// <summary>
        /// CIVTimeout setting converted to milliseconds in MainForm_Load; the default of 6 seconds
        /// gives 6000.
        /// </summary>
        private int _civTimeoutMs;

        /// <summary>
        /// Makes sure the device exists on the server configured in [EMCOnboarding] and carries the
        /// common name as hostname. It looks the device up; if it is absent, it posts a discovery
        /// request and polls the device list until the device appears or DiscoveryTimeout runs out.
        /// Returns false with a user-facing message in error on missing settings, HTTP failures or
        /// timeout. The whole run blocks the UI thread, which is why StartCommand stops the service
        /// timer around it.
        /// </summary>
        private bool EmcOnboarding(string hostname, string cn, out string error)
        {
            error = "";
            string servername = IniHelper.GetMyINISetting(EmcSection, "Servername", "").Trim();
            string apiUser = IniHelper.GetMyINISetting(EmcSection, "APIUser", "").Trim();
            string apiPass;
            try
            {
                // A stored value that cannot be decrypted throws. That case is reported separately
                // from an empty password, so the operator knows the password has to be entered
                // again.
                apiPass = Encryption.DecryptS(IniHelper.GetMyINISetting(EmcSection, "APIPass", ""), "ENCRYPTION_KEY_PLACEHOLDER");
            }
            catch (Exception)
            {
                error = "EMC API password could not be decrypted. Please enter it again in SYNEBEX credentials.";
                return false;
            }
            if (servername == "" || apiUser == "" || string.IsNullOrEmpty(apiPass))
            {
                error = "EMC onboarding is not configured (Servername, APIUser or APIPass missing).";
                return false;
            }
            // The Hostname column is preferred as the search key; the common name is the fallback.
            string searchFor = hostname != "" ? hostname : cn;
            if (searchFor == "")
            {
                error = "Device has neither a hostname nor a common name.";
                return false;
            }
            IPAddress parsedIp;
            // A search key that already parses as an IP address is used directly; otherwise DNS
            // resolution is tried. An empty result only narrows the later match to hostnames.
            string ip = IPAddress.TryParse(searchFor, out parsedIp) ? searchFor : DnsHelper.GetIPFromHostName(searchFor);
            if (ip == "")
            {
                Logger.Write("EMC onboarding: Could not resolve '" + searchFor + "'. Searching by hostname only.", false);
            }
            string baseUrl = servername.Contains("://") ? servername.TrimEnd('/') : "https://" + servername.TrimEnd('/');
            int timeoutSeconds = IniHelper.GetMyINISettingInt(EmcSection, "TimeOut", 30);
            // Both timeouts default to 30 seconds. The HTTP timeout falls back to 30 when its
            // setting is zero or negative, but DiscoveryTimeout is used as read, so zero or less
            // skips polling and ends in the timeout error.
            int discoveryTimeoutSeconds = IniHelper.GetMyINISettingInt(EmcSection, "DiscoveryTimeout", 30);
            using (HttpClient http = new HttpClient(new HttpClientHandler()))
            {
                // The trailing slash matters. The relative paths below, such as 'api/v1/devices',
                // are resolved against this base address and would otherwise replace its last path
                // segment.
                http.BaseAddress = new Uri(baseUrl + "/");
                http.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30);
                // The Basic authentication value is base64 of 'user:password' in UTF-8 and is sent
                // with every request of this client.
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiUser + ":" + apiPass));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                http.DefaultRequestHeaders.Add("X-Selnevel-API", "1");
                try
                {
                    // A device the server already knows skips discovery; only its hostname is
                    // aligned.
                    EmcDevice device = EmcFindDevice(http, ip, searchFor, cn);
                    if (device != null)
                    {
                        Logger.Write("EMC onboarding: Device '" + cn + "' already exists in EMC (deviceId " + device.DeviceId + ").", false);
                        return EmcEnsureHostname(http, device, cn, out error);
                    }
                    // Discovery is started with the resolved IP when there is one, else with the
                    // raw search name.
                    string discoverySearch = ip != "" ? ip : searchFor;
                    Logger.Write("EMC onboarding: Device '" + cn + "' not found in EMC. Starting discovery for '" + discoverySearch + "' on " + baseUrl + "...", false);
                    // Serializing a plain string yields a quoted JSON string literal, so the
                    // request body is just "name-or-ip" and not an object.
                    StringContent discoveryPayload = new StringContent(new JavaScriptSerializer().Serialize(discoverySearch), Encoding.UTF8, "application/json");
                    HttpResponseMessage discoveryResponse = http.PostAsync("api/v1/plugin/printers/discover", discoveryPayload).GetAwaiter().GetResult();
                    if (!discoveryResponse.IsSuccessStatusCode)
                    {
                        error = EmcHttpError("Discovery", discoveryResponse);
                        return false;
                    }
                    // The response body is the discovery task id, usually a JSON string.
                    // Surrounding quotes, spaces and line breaks are trimmed before it is logged.
                    string discoveryId = discoveryResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim('"', ' ', '\r', '\n');
                    Logger.Write("EMC onboarding: Discovery task " + discoveryId + " started. Waiting up to " + discoveryTimeoutSeconds + "s for the device...", false);
                    // Each poll sleeps first, so the first lookup happens 3 seconds after the
                    // discovery request, and every poll re-reads the full device list.
                    DateTime end = DateTime.Now.AddSeconds(discoveryTimeoutSeconds);
                    while (DateTime.Now < end)
                    {
                        Thread.Sleep(EmcPollIntervalSeconds * 1000);
                        EmcDevice found = EmcFindDevice(http, ip, searchFor, cn);
                        if (found != null)
                        {
                            Logger.Write("EMC onboarding: Device '" + cn + "' created in EMC (deviceId " + found.DeviceId + ").", false);
                            return EmcEnsureHostname(http, found, cn, out error);
                        }
                    }
                    error = "Device did not appear in EMC within " + discoveryTimeoutSeconds + "s after discovery. Check EMC SNMP settings and reachability.";
                    return false;
                }
                catch (EmcHttpException ex)
                {
                    error = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    while (ex.InnerException != null) ex = ex.InnerException;
                    // Any other exception, such as a connection failure or the client timeout, is
                    // reduced to its innermost exception, so the message names the underlying
                    // cause rather than a wrapper.
                    error = "EMC request to " + baseUrl + " failed: " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the whole device list and returns the first entry that matches, all comparisons
        /// ignoring case. An entry matches when its ipv4Address equals ip (only when ip is known)
        /// or its hostname equals hostname or cn. A non-success status throws EmcHttpException; a
        /// body that is not a JSON array returns null, which callers treat as 'not found'.
        /// </summary>
        private static EmcDevice EmcFindDevice(HttpClient http, string ip, string hostname, string cn)
        {
            HttpResponseMessage response = http.GetAsync("api/v1/devices").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new EmcHttpException(EmcHttpError("Reading device list", response));
            }
            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // MaxJsonLength is raised to int.MaxValue so that a large device list is not rejected
            // by the serializer's default size limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            object[] devices = serializer.DeserializeObject(json) as object[];
            if (devices == null)
            {
                return null;
            }
            foreach (object entry in devices)
            {
                Dictionary<string, object> device = entry as Dictionary<string, object>;
                // Array elements that are not JSON objects are skipped.
                if (device == null) continue;
                string deviceIp = EmcValue(device, "ipv4Address");
                string deviceHostname = EmcValue(device, "hostname");
                // An empty stored hostname never matches by name, so devices without a hostname
                // can be found only by IP.
                if ((ip != "" && string.Equals(deviceIp, ip, StringComparison.OrdinalIgnoreCase))
                    || (deviceHostname != "" && (string.Equals(deviceHostname, hostname, StringComparison.OrdinalIgnoreCase) || string.Equals(deviceHostname, cn, StringComparison.OrdinalIgnoreCase))))
                {
                    return new EmcDevice { DeviceId = EmcValue(device, "deviceId"), Hostname = deviceHostname };
                }
            }
            return null;
        }

        /// <summary>
        /// Renames the server-side device to cn by reading its full details object, replacing the
        /// hostname field and posting the whole object back, so all other fields keep their current
        /// values. Nothing is sent when cn is empty or the stored hostname already equals cn
        /// ignoring case; both cases count as success.
        /// </summary>
        private static bool EmcEnsureHostname(HttpClient http, EmcDevice device, string cn, out string error)
        {
            error = "";
            if (cn == "" || string.Equals(device.Hostname, cn, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The same details path, with the id and a trailing slash, serves both the read and
            // the update.
            string detailsPath = "api/v1/devices/details/" + device.DeviceId + "/";
            HttpResponseMessage getResponse = http.GetAsync(detailsPath).GetAwaiter().GetResult();
            if (!getResponse.IsSuccessStatusCode)
            {
                error = EmcHttpError("Reading device details", getResponse);
                return false;
            }
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> details = serializer.DeserializeObject(getResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult()) as Dictionary<string, object>;
            if (details == null)
            {
                error = "EMC returned no device details.";
                return false;
            }
            details["hostname"] = cn;
            StringContent updatePayload = new StringContent(serializer.Serialize(details), Encoding.UTF8, "application/json");
            HttpResponseMessage updateResponse = http.PostAsync(detailsPath, updatePayload).GetAwaiter().GetResult();
            if (!updateResponse.IsSuccessStatusCode)
            {
                error = EmcHttpError("Updating hostname", updateResponse);
                return false;
            }
            Logger.Write("EMC onboarding: Changed EMC hostname from '" + device.Hostname + "' to '" + cn + "'.", false);
            return true;
        }

        /// <summary>
        /// Returns the trimmed text form of a JSON field, or "" when the key is missing or null.
        /// Numbers become their string form, e.g. a deviceId of 42 yields "42".
        /// </summary>
        private static string EmcValue(Dictionary<string, object> device, string key)
        {
            object value;
            if (!device.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            return value.ToString().Trim();
        }

        /// <summary>
        /// Builds a message such as 'Discovery failed with HTTP 500 (Internal Server Error).'. Only
        /// status 401 adds the hint about credentials and account lockout.
        /// </summary>
        private static string EmcHttpError(string action, HttpResponseMessage response)
        {
            int code = (int)response.StatusCode;
            string hint = code == 401 ? " Check APIUser/APIPass in section [EMCOnboarding] (too many failures lock the EMC account)." : "";
            return action + " failed with HTTP " + code + " (" + response.ReasonPhrase + ")." + hint;
        }

        /// <summary>
        /// Marks the close as service-initiated before closing, so MainForm_FormClosing adds its
        /// 5-second pause; that handler then ends the process.
        /// </summary>
        private void CloseAutomatically()
        {
            _autoClose = true;
            Close();
        }

        /// <summary>
        /// Wires the form and control events and creates both timers without starting them.
        /// MainForm_Load starts them only once settings, licence and database are ready.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            base.Load += MainForm_Load;
            base.FormClosing += MainForm_FormClosing;
            LogTB.TextChanged += LogTB_TextChanged;
            ClearBT.Click += ClearBT_Click;
            _processTimer = new System.Windows.Forms.Timer();
            _processTimer.Interval = 1000;
            _processTimer.Tick += ProcessTimer_Tick;
            _serviceTimer = new System.Windows.Forms.Timer();
            _serviceTimer.Interval = 5000;
            _serviceTimer.Tick += ServiceTimer_Tick;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a multiline log box filling the window and a small 'x' button over its
        /// top-right corner that clears it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.LogTB = new System.Windows.Forms.TextBox();
            this.ClearBT = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.LogTB.Location = new System.Drawing.Point(12, 12);
            this.LogTB.Multiline = true;
            this.LogTB.Name = "LogTB";
            this.LogTB.Size = new System.Drawing.Size(515, 382);
            this.LogTB.TabIndex = 0;
            this.ClearBT.Location = new System.Drawing.Point(508, 12);
            this.ClearBT.Name = "ClearBT";
            this.ClearBT.Size = new System.Drawing.Size(19, 23);
            this.ClearBT.TabIndex = 1;
            this.ClearBT.Text = "x";
            this.ClearBT.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(536, 405);
            this.Controls.Add(this.ClearBT);
            this.Controls.Add(this.LogTB);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "MainForm";
            this.Text = "SYNEBEX Service";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Polls every 10 ms until filePath exists with a non-zero length or maxSeconds have
        /// passed, then reports whether the file exists and is non-empty. An empty file counts as
        /// not ready; with maxSeconds 10, a file that stays empty yields false after about ten
        /// seconds.
        /// </summary>
        private static bool WaitForFile(int maxSeconds, string filePath)
        {
            DateTime endTime = DateTime.Now.AddSeconds(maxSeconds);
            long fileSize = 0L;
            do
            {
                if (File.Exists(filePath))
                {
                    fileSize = new FileInfo(filePath).Length;
                }
                Thread.Sleep(10);
            }
            while (fileSize == 0L && DateTime.Now < endTime);
            if (File.Exists(filePath))
            {
                return new FileInfo(filePath).Length > 0L;
            }
            return false;
        }

        /// <summary>
        /// The OpenSSL executable shipped below the application folder; every OpenSSL call in this
        /// class goes through this path.
        /// </summary>
        private string OpenSSLPath =>
            Path.Combine(Application.StartupPath, "OpenSSL", "openssl.exe");

        /// <summary>
        /// Folder holding the local CA root certificate and key, the shared device keys, and the
        /// generated ext.conf and extfile.san files.
        /// </summary>
        private string CAPath =>
            Path.Combine(Application.StartupPath, "CA_JALNOLIO");

        /// <summary>
        /// Working folder for per-device CSR, certificate, key and PKCS#12 files. MainForm_Load
        /// passes the same folder to the WS helper as CertificateBasePath.
        /// </summary>
        private string CertPath =>
            Path.Combine(Application.StartupPath, "LCMCertificates");

        /// <summary>
        /// Starts openssl.exe hidden after a code-integrity check, waits at most 5 seconds for it
        /// and then pauses 2 more seconds. No output is captured and the exit code is not read, so
        /// callers judge success only by the files OpenSSL was asked to write. A failed integrity
        /// check goes through CIVError, which closes the service.
        /// </summary>
        private void RunOpenSSL(string args)
        {
            if (!CodeIntegrity.CheckCodeIntegrity(OpenSSLPath, verifyOnce: true))
            {
                CIVError("openssl.exe");
            }
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = OpenSSLPath;
            info.Arguments = args;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // Shell execution allows no output redirection. Process.Start can return null in this
            // mode, hence the null-conditional wait.
            info.UseShellExecute = true;
            System.Diagnostics.Process.Start(info)?.WaitForExit(5000);
            Utils.Wait(2);
        }

        /// <summary>
        /// Signs the device CSR with the local CA in CA_JALNOLIO and writes &lt;base&gt;.cer (DER
        /// unless saveDER is false), using SHA-512 and the given validity in days; StartCommand
        /// passes "365". Succeeds when the certificate file appears non-empty within 10 seconds,
        /// after which the CSR is deleted. A failure to delete it is ignored.
        /// </summary>
        private bool SignCSR(string cn, string validity, string certNameAdd, bool saveDER = true)
        {
            string csrFile = CreateCertFileName(cn, certNameAdd, "csr");
            string cerFile = CreateCertFileName(cn, certNameAdd, "cer");
            string der = saveDER ? "-outform der " : "";
            string sanExtFile = "";
            // AppendSANs selects where SANs go. Value 1 adds them here at signing time through an
            // extension file, 3 puts them into the CSR itself (GenerateExtensions), and 2 into a
            // policy file for external re-signing.
            if (IniHelper.GetMyINISetting("SANs", "AppendSANs", "0") == "1")
            {
                GenerateSANExtFile(cn, CAPath);
                sanExtFile = "-extfile \"" + CAPath + "\\extfile.san\" ";
            }
            // -CAcreateserial lets OpenSSL create the serial-number file next to the CA
            // certificate on first use.
            string args = "x509 -req " + sanExtFile + "-in \"" + CertPath + "\\" + csrFile + "\" -CA \"" + CAPath + "\\ca-root.pem\" -CAkey \"" + CAPath + "\\ca-key.pem\" -CAcreateserial " + der + "-out \"" + CertPath + "\\" + cerFile + "\" -days " + validity + " -sha512 -passin pass:KEY_PASSWORD_PLACEHOLDER";
            RunOpenSSL(args);
            if (!WaitForFile(10, Path.Combine(CertPath, cerFile)))
            {
                return false;
            }
            string csrPath = Path.Combine(CertPath, csrFile);
            try
            {
                if (File.Exists(csrPath))
                {
                    File.Delete(csrPath);
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Creates a new CSR for the device from a freshly written ext.conf. It uses one of the two
        /// shared keys in CA_JALNOLIO, or a new AES-256-encrypted per-device key (.ppk) when
        /// GenerateCSRWithSingleKeys is set. Old csr, cer, rsp and pfx files for the same name are
        /// removed first, so a stale file cannot satisfy the final WaitForFile check.
        /// </summary>
        private bool GenerateCSR(string cn, string hostname, string certNameAdd, string certType, string commandPath)
        {
            CertificateCleanUp(CertPath, cn, certNameAdd);
            string csrFile = CreateCertFileName(cn, certNameAdd, "csr");
            string signAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "SigAlg", "SHA256");
            string keyAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "KeyAlg", "RSA2048");
            // ext.conf must be written before OpenSSL runs, because the -config argument below
            // points at it.
            GenerateExtensions(cn, hostname, CAPath, certType, commandPath);
            string args;
            if (IniHelper.GetMyINISetting("Settings", "GenerateCSRWithSingleKeys", "0") == "0")
            {
                // Any KeyAlg other than RSA2048 selects the 4096-bit shared key.
                string keyFile = ((keyAlg == "RSA2048") ? Path.Combine(CAPath, "certificate-key2048.pem") : Path.Combine(CAPath, "certificate-key4096.pem"));
                args = "req -new -key \"" + keyFile + "\"";
            }
            else
            {
                // KeyAlg must be 'RSA' followed by four digits: 'RSA4096'.Substring(3, 4) gives
                // '4096' for '-newkey rsa:4096', while a shorter value makes Substring throw.
                string bits = keyAlg.Substring(3, 4);
                string keyFile = CreateCertFileName(cn, certNameAdd, "ppk");
                args = "req -newkey rsa:" + bits + " -aes256 -passout pass:KEY_PASSWORD_PLACEHOLDER -keyout \"" + Path.Combine(CertPath, keyFile) + "\"";
            }
            // The digest flag is the lowercased SigAlg; SHA256 becomes -sha256.
            args = args + " -out \"" + Path.Combine(CertPath, csrFile) + "\" -" + signAlg.ToLower();
            args = args + " -config \"" + Path.Combine(CAPath, "ext.conf") + "\"";
            RunOpenSSL(args);
            return WaitForFile(10, Path.Combine(CertPath, csrFile));
        }

        /// <summary>
        /// Writes ext.conf for 'openssl req': digest and key-size defaults and a subject built from
        /// the common name plus the C/S/L/O/OU keys of the command file's
        /// &lt;certType&gt;CertificateRequest section. Only when AppendSANs=3 does it add a v3_req
        /// section with the SANs, collected as a comma list and then split into numbered DNS and IP
        /// lines.
        /// </summary>
        private void GenerateExtensions(string cn, string hostname, string caPath, string certType, string commandPath)
        {
            string sanEntries = "";
            if (IniHelper.GetMyINISetting("SANs", "AppendSANs", "0") == "3")
            {
                // In this mode the common name is the first SAN, and every later entry is appended
                // with a trailing comma that is trimmed at the end.
                sanEntries = cn + ",";
                if (IniHelper.GetMyINISetting("SANs", "AutoGenerateIPAddress", "0") == "1")
                {
                    // Automatic DNS lookup takes precedence over the IP from the hostname field; a
                    // name that does not resolve adds nothing.
                    string genIp = DnsHelper.GetIPFromHostName(cn);
                    if (genIp != "")
                    {
                        sanEntries = sanEntries + genIp + ",";
                    }
                }
                else if (IniHelper.GetMyINISetting("SANs", "AppendIPAddressFromHostNameField", "0") == "1" && Utils.CheckValidIP(hostname))
                {
                    sanEntries = sanEntries + hostname + ",";
                }
                if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "1")
                {
                    int dotIdx2 = cn.IndexOf('.');
                    // The short name is the first label of a dotted common name: 'printer01.corp'
                    // gives 'printer01', while an undotted name gives none.
                    string shortName = (dotIdx2 > 0) ? cn.Substring(0, dotIdx2) : "";
                    if (shortName != "")
                    {
                        sanEntries = sanEntries + shortName + ",";
                    }
                }
                // An FQDN is built only for an undotted common name with a configured domain;
                // 'printer01' with domain 'corp.test' adds 'printer01.corp.test'.
                if (IniHelper.GetMyINISetting("SANs", "AutoGenerateFQDN", "0") == "1" && !cn.Contains("."))
                {
                    string domain = IniHelper.GetMyINISetting("SANs", "FQDNDomain", "");
                    if (domain != "")
                    {
                        sanEntries = sanEntries + cn + "." + domain + ",";
                    }
                }
                if (sanEntries.EndsWith(","))
                {
                    sanEntries = sanEntries.TrimEnd(',');
                }
            }
            string sigAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "SigAlg", "SHA256");
            // 'RSA' is stripped, so 'RSA4096' gives default_bits = 4096.
            string keyAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "KeyAlg", "RSA2048").Replace("RSA", "");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[req]");
            sb.AppendLine("default_md = " + sigAlg);
            sb.AppendLine("default_bits = " + keyAlg);
            sb.AppendLine("distinguished_name  = req_distinguished_name");
            // req_extensions is referenced only when a v3_req section will actually be written
            // below.
            if (sanEntries != "")
            {
                sb.AppendLine("req_extensions = v3_req");
            }
            sb.AppendLine("prompt = no");
            sb.AppendLine();
            sb.AppendLine("[req_distinguished_name]");
            sb.AppendLine("CN = " + cn);
            // Empty subject fields are left out, and the ini key S is written as the ST label.
            AppendIniField(sb, commandPath, certType + "CertificateRequest", "C", "C");
            AppendIniField(sb, commandPath, certType + "CertificateRequest", "S", "ST");
            AppendIniField(sb, commandPath, certType + "CertificateRequest", "L", "L");
            AppendIniField(sb, commandPath, certType + "CertificateRequest", "O", "O");
            AppendIniField(sb, commandPath, certType + "CertificateRequest", "OU", "OU");
            sb.AppendLine();
            if (sanEntries != "")
            {
                sb.AppendLine("[v3_req]");
                sb.AppendLine("subjectAltName = @alt_names");
                sb.AppendLine();
                sb.AppendLine("[alt_names]");
                // DNS and IP entries are numbered separately. 'printer01.corp,printer01' gives
                // DNS.1 = printer01.corp and DNS.2 = printer01; a third entry that is an IP would
                // become IP.1.
                string[] parts2 = sanEntries.Split(',');
                int dnsNo = 0;
                int ipNo = 0;
                foreach (string entry2 in parts2)
                {
                    if (Utils.CheckValidIP(entry2))
                    {
                        sb.AppendLine(string.Format("IP.{0} = {1}", ++ipNo, entry2));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("DNS.{0} = {1}", ++dnsNo, entry2));
                    }
                }
            }
            // ext.conf is overwritten on every call, so it reflects only the last device
            // processed.
            File.WriteAllText(Path.Combine(caPath, "ext.conf"), sb.ToString());
        }

        /// <summary>
        /// Appends 'label = value' only for a non-empty ini value, so missing subject parts stay
        /// out of the request.
        /// </summary>
        private void AppendIniField(StringBuilder sb, string file, string section, string key, string label)
        {
            string val = IniHelper.GetINISetting(file, section, key, "");
            if (val != "")
            {
                sb.AppendLine(label + " = " + val);
            }
        }

        /// <summary>
        /// Packs the device certificate and its private key into &lt;base&gt;.pfx protected by pw.
        /// It picks the shared or per-device key by the same setting GenerateCSR uses, and protects
        /// keys and certificate with PBE-SHA1-3DES without a MAC. Once the file appears, the .cer
        /// and, in per-device mode, the .ppk are deleted; delete errors are ignored.
        /// </summary>
        private bool ConvertToPKCS12(string cn, string certNameAdd, string certType, string commandPath, string pw = "KEY_PASSWORD_PLACEHOLDER")
        {
            string keyAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "KeyAlg", "RSA2048");
            string cerFile = CreateCertFileName(cn, certNameAdd, "cer");
            string pfxFile = CreateCertFileName(cn, certNameAdd, "pfx");
            string ppkFile = CreateCertFileName(cn, certNameAdd, "ppk");
            string args = "pkcs12 -export -out \"" + Path.Combine(CertPath, pfxFile) + "\"";
            // This branch must agree with GenerateCSR's choice of key, or the certificate and the
            // packed key would not belong together.
            if (IniHelper.GetMyINISetting("Settings", "GenerateCSRWithSingleKeys", "0") == "0")
            {
                string keyFile = (keyAlg == "RSA2048") ? Path.Combine(CAPath, "certificate-key2048.pem") : Path.Combine(CAPath, "certificate-key4096.pem");
                args = args + " -inkey \"" + keyFile + "\"";
            }
            else
            {
                args = args + " -inkey \"" + Path.Combine(CertPath, ppkFile) + "\"";
                // The per-device key was written AES-256-encrypted, so its password has to be
                // supplied with -passin.
                args += " -passin pass:KEY_PASSWORD_PLACEHOLDER";
            }
            args = args + " -in \"" + Path.Combine(CertPath, cerFile) + "\"";
            args = args + " -passout pass:" + pw;
            args += " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -nomac";
            RunOpenSSL(args);
            if (!WaitForFile(10, Path.Combine(CertPath, pfxFile)))
            {
                return false;
            }
            Logger.Write("Convert to PKCS12 certificate successful.", false);
            try
            {
                File.Delete(Path.Combine(CertPath, cerFile));
                if (IniHelper.GetMyINISetting("Settings", "GenerateCSRWithSingleKeys", "0") == "1")
                {
                    File.Delete(Path.Combine(CertPath, ppkFile));
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Converts &lt;base&gt;.cer to DER in place: the file is renamed to .tmp and OpenSSL
        /// writes the DER form back under the .cer name. A failed rename, for example because the
        /// .cer is missing, returns false before OpenSSL runs. Success only requires the .cer to
        /// exist again, after which the .tmp is removed.
        /// </summary>
        private bool ConvertToDER(string cn, string certNameAdd)
        {
            string cerFile = CreateCertFileName(cn, certNameAdd, "cer");
            string tmpFile = CreateCertFileName(cn, certNameAdd, "tmp");
            string cerPath = Path.Combine(CertPath, cerFile);
            string tmpPath = Path.Combine(CertPath, tmpFile);
            try
            {
                File.Move(cerPath, tmpPath);
            }
            catch
            {
                return false;
            }
            RunOpenSSL("x509 -in \"" + tmpPath + "\" -outform der -out \"" + cerPath + "\"");
            if (!File.Exists(cerPath))
            {
                return false;
            }
            Logger.Write("Convert certificate to DER format successful.", false);
            try
            {
                File.Delete(tmpPath);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Same in-place rename-and-convert as ConvertToDER, applied to the CSR and using the
        /// openssl.conf beside openssl.exe as configuration.
        /// </summary>
        private bool ConvertCSRToDER(string cn, string certNameAdd)
        {
            string csrFile = CreateCertFileName(cn, certNameAdd, "csr");
            string tmpFile = CreateCertFileName(cn, certNameAdd, "tmp");
            string csrPath = Path.Combine(CertPath, csrFile);
            string tmpPath = Path.Combine(CertPath, tmpFile);
            try
            {
                File.Move(csrPath, tmpPath);
            }
            catch
            {
                return false;
            }
            RunOpenSSL("req -in \"" + tmpPath + "\" -inform PEM -out \"" + csrPath + "\" -outform DER -config \"" + Path.Combine(Path.GetDirectoryName(OpenSSLPath), "openssl.conf") + "\"");
            if (!File.Exists(csrPath))
            {
                return false;
            }
            Logger.Write("Convert certificate request to DER format successful.", false);
            try
            {
                File.Delete(tmpPath);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Decides whether the active SSL or 802.1X certificate recorded in the device row still
        /// meets the .mlc requirements. It checks the issuer, more than MaxDaysUntilExpiry days
        /// left and, optionally, a name containing the host label. A missing IssuedBy setting means
        /// no requirement and returns true. Messages are suppressed while the row is 'waiting', and
        /// the first two also while a workflow step number is set, so they are not repeated every
        /// tick.
        /// </summary>
        private bool CheckCert(DbDataReader rs, string certType)
        {
            string cf = Utils.CheckNull(rs["CommandFile"], "");
            bool bWaiting = Utils.CheckNull(rs["CommandStatus"], "") == "waiting";
            string mlcPath = Path.Combine(Application.StartupPath, "LCMCommands", cf + ".mlc");
            string cn2 = Utils.CheckNull(rs["CommonName"], "");
            int dot = cn2.IndexOf('.');
            // Host label for the name check: 'printer01.corp' gives 'printer01'.
            string hostname = dot > 0 ? cn2.Substring(0, dot) : cn2;
            int actualCmdNo = Utils.CheckNull(rs["ActualCommandNo"], 0);
            // Any certType other than "SSL" selects the 802.1X section and columns.
            string section = certType == "SSL" ? "SSLCertificateRequirements" : "8021XCertificateRequirements";
            string issuedBy = IniHelper.GetINISetting(mlcPath, section, "IssuedBy", "");
            if (issuedBy == "")
            {
                return true;
            }
            int maxValidity = IniHelper.GetINISettingInt(mlcPath, section, "MaxDaysUntilExpiry", 10);
            bool checkName = IniHelper.GetINISetting(mlcPath, section, "CheckCertificateName", "0") == "1";
            string dateField = certType == "SSL" ? "CertDateTLS" : "CertDate802";
            string nameField = certType == "SSL" ? "CertNameTLS" : "CertName802";
            // An empty certificate date means no certificate of this kind is active, and the check
            // fails.
            string certDate = Utils.CheckNullDate(rs, dateField, "");
            if (certDate == "")
            {
                if (actualCmdNo == 0 && !bWaiting)
                {
                    Logger.Write("No " + certType + " certificate active in device '" + cn2 + "'.", false);
                }
                return false;
            }
            // CertName columns hold 'name: issuer text' as written by GetProcessStatus. The split
            // at the first ': ' separates the two parts, and a value without that separator, such
            // as '-', fails the check.
            string[] nameParts = Utils.CheckNull(rs[nameField], "").Split(new string[]
            {
                ": "
            }, 2, StringSplitOptions.None);
            if (nameParts.Length < 2)
            {
                return false;
            }
            string certName = nameParts[0];
            // IssuedBy=x accepts any issuer; otherwise the issuer text must contain the configured
            // value.
            if (!nameParts[1].Contains(issuedBy) && issuedBy != "x")
            {
                if (actualCmdNo == 0 && !bWaiting)
                {
                    Logger.Write(certType + " certificate error for device '" + cn2 + "'. Wrong issuer.", false);
                }
                return false;
            }
            // diffDays counts from now to the certificate date. A certificate ending in 8 days
            // with MaxDaysUntilExpiry at its default of 10 fails (8 ≤ 10), which starts renewal.
            int diffDays = DateHelper.DiffDays(DateHelper.IntNow, certDate);
            if (diffDays <= maxValidity)
            {
                if (!bWaiting)
                {
                    Logger.Write(string.Format("{0} certificate error for device '{1}'. Certificate out of date in {2} days.", certType, cn2, diffDays), false);
                }
                return false;
            }
            if (checkName && !certName.Contains(hostname))
            {
                if (!bWaiting)
                {
                    Logger.Write(certType + " certificate error for device '" + cn2 + "'. Certificate name does not match.", false);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a file whose first line contains the PEM certificate begin marker; an empty or
        /// unreadable file returns false. Only the first line is read, so the rest of the content
        /// is not validated.
        /// </summary>
        private static bool CheckCertFile(string certPath)
        {
            try
            {
                using (IEnumerator<string> enumerator = File.ReadLines(certPath).GetEnumerator())
                {
                    return (enumerator.MoveNext() ? enumerator.Current : "").Contains("-----BEGIN CERTIFICATE-----");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Affects devices whose command file name contains 'CertOnly', are at Status 1 and have a
        /// TLS certificate date within the SSL MaxDaysUntilExpiry of their .mlc. Such a device is
        /// set to Status 3, which is logged as a warning. For example, 7 days left with the default
        /// of 10 marks the device.
        /// </summary>
        private void CheckManualInstallDates()
        {
            Logger.Write("Checking certificate dates from ManualInstall ...", false);
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM LCMDevices WHERE CommandFile LIKE '%CertOnly%' ORDER BY LastContact DESC", AppState.Conn))
            {
                using (SQLiteDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        long DeviceID = Utils.CheckNull(rs["DeviceID"], 0L);
                        string cn = Utils.CheckNull(rs["CommonName"], "");
                        int status = Utils.CheckNull(rs["Status"], 0);
                        string cf = Utils.CheckNull(rs["CommandFile"], "");
                        string mlcPath = Path.Combine(Application.StartupPath, "LCMCommands", cf + ".mlc");
                        string certDate = Utils.CheckNullDate(rs, "CertDateTLS", "");
                        if (status == 1 && certDate != "")
                        {
                            int maxValidity = IniHelper.GetINISettingInt(mlcPath, "SSLCertificateRequirements", "MaxDaysUntilExpiry", 10);
                            int diffDays = DateHelper.DiffDays(DateHelper.IntNow, certDate);
                            if (diffDays <= maxValidity)
                            {
                                Logger.Write(string.Format("SSL certificate from ManualInstall for device '{0}' gets out of date in {1} days.", cn, diffDays), false);
                                Logger.Write("Set status to warning (yellow) for device '" + cn + "'.", false);
                                DbExecute(string.Format("UPDATE LCMDevices SET Status=3 WHERE DeviceID={0}", DeviceID));
                            }
                        }
                        // Keeps the log window responsive during the scan; MainForm_Load calls
                        // this before the timers start.
                        Application.DoEvents();
                    }
                }
            }
            Logger.Write("Checks for certificate dates from ManualInstall done.", false);
        }

        /// <summary>
        /// Turns a certificate given as one base64 run, possibly carrying literal \n or \r escapes
        /// from JSON, into PEM. Markers and line breaks are stripped, the body is cut into
        /// 64-character lines and begin/end markers are added if missing. Input that already
        /// contains CRLF only gets missing markers. Example: a 130-character body becomes lines of
        /// 64, 64 and 2 characters between the markers.
        /// </summary>
        public static string WellFormat(string certificate)
        {
            if (!certificate.Contains("\r\n"))
            {
                certificate = certificate.Replace("\n", "").Replace("\r", "").Replace("\\n", "").Replace("\\r", "")
                    .Replace("-----BEGIN CERTIFICATE-----", "")
                    .Replace("-----END CERTIFICATE-----", "");
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < certificate.Length; i += 64)
                {
                    sb.AppendLine(certificate.Substring(i, Math.Min(64, certificate.Length - i)));
                }
                certificate = sb.ToString().TrimEnd('\r', '\n');
            }
            if (!certificate.StartsWith("-----BEGIN CERTIFICATE-----"))
            {
                certificate = "-----BEGIN CERTIFICATE-----\r\n" + certificate;
            }
            if (!certificate.EndsWith("-----END CERTIFICATE-----"))
            {
                certificate += "\r\n-----END CERTIFICATE-----";
            }
            return certificate;
        }

        /// <summary>
        /// Removes only the CSR begin and end markers; the line breaks of the base64 body remain.
        /// </summary>
        private static string StripCSR(string csr)
        {
            return csr.Replace("-----BEGIN CERTIFICATE REQUEST-----", "")
                .Replace("-----END CERTIFICATE REQUEST-----", "");
        }

        private static string GetIP(string cn)
        {
            return DnsHelper.GetIPFromHostName(cn);
        }

        /// <summary>
        /// Builds a comma list of SAN values from the common name and the [SANs] settings. In the
        /// default positional form every slot is kept, empty or not, in the order cn, IP, short
        /// name, UPN, FQDN, which CreatePolicyInf relies on. With simpleString only present values
        /// are appended. Example: 'printer01.corp' with only AutoGenerateShortName=1 gives
        /// 'printer01.corp,,printer01,,' positionally and 'printer01.corp,printer01' in simple
        /// form.
        /// </summary>
        private string GenerateSANs(string cn, string hostname, bool simpleString = false)
        {
            string SANs = cn;
            string shortName = "";
            int dotIdx = cn.IndexOf('.');
            if (dotIdx > 0)
            {
                shortName = cn.Substring(0, dotIdx);
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateIPAddress", "0") == "1")
            {
                // The resolved IP is appended even when resolution returns an empty string, which
                // leaves an empty entry; WriteScepReqConf skips such entries.
                SANs = SANs + "," + DnsHelper.GetIPFromHostName(cn);
            }
            else if (IniHelper.GetMyINISetting("SANs", "AppendIPAddressFromHostNameField", "0") == "1" && Utils.CheckValidIP(hostname))
            {
                SANs = SANs + "," + hostname;
            }
            else if (!simpleString)
            {
                SANs += ",";
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "1")
            {
                SANs = SANs + "," + shortName;
            }
            else if (!simpleString)
            {
                SANs += ",";
            }
            if (IniHelper.GetMyINISetting("SANs", "AppendUserPricipalName", "0") == "1")
            {
                string upnSuffix = IniHelper.GetMyINISetting("SANs", "UserPrincipalNameSuffix", "");
                // The UPN value is the short name plus suffix for a dotted name and the bare name
                // plus suffix for an undotted one; 'printer01.corp' and 'printer01' both give
                // 'printer01' plus the suffix.
                SANs = SANs + "," + ((shortName != "") ? shortName + upnSuffix : cn + (cn.Contains(".") ? "" : upnSuffix));
            }
            else if (!simpleString)
            {
                SANs += ",";
            }
            // Like the IP slot, the FQDN slot is filled only for undotted names with a configured
            // domain; otherwise it stays empty in positional form.
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateFQDN", "0") == "1" && !cn.Contains("."))
            {
                string domain = IniHelper.GetMyINISetting("SANs", "FQDNDomain", "");
                if (domain != "")
                {
                    SANs = SANs + "," + cn + "." + domain;
                }
                else if (!simpleString)
                {
                    SANs += ",";
                }
            }
            else if (!simpleString)
            {
                SANs += ",";
            }
            return SANs;
        }

        /// <summary>
        /// Writes extfile.san with a single subjectAltName line for 'openssl x509 -extfile' in
        /// SignCSR, used when AppendSANs=1. Entries are DNS:cn, an optional DNS FQDN, an optional
        /// IP and msUPN otherName entries. Example: 'printer01.corp' with only
        /// AutoGenerateShortName=1 gives 'subjectAltName=DNS:printer01.corp,DNS:printer01'.
        /// </summary>
        private void GenerateSANExtFile(string cn, string caPath)
        {
            string upnSuffix = IniHelper.GetMyINISetting("SANs", "UserPrincipalNameSuffix", "");
            int dotIdx = cn.IndexOf('.');
            string shortName = (dotIdx > 0) ? cn.Substring(0, dotIdx) : "";
            StringBuilder sb = new StringBuilder("subjectAltName=DNS:" + cn);
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateFQDN", "0") == "1" && !cn.Contains("."))
            {
                string domain = IniHelper.GetMyINISetting("SANs", "FQDNDomain", "");
                if (domain != "")
                {
                    sb.Append(",DNS:" + cn + "." + domain);
                }
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateIPAddress", "0") == "1")
            {
                string ip = DnsHelper.GetIPFromHostName(cn);
                if (ip != "")
                {
                    sb.Append(",IP:" + ip);
                }
            }
            if (IniHelper.GetMyINISetting("SANs", "AppendUserPricipalName", "0") == "1")
            {
                // An undotted name gets name plus suffix as UPN. A dotted name gets itself as UPN
                // only when short names are off, because otherwise the short-name block below adds
                // short name plus suffix instead.
                if (!cn.Contains("."))
                {
                    sb.Append(",otherName:msUPN;UTF8:" + cn + upnSuffix);
                }
                else if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "0")
                {
                    sb.Append(",otherName:msUPN;UTF8:" + cn);
                }
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "1" && shortName != "")
            {
                sb.Append(",DNS:" + shortName);
                if (IniHelper.GetMyINISetting("SANs", "AppendUserPricipalName", "0") == "1")
                {
                    sb.Append(",otherName:msUPN;UTF8:" + shortName + upnSuffix);
                }
            }
            File.WriteAllText(Path.Combine(caPath, "extfile.san"), sb.ToString());
        }

        /// <summary>
        /// For certreq-style signing with AppendSANs=1, inserts a SAN attribute into the quoted
        /// CertificateTemplate attribute of the command, just before its closing quote. The suffix
        /// is a literal backslash-n, 'SAN:dns=&lt;cn&gt;' and further '&amp;'-joined dns, ipaddress
        /// and upn entries. Example: '"CertificateTemplate:Web"' with cn 'printer01.corp' becomes
        /// '"CertificateTemplate:Web\nSAN:dns=printer01.corp"'. Commands without the template
        /// attribute or its closing quote are returned unchanged.
        /// </summary>
        private string AddSANs(string shellCommand, string cn, string hostname)
        {
            if (IniHelper.GetMyINISetting("SANs", "AppendSANs", "0") != "1")
            {
                return shellCommand;
            }
            string upnSuffix = IniHelper.GetMyINISetting("SANs", "UserPrincipalNameSuffix", "");
            int dotIdx = cn.IndexOf('.');
            string shortName = (dotIdx > 0) ? cn.Substring(0, dotIdx) : "";
            StringBuilder sb = new StringBuilder("\\nSAN:dns=" + cn);
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateFQDN", "0") == "1" && !cn.Contains("."))
            {
                string domain = IniHelper.GetMyINISetting("SANs", "FQDNDomain", "");
                if (domain != "")
                {
                    sb.Append("&dns=" + cn + "." + domain);
                }
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateIPAddress", "0") == "1")
            {
                string ip = DnsHelper.GetIPFromHostName(cn);
                if (ip != "")
                {
                    sb.Append("&ipaddress=" + ip);
                }
            }
            else if (IniHelper.GetMyINISetting("SANs", "AppendIPAddressFromHostNameField", "0") == "1" && Utils.CheckValidIP(hostname))
            {
                sb.Append("&ipaddress=" + hostname);
            }
            if (IniHelper.GetMyINISetting("SANs", "AppendUserPricipalName", "0") == "1")
            {
                if (!cn.Contains("."))
                {
                    sb.Append("&upn=" + cn + upnSuffix);
                }
                else if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "0")
                {
                    sb.Append("&upn=" + cn);
                }
            }
            if (IniHelper.GetMyINISetting("SANs", "AutoGenerateShortName", "0") == "1" && shortName != "")
            {
                sb.Append("&dns=" + shortName);
                if (IniHelper.GetMyINISetting("SANs", "AppendUserPricipalName", "0") == "1")
                {
                    sb.Append("&upn=" + shortName + upnSuffix);
                }
            }
            string sanSuffix = sb.ToString();
            // The attribute name is found ignoring case, and the first double quote after the
            // match is taken as the end of its value.
            int templateIdx = shellCommand.ToLower().IndexOf("certificatetemplate:");
            if (templateIdx < 0)
            {
                return shellCommand;
            }
            int closing = shellCommand.IndexOf('"', templateIdx + 1);
            if (closing < 0)
            {
                return shellCommand;
            }
            return shellCommand.Substring(0, closing) + sanSuffix + shellCommand.Substring(closing);
        }

        /// <summary>
        /// Writes policy.inf for the certreq re-sign step (AppendSANs=2) from the positional
        /// GenerateSANs list. Slots 0 to 4 become DNS, IPAddress, DNS, UPN and DNS entries, each on
        /// its own '_continue_' line joined with '&amp;', and empty slots are left out. Only a list
        /// with more than four slots produces entries; a shorter one writes just the header and
        /// extension line. Errors return false.
        /// </summary>
        private bool CreatePolicyInf(string sans, string caPath)
        {
            try
            {
                string[] parts = sans.Split(',');
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("[Extensions]");
                sb.AppendLine("2.5.29.17 = \"{text}\"");
                if (parts.Length > 4)
                {
                    sb.Append("_continue_ = \"DNS=" + parts[0]);
                    if (parts.Length > 1 && parts[1] != "")
                    {
                        sb.Append("&\"\r\n_continue_ = \"IPAddress=" + parts[1]);
                    }
                    if (parts.Length > 2 && parts[2] != "")
                    {
                        sb.Append("&\"\r\n_continue_ = \"DNS=" + parts[2]);
                    }
                    if (parts.Length > 3 && parts[3] != "")
                    {
                        sb.Append("&\"\r\n_continue_ = \"UPN=" + parts[3]);
                    }
                    if (parts.Length > 4 && parts[4] != "")
                    {
                        sb.Append("&\"\r\n_continue_ = \"DNS=" + parts[4]);
                    }
                    sb.AppendLine("\"");
                }
                File.WriteAllText(Path.Combine(caPath, "policy.inf"), sb.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs or launches one workflow command for the device row and records the outcome in
        /// LCMDevices. Returns 0 when nothing is running afterwards: empty, wait or unsupported
        /// command, no free slot, or an in-process failure. Returns 1 when an in-process step
        /// finished or an external-signing result was recorded, and 2 for ManualInstall. Otherwise
        /// it returns the launched WS helper's process id, which becomes CommandHandle. Dispatch is
        /// by substring, so the order of the else-if chain matters.
        /// </summary>
        private long StartCommand(SQLiteDataReader rs, string cn, string command2Start, string commandPath = "", string certType = "")
        {
            if (command2Start == "")
            {
                return 0L;
            }
            long DeviceID = Utils.CheckNull(rs["DeviceID"], 0L);
            long loginMethod = Utils.CheckNull(rs["LoginMethod"], 0L);
            string SUS = "";
            // Commands such as 'wait 5m' start nothing: ErrorTime is set to now and the command
            // text becomes CommandStatus, which ServiceTimer_Tick clears once the minutes have
            // passed.
            if (command2Start.ToLower().Contains("wait "))
            {
                SUSAdd(ref SUS, "ErrorTime", DateHelper.IntNow);
                SUSAdd(ref SUS, "CommandStatus", command2Start);
                SUSAdd(ref SUS, "ActualCommand", "Wait");
                DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                Logger.Write("Starting " + command2Start + " for device '" + cn + "'...", false);
                return 0L;
            }
            // Text after the first '-' is an extra file-name part; 'RequestCSR-A' works on files
            // such as printer01_A.csr.
            string add = GetCertNameAdd(command2Start);
            // A free slot is required even for in-process commands, so with all slots busy nothing
            // runs and the device is marked 'waiting' at the end.
            int freeProcessNo = FindFreeProcess();
            long cmdHandle = 0L;
            if (freeProcessNo > 0)
            {
                // 'in progress' is the first CommandStatus in the list. A later CommandStatus
                // added below overrides it, because SQLite keeps only the rightmost assignment of
                // a column repeated in one SET clause.
                SUSAdd(ref SUS, "CommandStatus", "in progress");
                Logger.Write(string.Format("Starting {0} for device '{1}' on process #{2:D2}...", command2Start, cn, freeProcessNo), false);
                AppState.LastActionTime = DateHelper.IntNow;
                if (command2Start == "GetActiveCertificates")
                {
                    cmdHandle = GetActiveCertificates(Utils.CheckNull(rs["Hostname"], ""), freeProcessNo, loginMethod);
                }
                else if (command2Start.Contains("RequestCSR"))
                {
                    cmdHandle = StartRequestCSR(Utils.CheckNull(rs["Hostname"], ""), cn, freeProcessNo, commandPath, certType, add, loginMethod);
                }
                else if (command2Start.Contains("SignJALNOLIO"))
                {
                    // Local CA signing with a fixed one-year validity.
                    if (SignCSR(cn, "365", add))
                    {
                        Logger.Write("Successfully signed CSR for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error signing request.");
                    // ErrorCounter jumps straight to MaxErrors, so the error handling in
                    // ServiceTimer_Tick goes directly to the deferral or final-error branch
                    // instead of retrying.
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("GenerateCSR"))
                {
                    if (GenerateCSR(cn, Utils.CheckNull(rs["Hostname"], ""), add, certType, commandPath))
                    {
                        Logger.Write("Successfully generated CSR for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error generating csr.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("ConvertToPKCS12MI"))
                {
                    // The manual-install variant protects the PFX with the PKCS12MI password from
                    // [OtherPasswords] instead of the default. It must be tested before the plain
                    // ConvertToPKCS12 case, whose name it contains.
                    string pw = Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "PKCS12MI", ""), "ENCRYPTION_KEY_PLACEHOLDER");
                    if (ConvertToPKCS12(cn, add, certType, commandPath, pw))
                    {
                        Logger.Write("Successfully converted certificate to PKCS12 format for manual install for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error converting to PKCS12 format for manual install.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("ConvertToPKCS12"))
                {
                    if (ConvertToPKCS12(cn, add, certType, commandPath))
                    {
                        Logger.Write("Successfully converted certificate to PKCS12 format for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error converting to PKCS12 format.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("ConvertToDER"))
                {
                    if (ConvertToDER(cn, add))
                    {
                        Logger.Write("Successfully converted certificate to DER format for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error converting to DER format.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("ConvertCSRToDER"))
                {
                    if (ConvertCSRToDER(cn, add))
                    {
                        Logger.Write("Successfully converted certificate request to DER format for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error converting CSR to DER format.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains("SignExternal"))
                {
                    _serviceTimer.Stop();
                    // The signing type comes from certType when that is SSL or 8021X. When the
                    // tick passes the CommandStatus text instead, for an approval retrieval, the
                    // WorkingOn column decides: 'SSL', or else 8021X.
                    string signingType = certType == "SSL" || certType == "8021X" ? certType : (Utils.CheckNull(rs["WorkingOn"], "") == "SSL" ? "SSL" : "8021X");
                    string signResult;
                    try
                    {
                        signResult = SignExternal(command2Start, cn, Utils.CheckNull(rs["Hostname"], ""), certType, commandPath, signingType);
                    }
                    finally
                    {
                        _serviceTimer.Start();
                    }
                    string[] resultParts = signResult.Split(new char[]
                    {
                        ':'
                    });
                    // Results look like 'Success:57', 'Pending:57' or 'Denied:57'. The part after
                    // the first ':' is the request id, which is empty for a plain 'Success' or
                    // 'Error'.
                    string reqId = resultParts.Length > 1 ? resultParts[1] : "";
                    if (signResult.Contains("Success"))
                    {
                        Logger.Write("Successfully external signed CSR for device '" + cn + "', ID=" + reqId + ".", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    if (signResult.Contains("Pending"))
                    {
                        // Pending is recorded as 'Approval next. ID:<id>' without an error. The
                        // tick turns this into 'Approval pending' plus NextTimeTask, and a later
                        // service run retrieves the certificate.
                        SUSAdd(ref SUS, "CommandStatus", "Approval next. ID:" + reqId);
                    }
                    else if (signResult.Contains("Denied"))
                    {
                        SUSAdd(ref SUS, "CommandStatus", "Error. Approval denied. ID:" + reqId);
                        SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                    }
                    else
                    {
                        // A generic signing error does not set ErrorCounter; the tick counts it
                        // against MaxSigningErrors.
                        SUSAdd(ref SUS, "CommandStatus", "Error external signing.");
                    }
                    DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                    // Pending, denied and generic errors all return 1, so the tick starts nothing
                    // else for this device in the same pass.
                    return 1L;
                }
                else if (command2Start.Contains("RunExternalCommand"))
                {
                    if (RunExternalCommand(command2Start, rs, cn))
                    {
                        Logger.Write("Successfully ran external command for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    SUSAdd(ref SUS, "CommandStatus", "Error running external command.");
                    SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                }
                else if (command2Start.Contains(EmcSection))
                {
                    _serviceTimer.Stop();
                    bool emcSuccess;
                    string emcError;
                    try
                    {
                        emcSuccess = EmcOnboarding(Utils.CheckNull(rs["Hostname"], ""), cn, out emcError);
                    }
                    finally
                    {
                        _serviceTimer.Start();
                    }
                    // IgnoreErrors=1 lets the workflow continue as if onboarding had succeeded;
                    // the failure is still logged above.
                    bool emcIgnoreErrors = IniHelper.GetMyINISetting(EmcSection, "IgnoreErrors", "0") == "1";
                    if (!emcSuccess)
                    {
                        Logger.Write("EMC onboarding for device '" + cn + "' failed: " + emcError, false);
                    }
                    if (emcSuccess || emcIgnoreErrors)
                    {
                        Logger.Write(emcSuccess ? "Successfully finished EMC onboarding for device '" + cn + "'." : "IgnoreErrors=1 in section [EMCOnboarding]. Continuing workflow for device '" + cn + "'.", false);
                        SUSAdd(ref SUS, "ActualCommand=''");
                        SUSAdd(ref SUS, "CommandStatus=''");
                        SUSAdd(ref SUS, "CommandHandle=0");
                        SUSAdd(ref SUS, "ErrorCounter=0");
                        SUSAdd(ref SUS, "LMErrorCounter=0");
                        SUSAdd(ref SUS, "ErrorTime=null");
                        DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                        return 1L;
                    }
                    // Unlike most in-process failures, ErrorCounter is not forced to MaxErrors
                    // here, so the tick's normal retry counting applies.
                    SUSAdd(ref SUS, "CommandStatus", "Error EMC onboarding.");
                }
                else if (command2Start.Contains("ManualInstall"))
                {
                    // ManualInstall ends automatic handling: Auto=0 drops the device from the
                    // tick's AUTO = 1 query and Status becomes 7. The return value 2 lets the tick
                    // discard its own pending updates for this row.
                    Logger.Write("Successfully finished workflow for manual install for device '" + cn + "'.", false);
                    SUSAdd(ref SUS, "CommandStatus=''");
                    SUSAdd(ref SUS, "CommandHandle=0");
                    SUSAdd(ref SUS, "ErrorCounter=0");
                    SUSAdd(ref SUS, "LMErrorCounter=0");
                    SUSAdd(ref SUS, "ErrorTime=null");
                    SUSAdd(ref SUS, "Auto=0");
                    SUSAdd(ref SUS, "Status=7");
                    // ManualInstallCertificateValidityMonths must be an integer. A positive value
                    // stores today plus that many months as the TLS certificate date, e.g. 12
                    // gives a date one year ahead, which CheckManualInstallDates later tests.
                    int manualInstallMonths = int.Parse(IniHelper.GetMyINISetting("Settings", "ManualInstallCertificateValidityMonths", "0"));
                    if (manualInstallMonths > 0)
                    {
                        string certDateTLS = DateHelper.ConvertXToIntDate(DateTime.Today.AddMonths(manualInstallMonths), "-", true);
                        Logger.Write("Setting CertDateTLS to '" + certDateTLS + "' for ManualInstall.", false);
                        SUSAdd(ref SUS, "CertDateTLS", certDateTLS);
                    }
                    DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                    return 2L;
                }
                else if (command2Start.Contains("InstallCertificateFromCSR"))
                {
                    cmdHandle = InstallCertificateFromCSR(Utils.CheckNull(rs["Hostname"], ""), cn, freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("InstallPKCS12Certificate"))
                {
                    cmdHandle = InstallPKCS12Certificate(Utils.CheckNull(rs["Hostname"], ""), cn, freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("RemoveUnusedCertificates"))
                {
                    cmdHandle = RemoveUnusedCertificates(Utils.CheckNull(rs["Hostname"], ""), freeProcessNo, loginMethod);
                }
                else if (command2Start.Contains("InstallCACertificate"))
                {
                    cmdHandle = InstallCACertificate(Utils.CheckNull(rs["Hostname"], ""), command2Start, freeProcessNo, loginMethod);
                }
                else if (command2Start.Contains("ActivateSSLCertificate"))
                {
                    cmdHandle = ActivateSSLCertificate(Utils.CheckNull(rs["Hostname"], ""), cn, freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("ActivateExistingSSLCertificate"))
                {
                    // The 'Existing' variants activate the certificate currently recorded for the
                    // other purpose. The SSL activation takes its name from CertName802 and the
                    // 802.1X one from CertNameTLS, each cut before ': '.
                    cmdHandle = ActivateExistingSSLCertificate(Utils.CheckNull(rs["Hostname"], ""), ExtractCertName(Utils.CheckNull(rs["CertName802"], "")), freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("Activate8021XCertificate"))
                {
                    // 802.1X activations take the RADIUS server and the login from [8021XSettings]
                    // of the workflow file.
                    cmdHandle = Activate8021XCertificate(Utils.CheckNull(rs["Hostname"], ""), cn, GetRadius(commandPath), GetLogin(commandPath, cn), freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("ActivateExisting8021XCertificate"))
                {
                    cmdHandle = ActivateExisting8021XCertificate(Utils.CheckNull(rs["Hostname"], ""), ExtractCertName(Utils.CheckNull(rs["CertNameTLS"], "")), GetRadius(commandPath), GetLogin(commandPath, cn), freeProcessNo, add, loginMethod);
                }
                else if (command2Start.Contains("ActivateSSLAnd8021XCertificate"))
                {
                    cmdHandle = ActivateSSLAnd8021XCertificate(Utils.CheckNull(rs["Hostname"], ""), cn, GetRadius(commandPath), GetLogin(commandPath, cn), freeProcessNo, add, loginMethod);
                }
                else
                {
                    Logger.Write("Error. Command '" + command2Start + "' is not supported. Command names are case sensitive.", false);
                }
                // A launched helper links its process id to the device row and to the WS ini slot
                // together with its start time. CheckLostWSProcesses uses the time for the
                // timeout, and ClearProcessInWSIni later frees the slot by this id.
                if (cmdHandle != 0L)
                {
                    DbExecute(string.Format("UPDATE LCMDevices SET CommandHandle={0} WHERE DeviceID={1}", cmdHandle, DeviceID));
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", freeProcessNo), cmdHandle.ToString());
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Time", freeProcessNo), DateHelper.IntNow);
                    SUSAdd(ref SUS, "ActualCommand", command2Start);
                    DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                    return cmdHandle;
                }
                // A failed in-process step leaves SUS filled. It is written together with
                // ActualCommand, so the tick can see which command failed.
                if (SUS != "")
                {
                    SUSAdd(ref SUS, "ActualCommand", command2Start);
                    DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
                }
                return 0L;
            }
            // No free process slot: the device is marked 'waiting' with its command, which makes
            // the tick repeat the same step instead of advancing.
            SUSAdd(ref SUS, "CommandStatus", "waiting");
            SUSAdd(ref SUS, "ActualCommand", command2Start);
            DbExecute(string.Format("UPDATE LCMDevices SET {0} WHERE DeviceID={1}", SUS, DeviceID));
            return 0L;
        }

        /// <summary>
        /// RadiusServer from [8021XSettings] of the workflow file, passed to the 802.1X activation
        /// commands.
        /// </summary>
        private string GetRadius(string commandPath)
        {
            return IniHelper.GetINISetting(commandPath, "8021XSettings", "RadiusServer", "");
        }

        /// <summary>
        /// Builds the 802.1X login from the Login template: {CN} becomes the host label and {FQDN}
        /// the full common name, so '{CN}$' for 'printer01.corp' gives 'printer01$'. A result
        /// longer than 24 characters only triggers a warning.
        /// </summary>
        private string GetLogin(string commandPath, string cn)
        {
            string template = IniHelper.GetINISetting(commandPath, "8021XSettings", "Login", "");
            int dot = cn.IndexOf('.');
            string hostname = (dot > 0) ? cn.Substring(0, dot) : cn;
            string login = template.Replace("{CN}", hostname).Replace("{FQDN}", cn);
            if (login.Length > 24)
            {
                Logger.Write("Warning: Some devices do not support entries longer than 24 characters for the 802.1X login name.", false);
            }
            return login;
        }

        /// <summary>
        /// Reads the WS helper's result for a command from the result ini. The section is the
        /// device hostname and the key is the command name up to the first '-', then up to the
        /// first ':'; 'InstallCACertificate:ca.cer' reads key InstallCACertificate. A 'success'
        /// result is applied and then cleared with its Time entry; an 'error' result is cleared
        /// too. The raw result is returned, and "" means the helper has not answered yet.
        /// </summary>
        private string GetProcessStatus(string hostname, string commandName, string cn)
        {
            int dashIdx = commandName.IndexOf('-');
            string key = (dashIdx > 0) ? commandName.Substring(0, dashIdx) : commandName;
            int colonIdx = key.IndexOf(':');
            if (colonIdx > 0)
            {
                key = key.Substring(0, colonIdx);
            }
            string resultFile = Path.Combine(Application.StartupPath, AppState.WSResultName);
            string result = IniHelper.GetINISetting(resultFile, hostname, key, "");
            if (result.ToLower().Contains("success"))
            {
                if (key == "GetActiveCertificates")
                {
                    Logger.Write("Loading result of GetActiveCertificates for device " + cn + ".", false);
                    // Result format after 'Success,': TLS part | 802.1X part | device type |
                    // serial number | login method. Each certificate part is '#'-separated, with
                    // the name at index 0, the date at 3 and at 4 the text CheckCert compares with
                    // IssuedBy.
                    string[] parts = result.Replace("Success,", "").Split(new char[]
                    {
                        '|'
                    });
                    string activeCertTLS = "-";
                    string dateTLS = "";
                    string activeCert802 = "-";
                    string date802 = "";
                    if (parts.Length != 0)
                    {
                        string[] tlsParts = parts[0].Replace("TLS:", "").Split(new char[]
                        {
                            '#'
                        });
                        if (tlsParts.Length > 4)
                        {
                            dateTLS = tlsParts[3];
                            // Stored as 'name: <field 4>' so CheckCert and ExtractCertName can
                            // split at ': '; without a date the name becomes '-'.
                            activeCertTLS = ((dateTLS != "") ? (tlsParts[0] + ": " + tlsParts[4]) : "-");
                        }
                    }
                    if (parts.Length > 1)
                    {
                        string[] dot1xParts = parts[1].Replace("802.1X:", "").Split(new char[]
                        {
                            '#'
                        });
                        if (dot1xParts.Length > 4)
                        {
                            date802 = dot1xParts[3];
                            activeCert802 = ((date802 != "") ? (dot1xParts[0] + ": " + dot1xParts[4]) : "-");
                        }
                    }
                    string SUS = "";
                    SUSAdd(ref SUS, "CertNameTLS", activeCertTLS);
                    // Without a date the column is set to NULL through the raw 'CertDateTLS=null'
                    // form, because SUSAdd quotes only non-empty values.
                    SUSAdd(ref SUS, (dateTLS != "") ? "CertDateTLS" : "CertDateTLS=null", (dateTLS != "") ? dateTLS : "");
                    SUSAdd(ref SUS, "CertName802", activeCert802);
                    SUSAdd(ref SUS, (date802 != "") ? "CertDate802" : "CertDate802=null", (date802 != "") ? date802 : "");
                    SUSAdd(ref SUS, "LastContact", DateHelper.IntNow);
                    // A certificate read-out resets the workflow position: ActualCommandNo becomes
                    // 0 and WorkingOn empty.
                    SUSAdd(ref SUS, "ActualCommandNo=0");
                    SUSAdd(ref SUS, "WorkingOn=''");
                    if (parts.Length > 2 && parts[2] != "")
                    {
                        SUSAdd(ref SUS, "DeviceType", parts[2]);
                    }
                    if (parts.Length > 3 && parts[3] != "")
                    {
                        SUSAdd(ref SUS, "SerialNumber", parts[3]);
                    }
                    if (parts.Length > 4 && parts[4] != "")
                    {
                        // A positive login method reported by the helper replaces the stored one
                        // only when it differs.
                        if (long.TryParse(parts[4], out var lmParsed) && lmParsed > 0L)
                        {
                            long currentLmMethod = 0L;
                            using (SQLiteCommand cmd = new SQLiteCommand("SELECT LoginMethod FROM LCMDevices WHERE Hostname=@hn", AppState.Conn))
                            {
                                cmd.Parameters.AddWithValue("@hn", hostname);
                                using (SQLiteDataReader rs = cmd.ExecuteReader())
                                {
                                    if (rs.Read())
                                    {
                                        currentLmMethod = Utils.CheckNull(rs["LoginMethod"], 0L);
                                    }
                                }
                            }
                            if (lmParsed != currentLmMethod)
                            {
                                SUSAdd(ref SUS, "LoginMethod=" + lmParsed);
                            }
                        }
                    }
                    // This update matches by hostname rather than DeviceID, so every row with that
                    // hostname receives the read-out.
                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE Hostname='" + hostname.Replace("'", "''") + "'");
                }
                else if (key == "InstallCertificateFromCSR")
                {
                    string add = GetCertNameAdd(commandName);
                    // After a successful installation the response and certificate files are no
                    // longer needed and are removed.
                    DeleteCertFile(cn, add, "rsp");
                    DeleteCertFile(cn, add, "cer", "Deleted certificate after install for CN '" + cn + "'.");
                }
                else if (key == "InstallPKCS12Certificate")
                {
                    string add = GetCertNameAdd(commandName);
                    DeleteCertFile(cn, add, "pfx", "Deleted certificate after install for CN '" + cn + "'.");
                }
                // Clearing the result key keeps the same result from being applied again on the
                // next tick.
                IniHelper.SaveINISetting(resultFile, hostname, key, "");
                IniHelper.SaveINISetting(resultFile, hostname, key + "Time", "");
            }
            if (result.ToLower().Contains("error"))
            {
                IniHelper.SaveINISetting(resultFile, hostname, key, "");
                IniHelper.SaveINISetting(resultFile, hostname, key + "Time", "");
            }
            return result;
        }

        /// <summary>
        /// Deletes one per-device file from LCMCertificates if it exists, logging logMsg only after
        /// a successful delete; errors are ignored.
        /// </summary>
        private void DeleteCertFile(string cn, string certNameAdd, string ext, string logMsg = "")
        {
            string filePath = Path.Combine(Application.StartupPath, "LCMCertificates", CreateCertFileName(cn, certNameAdd, ext));
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    if (logMsg != "")
                    {
                        Logger.Write(logMsg, false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts the WS helper with settingsCall as its command line and returns its process id,
        /// or 0 if CreateProcess fails. The integrity check runs first, and a failure closes the
        /// service through CIVError. Both native handles are closed right away, so from then on the
        /// helper is tracked only by process id in CommandHandle and by window title in
        /// CheckLostWSProcesses.
        /// </summary>
        private long LaunchWS(int freeProcessNo, string settingsCall)
        {
            if (!CodeIntegrity.CheckCodeIntegrity(Path.Combine(Application.StartupPath, AppState.WSEXEName), verifyOnce: true))
            {
                CIVError(AppState.WSEXEName);
            }
            if (AppState.WSName == "WS2")
            {
                // For WS2 the whole parameter string is passed as one quoted argument, e.g.
                // "03;2;GetActiveCertificates;prn01".
                settingsCall = "\"" + settingsCall + "\"";
            }
            ProcessWindowStyle processFocus = CreateFocus(freeProcessNo);
            string wsPath = Path.Combine(Application.StartupPath, AppState.WSEXEName);
            string commandLine = "\"" + wsPath + "\" " + settingsCall;
            NativeMethods.STARTUPINFO startupInfo = default(NativeMethods.STARTUPINFO);
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            startupInfo.dwFlags = 1;
            // Only slot 1 can be visible, styled by the CallWriteSettings setting; all other slots
            // start hidden.
            startupInfo.wShowWindow = NativeMethods.ProcessWindowStyleToShowWindow(processFocus);
            NativeMethods.PROCESS_INFORMATION procInfo = default(NativeMethods.PROCESS_INFORMATION);
            if (!NativeMethods.CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startupInfo, out procInfo))
            {
                return 0L;
            }
            NativeMethods.CloseHandle(procInfo.hThread);
            NativeMethods.CloseHandle(procInfo.hProcess);
            return procInfo.dwProcessId;
        }

        /// <summary>
        /// Clears any old result for this host, then launches the helper for a certificate
        /// read-out. GetProcessStatus later picks up the answer under the same host section of the
        /// result file.
        /// </summary>
        private long GetActiveCertificates(string ip, int freeProcessNo, long loginMethod)
        {
            string ResultPath = Path.Combine(Application.StartupPath, AppState.WSResultName);
            IniHelper.SaveINISetting(ResultPath, ip, "GetActiveCertificates", "");
            IniHelper.SaveINISetting(ResultPath, ip, "GetActiveCertificatesTime", "");
            // The parameter layout is 'Sim?NN;loginMethod;command;host...', with Sim only in
            // simulation mode; slot 3, login method 2 and host prn01 give
            // '03;2;GetActiveCertificates;prn01'.
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};GetActiveCertificates;{ip}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Asks the helper to create the CSR on the device itself: subject parts go on the command
        /// line, the algorithms through the WS ini. Old files for the name are removed first, so
        /// only a fresh CSR is found later.
        /// </summary>
        private long StartRequestCSR(string ip, string cn, int freeProcessNo, string commandPath, string certType, string certNameAdd, long loginMethod)
        {
            CertificateCleanUp(Path.Combine(Application.StartupPath, "LCMCertificates"), cn, certNameAdd);
            string certReqFile = CreateCertFileName(cn, certNameAdd, "csr");
            string l = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "C", "");
            string s = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "S", "");
            string l2 = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "L", "");
            string o = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "O", "");
            string ou = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "OU", "");
            string sigAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "SigAlg", "SHA256");
            string keyAlg = IniHelper.GetINISetting(commandPath, certType + "CertificateRequest", "KeyAlg", "RSA2048");
            if (new string[] { l, s, l2, o, ou }.Length != 0)
            {
                foreach (string value in new string[] { l, s, l2, o, ou })
                {
                    // Only the first overlong value triggers the warning, once per request.
                    if (value.Length > 24)
                    {
                        Logger.Write("Warning: Some devices do not support entries longer than 24 characters in the CSR.", false);
                        break;
                    }
                }
            }
            // SigAlg and KeyAlg reach the helper through [CertificateRequests] of the WS ini, not
            // through the command line, and each request overwrites them.
            IniHelper.SaveINISetting(AppState.WSFilename, "CertificateRequests", "SigAlg", sigAlg);
            IniHelper.SaveINISetting(AppState.WSFilename, "CertificateRequests", "KeyAlg", keyAlg);
            // The subject is 'cn#C#S#L#O#OU'; values must not contain '#', the field separator.
            string cSRSubject = cn + "#" + l + "#" + s + "#" + l2 + "#" + o + "#" + ou;
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};RequestCSR;{ip};{certReqFile};{cSRSubject}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Launches the helper to install &lt;base&gt;.cer from LCMCertificates; GetProcessStatus
        /// deletes the .rsp and .cer after success.
        /// </summary>
        private long InstallCertificateFromCSR(string ip, string cn, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string fileName = CreateCertFileName(cn, certNameAdd, "cer");
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};InstallCertificateFromCSR;{ip};{fileName}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Launches installation of &lt;base&gt;.pfx. The PFX password goes on the command line and
        /// must match the default one ConvertToPKCS12 used.
        /// </summary>
        private long InstallPKCS12Certificate(string ip, string cn, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string fileName = CreateCertFileName(cn, certNameAdd, "pfx");
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};InstallPKCS12Certificate;{ip};{fileName};KEY_PASSWORD_PLACEHOLDER";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// The CA file name follows the first ':' of the command, as in
        /// 'InstallCACertificate:ca.cer'. A missing file is only logged, and the helper is launched
        /// anyway.
        /// </summary>
        private long InstallCACertificate(string ip, string commandName, int freeProcessNo, long loginMethod)
        {
            int colonIdx = commandName.IndexOf(':');
            if (colonIdx < 0)
            {
                Logger.Write("CA certificate file name not given.", false);
                return 0L;
            }
            string caCert = commandName.Substring(colonIdx + 1);
            if (!File.Exists(Path.Combine(Application.StartupPath, "LCMCertificates", caCert)))
            {
                Logger.Write("CA certificate file not found.", false);
            }
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};InstallCACertificate;{ip};{caCert}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Asks the helper to remove certificates the device no longer uses.
        /// </summary>
        private long RemoveUnusedCertificates(string ip, int freeProcessNo, long loginMethod)
        {
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};RemoveUnusedCertificates;{ip}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Passes the certificate file, the login and the RADIUS server for 802.1X activation.
        /// </summary>
        private long Activate8021XCertificate(string ip, string cn, string radius, string login, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string fileName = CreateCertFileName(cn, certNameAdd, "cer");
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};Activate8021XCertificate;{ip};{fileName};{login};{radius}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Activates a certificate already on the device by its name instead of uploading a file.
        /// </summary>
        private long ActivateExisting8021XCertificate(string ip, string certName, string radius, string login, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};ActivateExisting8021XCertificate;{ip};{certName};{login};{radius}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Uses one uploaded certificate for both SSL and 802.1X in a single helper run.
        /// </summary>
        private long ActivateSSLAnd8021XCertificate(string ip, string cn, string radius, string login, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string fileName = CreateCertFileName(cn, certNameAdd, "cer");
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};ActivateSSLAnd8021XCertificate;{ip};{fileName};{login};{radius}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Uploads &lt;base&gt;.cer and activates it as the SSL certificate.
        /// </summary>
        private long ActivateSSLCertificate(string ip, string cn, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string fileName = CreateCertFileName(cn, certNameAdd, "cer");
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};ActivateSSLCertificate;{ip};{fileName}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        private long ActivateExistingSSLCertificate(string ip, string certName, int freeProcessNo, string certNameAdd, long loginMethod)
        {
            string settingsCall = $"{AppState.Sim}{freeProcessNo:D2};{loginMethod};ActivateExistingSSLCertificate;{ip};{certName}";
            return LaunchWS(freeProcessNo, settingsCall);
        }

        /// <summary>
        /// Returns the lowest slot from 1 to MaxProcesses whose 'NNHandle' entry in [Processes] of
        /// the WS ini is empty, or 0 when all are taken. The slot is claimed only once StartCommand
        /// writes the handle.
        /// </summary>
        private int FindFreeProcess()
        {
            for (int i = 1; i <= AppState.MaxProcesses; i++)
            {
                if (IniHelper.GetINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", i), "") == "")
                {
                    return i;
                }
            }
            return 0;
        }

        private ProcessWindowStyle CreateFocus(int processNo)
        {
            return (processNo == 1) ? WSFocus() : ProcessWindowStyle.Hidden;
        }

        /// <summary>
        /// Frees the first slot whose stored handle text equals handle, clearing its handle and
        /// start time; the tick calls this after a success or error result.
        /// </summary>
        private void ClearProcessInWSIni(string handle)
        {
            for (int i = 1; i <= AppState.MaxProcesses; i++)
            {
                if (IniHelper.GetINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", i), "") == handle)
                {
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", i), "");
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Time", i), "");
                    Logger.Write(string.Format("Cleared process {0:D2} in WS ini file due to normal end.", i), false);
                    return;
                }
            }
        }

        /// <summary>
        /// Enforces ProcessTimeOutMinutes on every slot. A helper still running under its window
        /// title past the timeout is killed; a slot whose helper is gone but is still assigned past
        /// the timeout is freed. In both cases the row holding the handle gets CommandHandle 0 and
        /// status 'error. timeout.', which the tick's error handling then counts.
        /// </summary>
        private void CheckLostWSProcesses()
        {
            int processNo;
            for (processNo = 1; processNo <= AppState.MaxProcesses; processNo++)
            {
                // Window title for slot 2 outside simulation with WS name WS2 is '02WS2'.
                string title = AppState.Sim + $"{processNo:D2}" + AppState.WSName;
                Process runningProcess = ProcessHelper.FindProcessByWindowTitle(title);
                string startTime = IniHelper.GetINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Time", processNo), "");
                if (runningProcess != null)
                {
                    // Minutes from the slot's start time to now; with the default timeout of 4, a
                    // slot started 5 minutes ago is cleared.
                    if (startTime != "" && DateHelper.DiffMinutes(startTime, DateHelper.IntNow) > AppState.ProcessTimeOutMinutes)
                    {
                        ProcessHelper.ProcessTerminate(runningProcess.Id);
                        long killedHandle;
                        if (long.TryParse(IniHelper.GetINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", processNo), ""), out killedHandle) && killedHandle != 0L)
                        {
                            ClearFromHandle(killedHandle);
                        }
                        IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", processNo), "");
                        IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Time", processNo), "");
                        Logger.Write(string.Format("Killed and cleared process {0:D2} in WS ini file due to timeout.", processNo), false);
                    }
                    continue;
                }
                string assignedHandle = IniHelper.GetINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", processNo), "");
                if (assignedHandle != "" && startTime != "" && DateHelper.DiffMinutes(startTime, DateHelper.IntNow) > AppState.ProcessTimeOutMinutes)
                {
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Handle", processNo), "");
                    IniHelper.SaveINISetting(AppState.WSFilename, "Processes", string.Format("{0:D2}Time", processNo), "");
                    ClearFromHandle(long.Parse(assignedHandle));
                    Logger.Write(string.Format("Cleared process {0:D2} in WS ini file due to timeout.", processNo), false);
                }
            }
        }

        /// <summary>
        /// Marks every device row with this CommandHandle as timed out; returns whether any row
        /// matched.
        /// </summary>
        private bool ClearFromHandle(long handle)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(string.Format("UPDATE LCMDevices SET CommandHandle=0, CommandStatus='error. timeout.' WHERE CommandHandle={0}", handle), AppState.Conn))
            {
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Per-device file name made of the base name, an optional '_' plus certNameAdd, and the
        /// extension: ('printer01.corp', 'A', 'csr') gives 'printer01_A.csr'. All CSR, certificate,
        /// key and PFX steps use it, so they all work on the same files.
        /// </summary>
        private static string CreateCertFileName(string cn, string certNameAdd, string suffix)
        {
            if (certNameAdd != "")
            {
                certNameAdd = "_" + certNameAdd;
            }
            return CertFileBaseName(cn) + certNameAdd + "." + suffix;
        }

        /// <summary>
        /// Builds a certificate file base name of at most 16 characters from the first label of the
        /// common name followed by all directly following numeric labels, each joined with '-'.
        /// If the result is too long, the first label is shortened so that the numeric part is kept.
        /// </summary>
        internal static string CertFileBaseName(string cn)
        {
            // A null or blank name yields a single empty label and therefore an empty base name.
            string[] labels = (cn ?? "").Trim().Split('.');
            string name = labels[0];
            string suffix = "";
            // Only numeric labels directly after the first are kept: 'printer.12.34.lab' gives
            // 'printer-12-34', the loop stopping at 'lab'.
            for (int i = 1; i < labels.Length && IsNumericLabel(labels[i]); i++)
            {
                suffix = suffix + "-" + labels[i];
            }
            if (name.Length + suffix.Length <= 16)
            {
                return name + suffix;
            }
            if (suffix.Length < 16)
            {
                // Example: 'verylongprintername.5' (19 + 2 characters) keeps 'verylongprinte' plus
                // '-5', exactly 16 characters.
                return name.Substring(0, 16 - suffix.Length) + suffix;
            }
            // When the numeric part alone reaches 16 characters, the joined name is simply cut to
            // 16.
            return (name + suffix).Substring(0, 16);
        }

        /// <summary>
        /// True only for a non-empty label made of the ASCII digits 0 to 9.
        /// </summary>
        private static bool IsNumericLabel(string label)
        {
            if (label.Length == 0)
            {
                return false;
            }
            foreach (char c in label)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 'RequestCSR-A' gives 'A'; a name without '-', or with '-' as its first character, gives
        /// "".
        /// </summary>
        private static string GetCertNameAdd(string commandName)
        {
            int idx = commandName.IndexOf('-');
            return (idx > 0) ? commandName.Substring(idx + 1) : "";
        }

        /// <summary>
        /// 'name: issuer' gives 'name'; text without ': ' is returned whole.
        /// </summary>
        private static string ExtractCertName(string certData)
        {
            string[] parts = certData.Split(new string[]
            {
                ": "
            }, StringSplitOptions.None);
            return (parts.Length == 0) ? "" : parts[0];
        }

        /// <summary>
        /// Deletes existing csr, cer, rsp and pfx files for this name, so a new run cannot pick up
        /// output of an earlier one; .ppk keys are kept.
        /// </summary>
        private static void CertificateCleanUp(string certPath, string cn, string certNameAdd)
        {
            string[] extensions = new string[]
            {
                "csr",
                "cer",
                "rsp",
                "pfx"
            };
            for (int i = 0; i < extensions.Length; i++)
            {
                string filePath = Path.Combine(certPath, CreateCertFileName(cn, certNameAdd, extensions[i]));
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Appends one item to a comma-separated SET list. With a value it emits column='value'
        /// with single quotes doubled; without one the column text is copied as is, which callers
        /// use for raw assignments such as 'ErrorCounter=0' or 'CertDateTLS=null'. Example:
        /// ('CommandStatus', 'in progress') then ('ErrorCounter=3') gives "CommandStatus='in
        /// progress', ErrorCounter=3". Empty strings must therefore be written as "Col=''".
        /// </summary>
        private static void SUSAdd(ref string sus, string columnName, string textValue = "")
        {
            if (sus != "")
            {
                sus += ", ";
            }
            sus += ((textValue != "") ? (columnName + "='" + textValue.Replace("'", "''") + "'") : columnName);
        }

        /// <summary>
        /// Runs a non-query on the shared connection. Callers build the SQL text themselves, so
        /// text values rely on SUSAdd's quote doubling.
        /// </summary>
        private void DbExecute(string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, AppState.Conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ends the service after more than CloseAfterInactiveMinutes without a started command,
        /// and otherwise imports onboarding files. Each *.txt file in the onboarding folder is read
        /// line by line through Onboard and deleted afterwards.
        /// </summary>
        private void ProcessTimer_Tick(object sender, EventArgs e)
        {
            // LastActionTime is set in MainForm_Load and each time StartCommand finds a free slot,
            // so a run that keeps starting steps stays alive.
            if (DateHelper.DiffMinutes(AppState.LastActionTime, DateHelper.IntNow) > AppState.CloseAfterInactiveMinutes)
            {
                Logger.Write("Ending service due to inactivity timeout.", false);
                Utils.Wait(2);
                CloseAutomatically();
                return;
            }
            // Auto-onboarding needs UseAutoOnboarding=1 and an existing folder; the default is
            // NewDevices below the application folder.
            if (AppState.UseAutoOnboarding == 1 && Directory.Exists(AppState.OnboardingFolder))
            {
                string[] files = Directory.GetFiles(AppState.OnboardingFolder, "*.txt");
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    Logger.Write("Found onboarding file '" + fileName + "' ...", false);
                    // Files with 'error' in their name are not read, but they are still deleted
                    // below.
                    if (!fileName.ToLower().Contains("error"))
                    {
                        string[] lines = File.ReadAllLines(file);
                        foreach (string line in lines)
                        {
                            Application.DoEvents();
                            Onboard(line);
                        }
                    }
                    try
                    {
                        File.Delete(file);
                        Logger.Write("Deleted onboarding file '" + fileName + "'.", false);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Shuts down in order: the timers stop first so no tick touches the database, deferred
        /// devices are released, the day-log date is saved and the connection closed. Any exception
        /// skips the remaining steps silently.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                _processTimer.Stop();
                _serviceTimer.Stop();
                ResetNextTimeTasks();
                IniHelper.SaveMyINISetting("Settings", "LastDayLogDate", DateHelper.IntDate);
                AppState.Conn?.Close();
                AppState.Conn?.Dispose();
                if (_autoClose)
                {
                    LogTB.Refresh();
                    Utils.Wait(5);
                }
                // Environment.Exit ends the process here, so the close cannot be cancelled and no
                // further messages are handled.
                Environment.Exit(0);
            }
            catch { }
        }

        /// <summary>
        /// Releases devices deferred with NextTimeTask=1, so the next service run handles them; the
        /// tick skips such rows for the rest of the current run.
        /// </summary>
        private void ResetNextTimeTasks()
        {
            DbExecute("UPDATE LCMDevices SET NextTimeTask=0 WHERE NextTimeTask=1");
        }

        /// <summary>
        /// Imports one 'x;serial;hostname' line, ignoring the first field, as a new device whose
        /// HostName and CommonName are both the hostname. Lines without exactly three fields or
        /// with an empty serial or hostname are skipped, and an existing CommonName (ignoring case)
        /// is only logged. Auto is 1 only when an onboarding command file is configured; otherwise
        /// the device is stored but not processed.
        /// </summary>
        private void Onboard(string deviceLine)
        {
            string[] parts = deviceLine.Split(new char[] { ';' });
            if (parts.Length != 3)
            {
                return;
            }
            string serialNumber = parts[1].Trim();
            string hostname = parts[2].Trim();
            if (serialNumber == "" || hostname == "")
            {
                return;
            }
            // Auto is bound as the text '1' or '0'.
            string isAuto = ((AppState.OnboardingCommandFile != "") ? "1" : "0");
            using (SQLiteCommand checkcmd = new SQLiteCommand("SELECT COUNT(*) FROM LCMDevices WHERE CommonName=@cn COLLATE NOCASE", AppState.Conn))
            {
                checkcmd.Parameters.AddWithValue("@cn", hostname);
                long count = (long)checkcmd.ExecuteScalar();
                if (count == 0L)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO LCMDevices (HostName,CommonName,SerialNumber,CommandFile,Auto) VALUES (@hn,@cn,@sn,@cf,@auto)", AppState.Conn))
                    {
                        cmd.Parameters.AddWithValue("@hn", hostname);
                        cmd.Parameters.AddWithValue("@cn", hostname);
                        cmd.Parameters.AddWithValue("@sn", serialNumber);
                        cmd.Parameters.AddWithValue("@cf", AppState.OnboardingCommandFile);
                        cmd.Parameters.AddWithValue("@auto", isAuto);
                        cmd.ExecuteNonQuery();
                    }
                    Logger.Write("Onboarded device '" + hostname + "'.", false);
                    SysLog(AppState.SysLogAddedDevice, "Added device '" + hostname + "' to SYNEBEX.");
                }
                else
                {
                    Logger.Write("Device '" + hostname + "' just exists.", false);
                }
            }
        }

        /// <summary>
        /// Deletes automatic devices whose LastContact lies more than DeleteAfterInactiveDays
        /// before now, compared as Julian day numbers; with 30, a device last seen 31 days ago is
        /// removed. Deletion is by CommonName, so every row with that name goes.
        /// </summary>
        private void CheckDeleteAfterInactiveDays()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT CommonName FROM LCMDevices WHERE AUTO=1 " +
                string.Format("AND JULIANDAY(LastContact) < JULIANDAY('now') - {0}", AppState.DeleteAfterInactiveDays),
                AppState.Conn))
            {
                using (SQLiteDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        string cn = Utils.CheckNull(rs["CommonName"], "");
                        Logger.Write(string.Format("Deleting device '{0}' due to more than {1} days of inactivity...", cn, AppState.DeleteAfterInactiveDays), false);
                        using (SQLiteCommand deleteCmd = new SQLiteCommand("DELETE FROM LCMDevices WHERE CommonName=@cn", AppState.Conn))
                        {
                            deleteCmd.Parameters.AddWithValue("@cn", cn);
                            if (deleteCmd.ExecuteNonQuery() > 0)
                            {
                                Logger.Write("Deletion successful.", false);
                            }
                            else
                            {
                                Logger.Write("Error deleting device.", false);
                            }
                        }
                        Application.DoEvents();
                    }
                }
            }
        }

        /// <summary>
        /// Sends an error or warning mail through MailSender only if that level is enabled in
        /// MailClient.ini; any other warningLevel sends nothing. With attachStatus, the row's
        /// ActualCommand and CommandStatus are appended to the message.
        /// </summary>
        private void StatusMail(string warningLevel, string errorMessage, DbDataReader rs, bool attachStatus = false)
        {
            string dbpath = Path.Combine(Application.StartupPath, "MailClient.ini");
            bool wantsError = IniHelper.GetINISetting(dbpath, "Mail", "EnableErrorMails", "0") == "1" && warningLevel == "Error";
            bool wantsWarning = IniHelper.GetINISetting(dbpath, "Mail", "EnableWarningMails", "0") == "1" && warningLevel == "Warning";
            if (!wantsError && !wantsWarning)
            {
                return;
            }
            string cn = Utils.CheckNull(rs["CommonName"], "");
            string hName = Utils.CheckNull(rs["Hostname"], "");
            string serial = Utils.CheckNull(rs["SerialNumber"], "");
            string actualCmd = Utils.CheckNull(rs["ActualCommand"], "");
            string cmdStatus = Utils.CheckNull(rs["CommandStatus"], "");
            if (attachStatus)
            {
                if (actualCmd != "") errorMessage = errorMessage + "\nActualCommand: " + actualCmd;
                if (cmdStatus != "") errorMessage = errorMessage + "\nCommandStatus: " + cmdStatus;
            }
            string errorMail;
            if (MailSender.Send(dbpath, MailSender.CleanUp(hName), MailSender.CleanUp(cn), MailSender.CleanUp(serial), warningLevel, errorMessage, out errorMail))
            {
                Logger.Write("Mail with " + warningLevel + " for device " + cn + " sent successfully.", false);
            }
            else
            {
                Logger.Write("Error sending mail with " + warningLevel + " for device " + cn + ". " + errorMail, false);
            }
        }

        /// <summary>
        /// Extracts one JSON value by text search, without parsing: it finds '"key":', skips one
        /// space and returns either the quoted string or the raw text up to the next ',' or '}'.
        /// Example: '{"token": "abc","ttl":60}' yields 'abc' for token and '60' for ttl. The first
        /// occurrence anywhere wins, nested or not; a missing key or a value without a terminator
        /// gives "".
        /// </summary>
        public static string ExtractJSONPart(string json, string searchFor)
        {
            string str = "\"" + searchFor + "\":";
            int idx = json.IndexOf(str);
            if (idx < 0)
            {
                return "";
            }
            idx += str.Length;
            // skip an optional space after the colon
            if (idx < json.Length && json[idx] == ' ')
            {
                idx++;
            }
            if (idx < json.Length && json[idx] == '"')
            {
                idx++;
                int end = json.IndexOf('"', idx);
                if (end <= 0)
                {
                    return "";
                }
                return json.Substring(idx, end - idx);
            }
            int endComma = json.IndexOf(',', idx);
            int endBrace = json.IndexOf('}', idx);
            int end2;
            if (endComma > 0 && endBrace > 0)
            {
                end2 = Math.Min(endComma, endBrace);
            }
            else if (endComma > 0)
            {
                end2 = endComma;
            }
            else if (endBrace > 0)
            {
                end2 = endBrace;
            }
            else
            {
                return "";
            }
            return json.Substring(idx, end2 - idx);
        }

        /// <summary>
        /// Columns offered to external commands as {Field} tags; Notes, CN and AppPath are added
        /// separately.
        /// </summary>
        private static readonly string[] ExternalCommandFields = new string[]
        {
            "DeviceID", "Status", "Hostname", "CommonName", "CertNameTLS", "CertDateTLS",
            "CertName802", "CertDate802", "CommandFile", "SerialNumber", "DeviceType"
        };

        /// <summary>
        /// Replaces {Word} tags with device values, matching names ignoring case. Unknown tags stay
        /// as written, and double quotes are removed from inserted values. Example: 'notify.cmd
        /// "{cn}" {Status} {Foo}' becomes 'notify.cmd "printer01.corp" 1 {Foo}' for a device at
        /// Status 1.
        /// </summary>
        private static string ReplaceExternalCommandTags(string command, SQLiteDataReader rs, string cn)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string field in ExternalCommandFields)
            {
                values[field] = ReadDeviceField(rs, field);
            }
            // the Notes tag is filled from the Comment column
            values["Notes"] = ReadDeviceField(rs, "Comment");
            if (values["CommonName"] == "")
            {
                values["CommonName"] = cn ?? "";
            }
            // {CN} is an additional alias for {CommonName}
            values["CN"] = values["CommonName"];
            values["AppPath"] = Application.StartupPath;
            return Regex.Replace(command, @"\{(\w+)\}", (Match m) =>
            {
                string value;
                return values.TryGetValue(m.Groups[1].Value, out value) ? value.Replace("\"", "") : m.Value;
            });
        }

        /// <summary>
        /// Returns "" when there is no reader or the query lacks the column, since GetOrdinal
        /// throws for unknown names. CertDate columns go through CheckNullDate for their date text.
        /// </summary>
        private static string ReadDeviceField(SQLiteDataReader rs, string field)
        {
            if (rs == null)
            {
                return "";
            }
            int ordinal;
            try
            {
                ordinal = rs.GetOrdinal(field);
            }
            catch
            {
                return "";
            }
            if (field.StartsWith("CertDate"))
            {
                return Utils.CheckNullDate(rs, field, "");
            }
            try
            {
                return Utils.CheckNull(rs.GetValue(ordinal), "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs the first line of LCMCommands/&lt;name&gt;.txt after tag replacement, where
        /// &lt;name&gt; follows the first ':' of the command, with ExternalCommandTimeOut in
        /// seconds (default 10). The output is only logged, split at ';'. Once the file yields a
        /// command, the method reports success whatever that output says.
        /// </summary>
        private bool RunExternalCommand(string callingCommand, SQLiteDataReader rs, string cn)
        {
            int idx = callingCommand.IndexOf(':');
            if (idx < 0)
            {
                Logger.Write("External command file name not found.", false);
                return false;
            }
            string commandFileName = callingCommand.Substring(idx + 1);
            string commandFile = Path.Combine(Application.StartupPath, "LCMCommands", commandFileName + ".txt");
            if (!File.Exists(commandFile))
            {
                Logger.Write("External command file not found.", false);
                return false;
            }
            string[] lines = File.ReadAllLines(commandFile);
            string command = ((lines.Length != 0) ? lines[0] : "");
            if (command == "")
            {
                Logger.Write("Could not load command for external command.", false);
                return false;
            }
            command = ReplaceExternalCommandTags(command, rs, cn);
            Logger.Write("Raising external command: " + command, false);
            int timeOut = int.Parse(IniHelper.GetMyINISetting("Settings", "ExternalCommandTimeOut", "10"));
            string[] outputs = ShellHelper.Execute(command, timeOut * 1000, waitForExitAsync: true, hideWindow: true, null).Split(new char[]
            {
                ';'
            });
            foreach (string output in outputs)
            {
                Logger.Write("External command: " + output, false);
            }
            Utils.Wait(2);
            Logger.Write("External command successful.", false);
            return true;
        }

        /// <summary>
        /// Logs the failed code-integrity check, sends a service-error syslog message and closes
        /// the service, after which MainForm_FormClosing exits the process.
        /// </summary>
        public void CIVError(string fileName)
        {
            Logger.Write("ERROR! Code integrity verification failed! File: " + Path.GetFileName(fileName), false);
            Logger.Write("Stopping service!", false);
            SysLog(AppState.SysLogServiceError, "Error in SYNEBEX: Code integrity failed for " + fileName);
            CloseAutomatically();
        }

        private void ClearBT_Click(object sender, EventArgs e)
        {
            LogTB.Text = "";
        }

        /// <summary>
        /// Keeps the newest log line in view by moving the caret to the end after every change.
        /// </summary>
        private void LogTB_TextChanged(object sender, EventArgs e)
        {
            LogTB.SelectionStart = LogTB.Text.Length;
            LogTB.ScrollToCaret();
        }

        /// <summary>
        /// Window style for the helper in slot 1, from CallWriteSettings: 'Normal', 'Hidden', or
        /// minimized for any other value.
        /// </summary>
        private ProcessWindowStyle WSFocus()
        {
            switch (IniHelper.GetMyINISetting("Settings", "CallWriteSettings", "Minimized"))
            {
                case "Normal":
                    return ProcessWindowStyle.Normal;
                case "Hidden":
                    return ProcessWindowStyle.Hidden;
                default:
                    return ProcessWindowStyle.Minimized;
            }
        }

        /// <summary>
        /// Imports device groups EMCGroup1Name, EMCGroup2Name, … in order and stops at the first
        /// empty name, so a gap ends the list: with groups 1, 2 and 4 set, group 4 is never read. A
        /// group without a command file is reported and skipped.
        /// </summary>
        private void CheckEMCImportGroups()
        {
            int i = 1;
            string groupName = IniHelper.GetMyINISetting("AutoEMCImport", $"EMCGroup{i}Name", "");
            while (groupName != "")
            {
                string commandFile = IniHelper.GetMyINISetting("AutoEMCImport", $"EMCGroup{i}CommandFile", "");
                if (commandFile == "")
                {
                    Logger.Write("Error Auto EMC Import: No command file defined for group '" + groupName + "'.", false);
                }
                else
                {
                    ImportEMCDevices(groupName, commandFile);
                }
                i++;
                groupName = IniHelper.GetMyINISetting("AutoEMCImport", $"EMCGroup{i}Name", "");
            }
        }

        /// <summary>
        /// Opens the management console's own SQLite database, reads the group's FilterJson and
        /// turns it into a WHERE clause. Each matching device with a non-empty HostName is then
        /// added through CheckAddDevice. An unknown group returns early without the count message;
        /// any exception is logged, and the count imported so far is reported.
        /// </summary>
        private void ImportEMCDevices(string deviceGroup, string commandFile)
        {
            string emcDb = IniHelper.GetMyINISetting("AutoEMCImport", "EMCConnectionString", @"C:\Program Files\Selnevel\EMC\Manager\App_Data\managementconsole.db");
            // The value 'default' stands for the built-in database path.
            if (emcDb == "default")
            {
                emcDb = @"C:\Program Files\Selnevel\EMC\Manager\App_Data\managementconsole.db";
            }
            int imported = 0;
            try
            {
                using (SQLiteConnection emcConn = new SQLiteConnection($"Data Source={emcDb}"))
                {
                    emcConn.Open();
                    string filterJson = "";
                    using (SQLiteCommand filterCmd = new SQLiteCommand("SELECT FilterJson FROM SYS_DeviceGroups WHERE [Name] = @name", emcConn))
                    {
                        filterCmd.Parameters.AddWithValue("@name", deviceGroup);
                        using (SQLiteDataReader grpRs = filterCmd.ExecuteReader())
                        {
                            if (grpRs.Read())
                            {
                                Logger.Write("Found EMC device group '" + deviceGroup + "' in the database.", false);
                                filterJson = Utils.CheckNull(grpRs["FilterJson"], "");
                            }
                            else
                            {
                                Logger.Write("EMC device group '" + deviceGroup + "' not found.", false);
                            }
                        }
                    }
                    if (filterJson == "")
                    {
                        return;
                    }
                    Logger.Write("Checking devices to import ...", false);
                    string whereClause = BuildEMCWhereClause(filterJson);
                    // The WHERE clause is appended to the query text, so its values rely on the
                    // quote doubling in BuildEMCWhereClause.
                    using (SQLiteCommand deviceCmd = new SQLiteCommand("SELECT * FROM SYS_Devices" + whereClause, emcConn))
                    {
                        using (SQLiteDataReader devRs = deviceCmd.ExecuteReader())
                        {
                            while (devRs.Read())
                            {
                                string cn = Utils.CheckNull(devRs["HostName"], "");
                                string sn = Utils.CheckNull(devRs["SerialNumber"], "");
                                // Rows without a HostName are skipped, and only newly inserted
                                // names count as imported.
                                if (cn != "" && CheckAddDevice(cn, sn, commandFile))
                                {
                                    imported++;
                                }
                                Application.DoEvents();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Error importing EMC devices: " + ex.Message, false);
            }
            Logger.Write(string.Format("Imported {0} device(s) from EMC group '{1}'.", imported, deviceGroup), false);
        }

        /// <summary>
        /// Converts a filter JSON array into SQL by string splitting rather than parsing.
        /// Conditions are split at '},{' and each at ':', taking the field from segment 1, the
        /// operator from 2 and the value from 3; keys must come in that order, and values must not
        /// contain ':'. Example: [{"Field":"HostName","Operator":"Contains","Value":"prn"}] gives "
        /// WHERE [HostName] LIKE '%prn%'". Field names get ']' doubled for bracket quoting, and
        /// values get single quotes doubled.
        /// </summary>
        private static string BuildEMCWhereClause(string json)
        {
            StringBuilder sb = new StringBuilder();
            string[] conditions = json.Split(new string[]
            {
                "},{"
            }, StringSplitOptions.None);
            for (int c = 0; c < conditions.Length; c++)
            {
                string[] segments = conditions[c].Split(new char[]
                {
                    ':'
                });
                if (segments.Length < 4)
                {
                    continue;
                }
                string field = segments[1].Split(new char[]
                {
                    ','
                })[0].Replace("\"", "").Replace("]", "]]");
                string op = segments[2].Split(new char[]
                {
                    ','
                })[0].Replace("\"", "");
                string value = FilterJSONChars(segments[3]).Replace("'", "''");
                // The first condition opens with WHERE and each later one adds AND.
                sb.Append((c == 0) ? " WHERE " : " AND ");
                switch (op)
                {
                    case "Contains":
                        sb.Append("[" + field + "] LIKE '%" + value + "%'");
                        break;
                    case "Equal":
                        sb.Append("[" + field + "] = '" + value + "'");
                        break;
                    case "NotEqual":
                        sb.Append("[" + field + "] <> '" + value + "'");
                        break;
                    case "StartsWith":
                        sb.Append("[" + field + "] LIKE '" + value + "%'");
                        break;
                    case "EndsWith":
                        sb.Append("[" + field + "] LIKE '%" + value + "'");
                        break;
                    // 'Between' expects 'low,high' numbers in invariant culture; '10,20' gives '>=
                    // 10 AND <= 20', and anything else adds no condition.
                    case "Between":
                        {
                            string[] range = value.Split(new char[]
                            {
                                ','
                            });
                            double low;
                            double high;
                            if (range.Length == 2
                                && double.TryParse(range[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out low)
                                && double.TryParse(range[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out high))
                            {
                                sb.Append("[" + field + "] >= " + range[0] + " AND [" + field + "] <= " + range[1]);
                            }
                            break;
                        }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds an imported device with Auto=1 unless its CommonName already exists (ignoring
        /// case); returns true only for an insert.
        /// </summary>
        private bool CheckAddDevice(string cn, string sn, string commandFile)
        {
            using (SQLiteCommand checkCmd = new SQLiteCommand("SELECT COUNT(*) FROM LCMDevices WHERE CommonName = @cn COLLATE NOCASE", AppState.Conn))
            {
                checkCmd.Parameters.AddWithValue("@cn", cn);
                if ((long)checkCmd.ExecuteScalar() > 0L)
                {
                    return false;
                }
            }
            using (SQLiteCommand insertCmd = new SQLiteCommand("INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto) VALUES (@hn, @cn, @sn, @cf, 1)", AppState.Conn))
            {
                insertCmd.Parameters.AddWithValue("@hn", cn);
                insertCmd.Parameters.AddWithValue("@cn", cn);
                insertCmd.Parameters.AddWithValue("@sn", sn);
                insertCmd.Parameters.AddWithValue("@cf", commandFile);
                insertCmd.ExecuteNonQuery();
            }
            Logger.Write("Imported EMC device '" + cn + "'.", false);
            SysLog(AppState.SysLogAddedDevice, "Added device '" + cn + "' to SYNEBEX.");
            return true;
        }

        /// <summary>
        /// Removes rows whose CommonName also appears on a row with a lower DeviceID, keeping the
        /// oldest: rows 3, 7 and 9 named 'prn01' leave only row 3.
        /// </summary>
        private void DeleteDuplicates()
        {
            using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM LCMDevices WHERE EXISTS (SELECT 1 FROM LCMDevices x WHERE x.CommonName = LCMDevices.CommonName AND x.DeviceID < LCMDevices.DeviceID)", AppState.Conn))
            {
                int count = cmd.ExecuteNonQuery();
                Logger.Write((count > 0) ? $"Deleted duplicates: {count}" : "Database is ok.", false);
            }
        }

        /// <summary>
        /// Strips brackets, braces and double quotes from a JSON fragment; '"prn"}]' becomes 'prn'.
        /// </summary>
        private static string FilterJSONChars(string json)
        {
            return json.Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "").Replace("\"", "");
        }

        /// <summary>
        /// Sends one UDP syslog message '&lt;PRI&gt;text' with PRI = facility × 8 + severity.
        /// logLevel is the severity configured for the event type, and an empty one disables that
        /// event. Example: facility 7 and severity 3 give '&lt;59&gt;…'. A non-numeric facility
        /// falls back to 7 and a non-numeric port to 514; send errors are ignored.
        /// </summary>
        private void SysLog(string logLevel, string message)
        {
            if (string.IsNullOrEmpty(AppState.SysLogServer) || string.IsNullOrEmpty(logLevel))
            {
                return;
            }
            try
            {
                if (!int.TryParse(AppState.SysLogFacilityNo, out var value))
                {
                    value = 7;
                }
                if (!int.TryParse(logLevel, out var syslogSeverity))
                {
                    return;
                }
                int priority = value * 8 + syslogSeverity;
                string msg = $"<{priority}>{message}";
                byte[] data = Encoding.UTF8.GetBytes(msg);
                int port = (int.TryParse(AppState.SysLogPort, out var p) ? p : 514);
                using (UdpClient client = new UdpClient())
                {
                    client.Send(data, data.Length, AppState.SysLogServer, port);
                }
            }
            catch { }
        }

        /// <summary>
        /// Startup order: create folders, load settings into AppState, set up logging, check the
        /// licence, delete the old helper result file and open the database. Then run the optional
        /// import and certificate-date checks, remove duplicates, and only then start both timers.
        /// Fatal steps exit the process through StopService or StopUnlicensed before any timer
        /// starts. Numeric settings are read with int.Parse and must be integers.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Temp later receives the PowerShell script dump and the SCEP probe configuration.
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Temp"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Logs"));
            AppState.WSName = "WS2";
            AppState.WSEXEName = AppState.WSName + ".exe";
            AppState.WSIniName = AppState.WSName + ".ini";
            AppState.WSResultName = AppState.WSName + "Result.ini";
            Encryption.UseEncryption = true;
            AppState.MaxDaysSinceLastContact = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxDaysSinceLastContact", "5"));
            AppState.ReadIntervalDays = int.Parse(IniHelper.GetMyINISetting("Settings", "ReadIntervalDays", "1"));
            AppState.ProcessTimeOutMinutes = int.Parse(IniHelper.GetMyINISetting("Settings", "ProcessTimeOutMinutes", "4"));
            // MaxProcesses sets how many helper slots FindFreeProcess and CheckLostWSProcesses
            // scan.
            AppState.MaxProcesses = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxProcesses", "10"));
            AppState.MaxErrors = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxErrors", "3"));
            AppState.MaxLMErrors = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxLoginManagerErrors", "3"));
            AppState.MaxOfflineErrors = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxOfflineErrors", "2"));
            AppState.MaxSigningErrors = int.Parse(IniHelper.GetMyINISetting("Settings", "MaxSigningErrors", "1"));
            AppState.ErrorRetryMinutes = int.Parse(IniHelper.GetMyINISetting("Settings", "ErrorRetryMinutes", "1"));
            AppState.RetryDaysBeforeFinalError = int.Parse(IniHelper.GetMyINISetting("Settings", "RetryDaysBeforeFinalError", "2"));
            Logger.Logging = int.Parse(IniHelper.GetMyINISetting("Settings", "Logging", "0"));
            CodeIntegrity.CodeIntegrityVerification = IniHelper.GetMyINISetting("Development", "CodeIntegrityVerification", "");
            int civTimeout = int.Parse(IniHelper.GetMyINISetting("Settings", "CIVTimeout", "6"));
            _civTimeoutMs = civTimeout * 1000;
            // Simulation prefixes every helper call and window title with 'Sim'.
            if (IniHelper.GetMyINISetting("Settings", "Simulation", "0") == "1")
            {
                AppState.Sim = "Sim";
            }
            AppState.DayLogging = IniHelper.GetMyINISetting("Settings", "EnableDayLog", "0") == "1";
            if (AppState.DayLogging)
            {
                AppState.LastDayLogDate = IniHelper.GetMyINISetting("Settings", "LastDayLogDate", DateHelper.IntDate);
            }
            AppState.UseAutoOnboarding = int.Parse(IniHelper.GetMyINISetting("AutoOnboarding", "UseAutoOnboarding", "0"));
            AppState.OnboardingFolder = IniHelper.GetMyINISetting("AutoOnboarding", "OnboardingFolder", Path.Combine(Application.StartupPath, "NewDevices"));
            AppState.OnboardingCommandFile = IniHelper.GetMyINISetting("AutoOnboarding", "OnboardingCommandFile", "");
            AppState.CloseAfterInactiveMinutes = int.Parse(IniHelper.GetMyINISetting("Settings", "CloseAfterInactiveMinutes", "10"));
            AppState.LastActionTime = DateHelper.IntNow;
            AppState.OpenServiceWindow = IniHelper.GetMyINISetting("Settings", "OpenServiceWindow", "Hidden");
            AppState.SysLogServer = IniHelper.GetMyINISetting("SysLog", "SysLogServer", "");
            AppState.SysLogPort = IniHelper.GetMyINISetting("SysLog", "SysLogPort", "514");
            AppState.SysLogFacilityNo = IniHelper.GetMyINISetting("SysLog", "FacilityNo", "7");
            AppState.SysLogStartStopService = IniHelper.GetMyINISetting("SysLog", "StartStopService", "");
            AppState.SysLogAddedDevice = IniHelper.GetMyINISetting("SysLog", "AddedDevice", "");
            AppState.SysLogStartedEnrollment = IniHelper.GetMyINISetting("SysLog", "StartedEnrollment", "");
            AppState.SysLogSuccessfulEnrollment = IniHelper.GetMyINISetting("SysLog", "SuccessfulEnrollment", "");
            AppState.SysLogEnrollmentError = IniHelper.GetMyINISetting("SysLog", "EnrollmentError", "");
            AppState.SysLogExceededMaxDaysSinceLastContact = IniHelper.GetMyINISetting("SysLog", "ExceededMaxDaysSinceLastContact", "");
            AppState.SysLogServiceError = IniHelper.GetMyINISetting("SysLog", "ServiceError", "");
            switch (AppState.OpenServiceWindow)
            {
                case "Hidden":
                    Visible = false;
                    break;
                case "Minimized":
                    WindowState = FormWindowState.Minimized;
                    break;
            }
            AppState.WSFilename = Path.Combine(Application.StartupPath, AppState.WSIniName);
            // The helper learns the certificate folder through its own ini file.
            IniHelper.SaveINISetting(AppState.WSFilename, "Settings", "CertificateBasePath", Path.Combine(Application.StartupPath, "LCMCertificates"));
            Logger.LogTextBox = LogTB;
            Logger.AppPath = Application.StartupPath;
            Logger.AppName = "SYNEBEX_Service";
            // NextRunOnlyFor restricts this run to one device, matched in the tick by hostname or
            // common name. It is cleared at once, so it applies to a single run only.
            AppState.ExCommand = IniHelper.GetMyINISetting("Settings", "NextRunOnlyFor", "");
            if (AppState.ExCommand == "")
            {
                Logger.Write("Service started ...", true);
                SysLog(AppState.SysLogStartStopService, "SYNEBEX service started.");
            }
            else
            {
                Logger.Write("Service started for device '" + AppState.ExCommand.Replace("\"", "") + "' ...", true);
                IniHelper.SaveMyINISetting("Settings", "NextRunOnlyFor", "");
            }
            // The licence is checked before the database is touched; an invalid licence exits with
            // code 1.
            if (!LicenceGate.Evaluate())
            {
                StopUnlicensed();
                return;
            }
            Logger.Write("Clearing old result file ...", false);
            string resultFile = Path.Combine(Application.StartupPath, AppState.WSResultName);
            // An old result file could otherwise be read as answers to this run's helper calls.
            if (File.Exists(resultFile))
            {
                try
                {
                    File.Delete(resultFile);
                }
                catch { }
            }
            string dbName = IniHelper.GetMyINISetting("Settings", "DatabaseName", "SYNEBEX.db");
            if (string.IsNullOrWhiteSpace(dbName))
            {
                dbName = "SYNEBEX.db";
            }
            string dbPath = Path.Combine(Application.StartupPath, dbName);
            if (!File.Exists(dbPath))
            {
                Logger.Write("Error! The local database '" + dbName + "' could not be found.", false);
                StopService("database '" + dbName + "' could not be found");
                return;
            }
            try
            {
                AppState.Conn = new SQLiteConnection("Data Source=" + dbPath + ";BusyTimeout=5000");
                AppState.Conn.Open();
            }
            catch (Exception ex2)
            {
                Logger.Write("Error! The database '" + dbName + "' could not be opened: " + ex2.Message, false);
                StopService("database '" + dbName + "' could not be opened: " + ex2.Message);
                return;
            }
            // The optional group import and manual-install date check run once at startup, before
            // duplicates are removed.
            if (IniHelper.GetMyINISetting("AutoEMCImport", "UseAutoEMCImport", "0") == "1")
            {
                CheckEMCImportGroups();
            }
            if (IniHelper.GetMyINISetting("Settings", "ManualInstallCheckCertificateDates", "0") == "1")
            {
                CheckManualInstallDates();
            }
            Logger.Write("Checking database ...", false);
            try
            {
                // Duplicates are removed before the timers start, so the tick sees one row per
                // common name.
                DeleteDuplicates();
            }
            catch (Exception ex3)
            {
                Logger.Write("Error! The database '" + dbName + "' could not be checked: " + ex3.Message, false);
                StopService("database '" + dbName + "' could not be checked: " + ex3.Message);
                return;
            }
            // DeleteAfterInactiveDays 0 turns the inactivity deletion in the tick off.
            AppState.DeleteAfterInactiveDays = int.Parse(IniHelper.GetMyINISetting("Settings", "DeleteAfterInactiveDays", "0"));
            Logger.Write("Parsing devices ...", false);
            // The timers start last, once all the state they rely on is in place.
            _processTimer.Start();
            _serviceTimer.Start();
        }

        /// <summary>
        /// Stops the service after a startup failure (no database, ...). The failure is
        /// written to the log and sent via SysLog like an operational service error.
        /// </summary>
        private void StopService(string reason)
        {
            Logger.Write("Stopping service!", false);
            SysLog(AppState.SysLogServiceError, "Error in SYNEBEX: " + reason + ".");
            Environment.Exit(1);
        }

        /// <summary>
        /// Stops the service when its licence is invalid.
        /// </summary>
        private void StopUnlicensed()
        {
            Logger.Write("Stopping service!", false);
            SysLog(AppState.SysLogServiceError, LicenceGate.BlockingSysLogMessage(LicenceGate.Status));
            Environment.Exit(1);
        }

        /// <summary>
        /// Main device loop, run every 5 seconds. It frees timed-out helper slots, deletes
        /// long-inactive devices, then walks all Auto=1 rows ordered by Status and most recent
        /// contact. For each row it applies a finished helper result and handles error retries and
        /// deferrals; otherwise it starts a certificate read-out or the next SSL or 802.1X workflow
        /// step. If no row is left busy after the pass, the service closes itself, and any
        /// exception closes it too.
        /// </summary>
        private void ServiceTimer_Tick(object sender, EventArgs e)
        {
            if (_serviceTickRunning)
            {
                return;
            }
            _serviceTickRunning = true;
            string SUS = "";
            try
            {
                CheckLostWSProcesses();
                if (AppState.DeleteAfterInactiveDays > 0)
                {
                    CheckDeleteAfterInactiveDays();
                }
                bool activeTasksExist = false;
                int skippedDelivery = 0;
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM LCMDevices WHERE AUTO = 1 ORDER BY Status ASC, LastContact DESC", AppState.Conn))
                {
                    using (SQLiteDataReader rs = cmd.ExecuteReader())
                    {
                        while (rs.Read())
                        {
                            SUS = "";
                            string cn = "";
                            string workflowCommand = "";
                            bool bMemorySSL = false;
                            bool bMemory802 = false;
                            bool workingChecks = false;
                            long DeviceID = Utils.CheckNull(rs["DeviceID"], 0L);
                            string actualCommand = Utils.CheckNull(rs["ActualCommand"], "");
                            string hName = Utils.CheckNull(rs["Hostname"], "");
                            cn = Utils.CheckNull(rs["CommonName"], "");
                            // Outside a NextRunOnlyFor run every row passes; inside one, only the
                            // row whose hostname or common name equals the value ignoring case.
                            string exCommand = ((AppState.ExCommand == "") ? "" : AppState.ExCommand.Replace("\"", "").ToLower());
                            if (!(AppState.ExCommand == "") && !(exCommand == hName.ToLower()) && !(exCommand == cn.ToLower()))
                            {
                                Application.DoEvents();
                                continue;
                            }
                            bool nextTimeTask = Utils.CheckNull(rs["NextTimeTask"], false);
                            int status = Utils.CheckNull(rs["Status"], 0);
                            long cmdHandle = Utils.CheckNull(rs["CommandHandle"], 0L);
                            // An empty LastContact falls back to a date far in the past, which
                            // makes a read-out due at once.
                            string lastContact = DateHelper.ConvertXToIntDate(Utils.CheckNullDate(rs, "LastContact", "2000-01-01"), "-", true);
                            // A LastContact in the future acts as a delivery date: the device is
                            // skipped until that day.
                            if (!DateHelper.IsDateLessOrEqualToday(lastContact))
                            {
                                if (!AppState.DeliveryMessage)
                                {
                                    AppState.DeliveryMessage = true;
                                    Logger.Write("Excluding devices due to set delivery dates...", false);
                                }
                                skippedDelivery++;
                                Application.DoEvents();
                                continue;
                            }
                            // Status 8 devices were deferred with LastContact set to the deferral
                            // time and wait until a later day.
                            if (status == 8 && !DateHelper.IsDateBeforeToday(lastContact))
                            {
                                Application.DoEvents();
                                continue;
                            }
                            string lastCheck = DateHelper.ConvertXToIntDate(Utils.CheckNullDate(rs, "LastSSLCertCheck", "2000-01-01"), "-", true);
                            string last802 = DateHelper.ConvertXToIntDate(Utils.CheckNullDate(rs, "Last802CertCheck", "2000-01-01"), "-", true);
                            int errorCounter = Utils.CheckNull(rs["ErrorCounter"], 0);
                            int lmMethod = Utils.CheckNull(rs["LMErrorCounter"], 0);
                            int finalErrorCounter = Utils.CheckNull(rs["FinalErrorCounter"], 0);
                            string errorTime = Utils.CheckNullDate(rs, "ErrorTime", "2000-01-01");
                            string commandFile = Utils.CheckNull(rs["CommandFile"], "");
                            int actualCmdNo = Utils.CheckNull(rs["ActualCommandNo"], 0);
                            string workingOn = Utils.CheckNull(rs["WorkingOn"], "");
                            string cStatus = Utils.CheckNull(rs["CommandStatus"], "");
                            // The workflow file is LCMCommands/<CommandFile>.mlc below the
                            // application base folder; without a command file no workflow step can
                            // start.
                            string commandPath = ((!(commandFile != "")) ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LCMCommands", commandFile + ".mlc"));
                            if (actualCommand != "")
                            {
                                // A command is recorded for this row, so its result decides
                                // whether the row is finished, failed or stale.
                                string sResult = GetProcessStatus(hName, actualCommand, cn);
                                if (sResult.ToLower().Contains("success"))
                                {
                                    Logger.Write(actualCommand + " for device " + cn + " terminated successfully.", false);
                                    if (actualCommand == "GetActiveCertificates")
                                    {
                                        // At the end of a workflow (ActualCommandNo equals
                                        // Elements) the read-out is checked at once. The row is
                                        // re-queried because GetProcessStatus has just written the
                                        // new certificate data, which rs does not contain.
                                        int elements = int.Parse(IniHelper.GetINISetting(commandPath, "SSLWorkflow", "Elements", "0"));
                                        if (actualCmdNo == elements && elements > 0)
                                        {
                                            using (SQLiteCommand cmd2 = new SQLiteCommand("SELECT * FROM LCMDevices WHERE DeviceID = " + DeviceID, AppState.Conn))
                                            {
                                                using (SQLiteDataReader rs2 = cmd2.ExecuteReader())
                                                {
                                                    if (rs2.Read())
                                                    {
                                                        // Only the workflow being worked on can fail the
                                                        // run. A failed check sets Status 6, which excludes
                                                        // the device from further steps, and sends an error
                                                        // mail.
                                                        bool bCheckFailedSSL = !CheckCert(rs2, "SSL") && workingOn == "SSL";
                                                        bool bCheckFailed802 = !CheckCert(rs2, "8021X") && workingOn == "802";
                                                        if (bCheckFailedSSL || bCheckFailed802)
                                                        {
                                                            Logger.Write("Workflow failed for device '" + cn + "'. Setting Status to 6.", false);
                                                            SysLog(AppState.SysLogEnrollmentError, "SYNEBEX failed workflow for device '" + cn + "'.");
                                                            StatusMail("Error", "Workflow failed.", rs, false);
                                                            SUS = "";
                                                            SUSAdd(ref SUS, "CommandStatus", "Error. Workflow failed.");
                                                            SUSAdd(ref SUS, "ErrorCounter=" + AppState.MaxErrors);
                                                            SUSAdd(ref SUS, "Status=6");
                                                            DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                            status = 6;
                                                        }
                                                        else
                                                        {
                                                            activeTasksExist = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            activeTasksExist = true;
                                        }
                                    }
                                    // Any success clears the step state and all error counters and
                                    // frees the helper slot; a deferred Status 8 device returns to
                                    // Status 1.
                                    SUS = "";
                                    SUSAdd(ref SUS, "ActualCommand=''", "");
                                    SUSAdd(ref SUS, "CommandStatus=''", "");
                                    SUSAdd(ref SUS, "CommandHandle=0", "");
                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                    SUSAdd(ref SUS, "FinalErrorCounter=0", "");
                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                    if (status == 8)
                                    {
                                        SUSAdd(ref SUS, "Status=1", "");
                                    }
                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                    ClearProcessInWSIni(cmdHandle.ToString());
                                }
                                else if (sResult.ToLower().Contains("error") && status != 6)
                                {
                                    // The error result becomes the CommandStatus that the retry
                                    // logic below evaluates, and the helper slot is freed.
                                    if (cStatus != sResult)
                                    {
                                        SUS = "";
                                        SUSAdd(ref SUS, "CommandStatus", sResult);
                                        SUSAdd(ref SUS, "CommandHandle=0", "");
                                        DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                        ClearProcessInWSIni(cmdHandle.ToString());
                                    }
                                }
                                else if (actualCmdNo == 0 && actualCommand != "GetActiveCertificates")
                                {
                                    // The result is neither success nor error, the row has no
                                    // workflow position, and the command is not a read-out. Such a
                                    // row is reset to Status 0 with cleared counters and check
                                    // dates.
                                    Logger.Write("Found faulty device entry for device '" + cn + "'. Resetting device line ...", false);
                                    SUS = "";
                                    SUSAdd(ref SUS, "ActualCommand=''", "");
                                    SUSAdd(ref SUS, "CommandStatus=''", "");
                                    SUSAdd(ref SUS, "CommandHandle=0", "");
                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                    SUSAdd(ref SUS, "FinalErrorCounter=0", "");
                                    SUSAdd(ref SUS, "Status=0", "");
                                    SUSAdd(ref SUS, "ActualCommandNo=0", "");
                                    SUSAdd(ref SUS, "LastSSLCertCheck=null", "");
                                    SUSAdd(ref SUS, "Last802CertCheck=null", "");
                                    // LastContact one day back makes DiffDays reach the default
                                    // ReadIntervalDays of 1, so the read-out starts on this pass.
                                    SUSAdd(ref SUS, "LastContact", DateHelper.ConvertXToIntDate(DateHelper.DateAddDays(-1, DateTime.Now), "-", true));
                                    actualCommand = "";
                                    cStatus = "";
                                    lastContact = DateHelper.ConvertXToIntDate(DateHelper.DateAddDays(-1, DateTime.Now), "-", true);
                                    status = 0;
                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                }
                            }
                            // Status 6 is final: such rows get no further checks or steps.
                            if (status == 6)
                            {
                                Application.DoEvents();
                                continue;
                            }
                            // Idle rows at Status 1 to 3 with no contact for more than
                            // MaxDaysSinceLastContact days move to Status 4 with a warning; with
                            // the default of 5, a last contact 6 days ago qualifies.
                            if (cmdHandle == 0L && DateHelper.DiffDays(lastContact, DateHelper.IntNow) > AppState.MaxDaysSinceLastContact && status > 0 && status < 4)
                            {
                                DbExecute("UPDATE LCMDevices SET Status=4 WHERE DeviceID=" + DeviceID);
                                Logger.Write("Device '" + cn + "' exceeded AppState.MaxDaysSinceLastContact.", false);
                                SysLog(AppState.SysLogExceededMaxDaysSinceLastContact, "SYNEBEX: Device '" + cn + "' exceeded AppState.MaxDaysSinceLastContact.");
                                StatusMail("Warning", "Device exceeded AppState.MaxDaysSinceLastContact.", rs, false);
                            }
                            // A workflow position on a Status 1 row is left over from an earlier
                            // run and is cleared.
                            if (actualCmdNo != 0 && status == 1)
                            {
                                DbExecute("UPDATE LCMDevices SET ActualCommandNo=0 WHERE DeviceID=" + DeviceID);
                                Logger.Write("Cleared stucked task for device '" + cn + "'.", false);
                            }
                            // Rows deferred with NextTimeTask are left alone for the rest of this
                            // service run; MainForm_FormClosing releases them.
                            if (!nextTimeTask)
                            {
                                // For an approval that is still pending, the stored signing step
                                // runs again. The CommandStatus text is passed in place of
                                // certType, so SignExternalCore takes its retrieval branch and
                                // reads the request id from it.
                                if (cStatus.Contains("Approval pending"))
                                {
                                    // If ActualCommand was lost, it is rebuilt from the workflow
                                    // entry at the current position.
                                    if (actualCommand == "" && workingOn != "")
                                    {
                                        string wfKey = ((workingOn == "SSL") ? "SSLWorkflow" : "8021XWorkflow");
                                        actualCommand = IniHelper.GetINISetting(commandPath, wfKey, actualCmdNo.ToString(), "");
                                        if (actualCommand != "")
                                        {
                                            DbExecute("UPDATE LCMDevices SET ActualCommand='" + actualCommand.Replace("'", "''") + "' WHERE DeviceID=" + DeviceID);
                                            Logger.Write("Fixed wrong command entry for device '" + cn + "'.", false);
                                        }
                                    }
                                    cmdHandle = StartCommand(rs, cn, actualCommand, commandPath, cStatus);
                                }
                                if (cStatus.Contains("Approval next"))
                                {
                                    // 'Approval next. ID:57' gives request id '57'; the device is
                                    // deferred to the next run with 'Approval pending. ID:57'.
                                    string reqID = cStatus.Split(new char[]
                                    {
                                        ':'
                                    })[1];
                                    Logger.Write("Device '" + cn + "' queued for next execution.", false);
                                    SUS = "";
                                    SUSAdd(ref SUS, "NextTimeTask=true", "");
                                    SUSAdd(ref SUS, "CommandStatus='Approval pending. ID:" + reqID + "'", "");
                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                }
                                else
                                {
                                    bool queued = false;
                                    // Error retry runs once ErrorRetryMinutes have passed since
                                    // ErrorTime. The counter rises, except for Login Manager
                                    // failures, which have their own counter, and the kind of
                                    // error picks the next state.
                                    if (cStatus.ToLower().Contains("error") && DateHelper.DiffMinutes(errorTime, DateHelper.IntNow) >= AppState.ErrorRetryMinutes)
                                    {
                                        SUS = "";
                                        if (!cStatus.ToLower().Contains("lm login failure"))
                                        {
                                            errorCounter++;
                                            Logger.Write("Result: " + cStatus, false);
                                            Logger.Write("Increased error counter for device " + cn + " to " + errorCounter + ". ", false);
                                        }
                                        errorTime = DateHelper.IntNow;
                                        SUSAdd(ref SUS, "ErrorTime", errorTime);
                                        // Offline errors: after MaxOfflineErrors attempts the
                                        // device is deferred to the next run with a clean error
                                        // state instead of failing.
                                        if (errorCounter >= AppState.MaxOfflineErrors && cStatus.ToLower().Contains("offline"))
                                        {
                                            Logger.Write("Error counter for device " + cn + " reached maximum off offline errors.", false);
                                            Logger.Write("Device '" + cn + "' queued for next execution.", false);
                                            SUSAdd(ref SUS, "NextTimeTask=true", "");
                                            SUSAdd(ref SUS, "ActualCommand=''", "");
                                            SUSAdd(ref SUS, "CommandStatus=''", "");
                                            SUSAdd(ref SUS, "ErrorTime=null", "");
                                            SUSAdd(ref SUS, "ErrorCounter=0", "");
                                            SUSAdd(ref SUS, "FinalErrorCounter=0", "");
                                            DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                            queued = true;
                                        }
                                        else if (cStatus.ToLower().Contains("error external signing"))
                                        {
                                            // External signing errors count against
                                            // MaxSigningErrors (default 1). Once that is reached,
                                            // the device is deferred by a day with Status 8 up to
                                            // RetryDaysBeforeFinalError times, and after that set
                                            // to Status 6.
                                            if (errorCounter >= AppState.MaxSigningErrors)
                                            {
                                                if (finalErrorCounter < AppState.RetryDaysBeforeFinalError)
                                                {
                                                    finalErrorCounter++;
                                                    SUSAdd(ref SUS, "FinalErrorCounter=" + finalErrorCounter);
                                                    SUSAdd(ref SUS, "NextTimeTask=true", "");
                                                    SUSAdd(ref SUS, "CommandStatus=''", "");
                                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "Status=8", "");
                                                    SUSAdd(ref SUS, "LastContact", DateHelper.IntNow);
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                    Logger.Write("Increased final error counter to " + finalErrorCounter + ".", false);
                                                    Logger.Write("Setting status to 8. Device queued for tomorrow.", false);
                                                    queued = true;
                                                }
                                                else
                                                {
                                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "Status=6", "");
                                                    SUSAdd(ref SUS, "FinalErrorCounter=0", "");
                                                    Logger.Write("Error counter for device " + cn + " reached maximum signing errors. Setting status to 6.", false);
                                                    SysLog(AppState.SysLogEnrollmentError, "SYNEBEX failed certificate enrollment for device '" + cn + "'.");
                                                    StatusMail("Error", "Process failed.", rs, true);
                                                }
                                            }
                                            else
                                            {
                                                cStatus = "wait retry " + errorCounter;
                                                SUSAdd(ref SUS, "CommandStatus", cStatus);
                                                SUSAdd(ref SUS, "ErrorCounter=" + errorCounter);
                                                Logger.Write("Initiated wait for retry for device " + cn + ".", false);
                                            }
                                        }
                                        else if (cStatus.ToLower().Contains("lm login failure"))
                                        {
                                            // Login Manager failures count in LMErrorCounter.
                                            // Below MaxLMErrors the device is deferred to the next
                                            // run with the counter kept; at the maximum the same
                                            // day-deferral and final-error rule applies.
                                            lmMethod++;
                                            Logger.Write("Increased Login Manager error counter for device " + cn + " to " + errorCounter + ".", false);
                                            Logger.Write("LM login failure for device " + cn + ".", false);
                                            if (lmMethod >= AppState.MaxLMErrors)
                                            {
                                                if (finalErrorCounter < AppState.RetryDaysBeforeFinalError)
                                                {
                                                    finalErrorCounter++;
                                                    SUSAdd(ref SUS, "FinalErrorCounter=" + finalErrorCounter);
                                                    SUSAdd(ref SUS, "NextTimeTask=true", "");
                                                    SUSAdd(ref SUS, "CommandStatus=''", "");
                                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "Status=8", "");
                                                    SUSAdd(ref SUS, "LastContact", DateHelper.IntNow);
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                    Logger.Write("Increased final error counter to " + finalErrorCounter + ".", false);
                                                    Logger.Write("Setting status to 8. Device queued for tomorrow.", false);
                                                    queued = true;
                                                }
                                                else
                                                {
                                                    SUSAdd(ref SUS, "ErrorTime=null", "");
                                                    SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                    SUSAdd(ref SUS, "Status=6", "");
                                                    Logger.Write("Login Manager error counter for device " + cn + " reached maximum. Setting status to 6.", false);
                                                    SysLog(AppState.SysLogEnrollmentError, "SYNEBEX failed certificate enrollment for device '" + cn + "'.");
                                                    StatusMail("Error", "Process failed.", rs, true);
                                                }
                                            }
                                            else
                                            {
                                                Logger.Write("Device '" + cn + "' queued for next execution.", false);
                                                SUSAdd(ref SUS, "NextTimeTask=true", "");
                                                SUSAdd(ref SUS, "ActualCommand=''", "");
                                                SUSAdd(ref SUS, "CommandStatus=''", "");
                                                SUSAdd(ref SUS, "ErrorTime=null", "");
                                                SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                SUSAdd(ref SUS, "LMErrorCounter=" + lmMethod);
                                                DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                queued = true;
                                            }
                                        }
                                        else if (errorCounter >= AppState.MaxErrors && !cStatus.ToLower().Contains("offline"))
                                        {
                                            // Other, non-offline errors at the maximum follow the
                                            // day-deferral rule. With MaxErrors 3 and
                                            // RetryDaysBeforeFinalError 2, the third error defers
                                            // to tomorrow with FinalErrorCounter 1, the next
                                            // maximum raises it to 2, and the one after sets
                                            // Status 6 and sends a mail.
                                            if (finalErrorCounter < AppState.RetryDaysBeforeFinalError)
                                            {
                                                finalErrorCounter++;
                                                SUSAdd(ref SUS, "FinalErrorCounter=" + finalErrorCounter);
                                                SUSAdd(ref SUS, "NextTimeTask=true", "");
                                                SUSAdd(ref SUS, "CommandStatus=''", "");
                                                SUSAdd(ref SUS, "ErrorTime=null", "");
                                                SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                SUSAdd(ref SUS, "Status=8", "");
                                                SUSAdd(ref SUS, "LastContact", DateHelper.IntNow);
                                                DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                Logger.Write("Increased final error counter to " + finalErrorCounter + ".", false);
                                                Logger.Write("Setting status to 8. Device queued for tomorrow.", false);
                                                queued = true;
                                            }
                                            else
                                            {
                                                SUSAdd(ref SUS, "ErrorTime=null", "");
                                                SUSAdd(ref SUS, "ErrorCounter=0", "");
                                                SUSAdd(ref SUS, "LMErrorCounter=0", "");
                                                SUSAdd(ref SUS, "Status=6", "");
                                                Logger.Write("Error counter for device " + cn + " reached maximum. Setting status to 6.", false);
                                                SysLog(AppState.SysLogEnrollmentError, "SYNEBEX failed certificate enrollment for device '" + cn + "'.");
                                                StatusMail("Error", "Process failed.", rs, true);
                                            }
                                        }
                                        else
                                        {
                                            // Below the maximum the row waits: 'wait retry N'
                                            // keeps later steps from starting until the wait
                                            // handling below clears it.
                                            cStatus = "wait retry " + errorCounter;
                                            SUSAdd(ref SUS, "CommandStatus", cStatus);
                                            SUSAdd(ref SUS, "ErrorCounter=" + errorCounter);
                                            Logger.Write("Initiated wait for retry for device " + cn + ".", false);
                                        }
                                        // Queued branches have already written their own update.
                                        if (!queued)
                                        {
                                            DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                        }
                                    }
                                    if (!queued)
                                    {
                                        // Only the last two characters of the status are read: if
                                        // they end in 'm', the digit before it gives the wait in
                                        // minutes ('wait 5m' waits 5); any other form, such as
                                        // 'wait retry 2', waits ErrorRetryMinutes. Once that time
                                        // has passed since ErrorTime, CommandStatus is cleared,
                                        // except for a 'wait retry' status with a zero counter.
                                        if (cStatus.ToLower().Contains("wait "))
                                        {
                                            string sWaitPeriod = ((cStatus.Length < 2) ? cStatus : cStatus.Substring(cStatus.Length - 2));
                                            int retryMinutes;
                                            if (sWaitPeriod.EndsWith("m"))
                                            {
                                                retryMinutes = int.Parse(sWaitPeriod.Substring(0, 1));
                                            }
                                            else
                                            {
                                                retryMinutes = AppState.ErrorRetryMinutes;
                                            }
                                            if (DateHelper.DiffMinutes(errorTime, DateHelper.IntNow) >= retryMinutes)
                                            {
                                                if (errorCounter > 0 || !cStatus.ToLower().Contains("wait retry"))
                                                {
                                                    DbExecute("UPDATE LCMDevices SET CommandStatus='' WHERE DeviceID=" + DeviceID);
                                                }
                                            }
                                        }
                                        FindFreeProcess();
                                        // A LastContact of exactly midnight today counts as a
                                        // reset request and forces a read-out whatever
                                        // ReadIntervalDays says.
                                        bool bDateTimeReset = lastContact.EndsWith("00:00:00") && lastContact.Substring(0, 10) == DateHelper.IntDate;
                                        // A read-out is due when ReadIntervalDays have passed and
                                        // no workflow step is active. It starts only with no
                                        // running helper, counters below their maxima and no wait
                                        // or approval status.
                                        if ((DateHelper.DiffDays(lastContact, DateHelper.IntNow) >= AppState.ReadIntervalDays && actualCmdNo == 0) || bDateTimeReset)
                                        {
                                            if (cmdHandle == 0L && errorCounter < AppState.MaxErrors && lmMethod < AppState.MaxLMErrors && !cStatus.ToLower().Contains("wait ") && !cStatus.Contains("Approval "))
                                            {
                                                if (cStatus != "waiting")
                                                {
                                                    Logger.Write("Reached next read interval for device '" + cn + "'.", false);
                                                }
                                                cmdHandle = StartCommand(rs, cn, "GetActiveCertificates");
                                            }
                                        }
                                        else
                                        {
                                            // Between read-outs the certificates are checked
                                            // against the .mlc requirements, at most once per
                                            // read-out: a LastSSLCertCheck or Last802CertCheck
                                            // equal to LastContact means that check is done.
                                            if (!cStatus.ToLower().Contains("wait ") && !cStatus.Contains("Approval ") && !cStatus.Contains("Error external signing"))
                                            {
                                                // SSL is checked unless an 802.1X workflow is
                                                // running.
                                                if (workingOn != "802" && cmdHandle == 0L && errorCounter < AppState.MaxErrors && lastCheck != lastContact)
                                                {
                                                    bMemorySSL = false;
                                                    workingChecks = true;
                                                    if (!CheckCert(rs, "SSL"))
                                                    {
                                                        SUS = "";
                                                        if (commandPath != "" && cmdHandle == 0L && errorCounter < AppState.MaxErrors && !cStatus.ToLower().Contains("wait "))
                                                        {
                                                            int elements = int.Parse(IniHelper.GetINISetting(commandPath, "SSLWorkflow", "Elements", "0"));
                                                            // A workflow exists when Elements is positive and
                                                            // the position has not passed it.
                                                            if (elements > 0 && (actualCmdNo <= elements || (actualCmdNo == elements && errorCounter > 0)))
                                                            {
                                                                // The position advances only after a clean step: a
                                                                // retry (errorCounter > 0) or a 'waiting' row
                                                                // re-runs the same step number. Deferred Status 8
                                                                // rows keep their position and only refresh
                                                                // LastContact.
                                                                if (errorCounter == 0 && cStatus != "waiting" && actualCmdNo < elements)
                                                                {
                                                                    if (status != 8)
                                                                    {
                                                                        actualCmdNo++;
                                                                        SUSAdd(ref SUS, "ActualCommandNo=" + actualCmdNo);
                                                                    }
                                                                    else
                                                                    {
                                                                        SUSAdd(ref SUS, "LastContact", DateHelper.IntNow);
                                                                    }
                                                                }
                                                                workflowCommand = IniHelper.GetINISetting(commandPath, "SSLWorkflow", actualCmdNo.ToString(), "");
                                                                // An 'end' entry finishes the workflow: step state
                                                                // and counters are cleared and Status becomes 7.
                                                                if (workflowCommand.ToLower().Contains("end"))
                                                                {
                                                                    Logger.Write("Ended SSL certificate enrollment for device '" + cn + "'.", false);
                                                                    SUSAdd(ref SUS, "ActualCommand=''");
                                                                    SUSAdd(ref SUS, "ActualCommandNo=0");
                                                                    SUSAdd(ref SUS, "WorkingOn=''");
                                                                    SUSAdd(ref SUS, "CommandStatus=''");
                                                                    SUSAdd(ref SUS, "CommandHandle=0");
                                                                    SUSAdd(ref SUS, "ErrorCounter=0");
                                                                    SUSAdd(ref SUS, "LMErrorCounter=0");
                                                                    SUSAdd(ref SUS, "ErrorTime=null");
                                                                    SUSAdd(ref SUS, "Status=7");
                                                                }
                                                                else
                                                                {
                                                                    SUSAdd(ref SUS, "Status=5");
                                                                    SUSAdd(ref SUS, "WorkingOn='SSL'");
                                                                    workingOn = "SSL";
                                                                    if (workflowCommand == "")
                                                                    {
                                                                        workflowCommand = IniHelper.GetINISetting(commandPath, "SSLWorkflow", actualCmdNo.ToString(), "");
                                                                        if (workflowCommand != "")
                                                                        {
                                                                            Logger.Write("Fixed wrong command entry for device '" + cn + "'.", false);
                                                                        }
                                                                    }
                                                                    // cmdHandle becomes non-zero for launched helpers
                                                                    // and for finished in-process steps, which blocks
                                                                    // the 802.1X branch and the final status update in
                                                                    // this pass.
                                                                    cmdHandle = StartCommand(rs, cn, workflowCommand, commandPath, "SSL");
                                                                    if (cmdHandle != 0L)
                                                                    {
                                                                        // ManualInstall (return value 2) has already written
                                                                        // Status 7 and Auto=0; dropping SUS keeps the
                                                                        // Status=5 above from overwriting them.
                                                                        if (cmdHandle == 2L)
                                                                        {
                                                                            SUS = "";
                                                                        }
                                                                        Logger.Write("Started SSL certificate enrollment task " + actualCmdNo + "." + errorCounter + "/" + elements + " for device '" + cn + "':", false);
                                                                        if (actualCmdNo == 1)
                                                                        {
                                                                            SysLog(AppState.SysLogStartedEnrollment, "SYNEBEX started SSL certificate enrollment for device '" + cn + "'.");
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else if (cStatus != "waiting")
                                                            {
                                                                // No workflow can run, so the failed check is
                                                                // recorded as done for this read-out instead of
                                                                // being repeated every tick.
                                                                SUSAdd(ref SUS, "LastSSLCertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                            }
                                                        }
                                                        if (SUS != "")
                                                        {
                                                            DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bMemorySSL = true;
                                                    }
                                                }
                                                // 802.1X is checked unless an SSL workflow is
                                                // running or the SSL branch already started
                                                // something.
                                                if (workingOn != "SSL" && cmdHandle == 0L && errorCounter < AppState.MaxErrors && last802 != lastContact)
                                                {
                                                    bMemory802 = false;
                                                    workingChecks = true;
                                                    if (!CheckCert(rs, "8021X"))
                                                    {
                                                        SUS = "";
                                                        if (commandPath != "" && cmdHandle == 0L && errorCounter < AppState.MaxErrors && !cStatus.ToLower().Contains("wait "))
                                                        {
                                                            int elements = int.Parse(IniHelper.GetINISetting(commandPath, "8021XWorkflow", "Elements", "0"));
                                                            if (elements > 0 && (actualCmdNo <= elements || (actualCmdNo == elements && errorCounter > 0)))
                                                            {
                                                                // Same advance rule as for SSL, but without the
                                                                // Status 8 exception.
                                                                if (errorCounter == 0 && cStatus != "waiting" && actualCmdNo < elements)
                                                                {
                                                                    actualCmdNo++;
                                                                    SUSAdd(ref SUS, "ActualCommandNo=" + actualCmdNo);
                                                                }
                                                                workflowCommand = IniHelper.GetINISetting(commandPath, "8021XWorkflow", actualCmdNo.ToString(), "");
                                                                if (workflowCommand.ToLower().Contains("end"))
                                                                {
                                                                    Logger.Write("Ended 802.1X certificate enrollment for device '" + cn + "'.", false);
                                                                    SUSAdd(ref SUS, "ActualCommand=''");
                                                                    SUSAdd(ref SUS, "ActualCommandNo=0");
                                                                    SUSAdd(ref SUS, "CommandStatus=''");
                                                                    SUSAdd(ref SUS, "CommandHandle=0");
                                                                    SUSAdd(ref SUS, "ErrorCounter=0");
                                                                    SUSAdd(ref SUS, "LMErrorCounter=0");
                                                                    SUSAdd(ref SUS, "ErrorTime=null");
                                                                    SUSAdd(ref SUS, "Status=7");
                                                                }
                                                                else
                                                                {
                                                                    SUSAdd(ref SUS, "Status=5");
                                                                    SUSAdd(ref SUS, "WorkingOn='802'");
                                                                    workingOn = "802";
                                                                    if (workflowCommand == "")
                                                                    {
                                                                        workflowCommand = IniHelper.GetINISetting(commandPath, "8021XWorkflow", actualCmdNo.ToString(), "");
                                                                        if (workflowCommand != "")
                                                                        {
                                                                            Logger.Write("Fixed wrong command entry for device '" + cn + "'.", false);
                                                                        }
                                                                    }
                                                                    cmdHandle = StartCommand(rs, cn, workflowCommand, commandPath, "8021X");
                                                                    if (cmdHandle != 0L)
                                                                    {
                                                                        Logger.Write("Started 802.1X certificate enrollment task " + actualCmdNo + "." + errorCounter + "/" + elements + " for device '" + cn + "':", false);
                                                                        if (actualCmdNo == 1)
                                                                        {
                                                                            SysLog(AppState.SysLogStartedEnrollment, "SYNEBEX started 802.1X certificate enrollment for device '" + cn + "'.");
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else if (cStatus != "waiting")
                                                            {
                                                                SUSAdd(ref SUS, "Last802CertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                            }
                                                        }
                                                        if (SUS != "")
                                                        {
                                                            DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bMemory802 = true;
                                                    }
                                                }
                                            }
                                            // When the checks ran without starting a step, their
                                            // combined result sets the status: both pass gives 1,
                                            // both fail gives 3 and one pass gives 2. Check dates
                                            // are recorded with each status change, and a change
                                            // from 5 to 1 is sent as a successful enrollment to
                                            // syslog.
                                            if (workingChecks && cmdHandle == 0L && !cStatus.ToLower().Contains("wait") && workflowCommand == "")
                                            {
                                                SUS = "";
                                                if (bMemorySSL && bMemory802)
                                                {
                                                    Logger.Write("Positive SSL and 802.1X certificate check for device '" + cn + "'.", false);
                                                    if (status != 1)
                                                    {
                                                        SUSAdd(ref SUS, "Status=1");
                                                        if (status == 5)
                                                        {
                                                            SysLog(AppState.SysLogSuccessfulEnrollment, "SYNEBEX sucessfully finished certificate enrollment for device '" + cn + "'.");
                                                        }
                                                    }
                                                    SUSAdd(ref SUS, "LastSSLCertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    SUSAdd(ref SUS, "Last802CertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                }
                                                else if (!bMemorySSL && !bMemory802 && status != 3)
                                                {
                                                    SUSAdd(ref SUS, "Status=3");
                                                    SUSAdd(ref SUS, "LastSSLCertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    SUSAdd(ref SUS, "Last802CertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                }
                                                else if (bMemorySSL && status != 2)
                                                {
                                                    SUSAdd(ref SUS, "Status=2");
                                                    Logger.Write("Positive SSL certificate check for device '" + cn + "'.", false);
                                                    SUSAdd(ref SUS, "LastSSLCertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                }
                                                else if (bMemory802 && status != 2)
                                                {
                                                    SUSAdd(ref SUS, "Status=2");
                                                    Logger.Write("Positive 802.1X certificate check for device '" + cn + "'.", false);
                                                    SUSAdd(ref SUS, "Last802CertCheck", DateHelper.ConvertXToIntDate(lastContact, "-", true));
                                                    DbExecute("UPDATE LCMDevices SET " + SUS + " WHERE DeviceID=" + DeviceID);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The row is re-read after all updates to decide whether the service
                            // still has work. Deferred rows do not count; otherwise a row counts
                            // when it has a step or position and is not at Status 6, or when it is
                            // at Status 0, since && binds tighter than ||.
                            using (SQLiteCommand cmdAfterUpdate = new SQLiteCommand("SELECT * FROM LCMDevices WHERE DeviceID = " + DeviceID, AppState.Conn))
                            {
                                using (SQLiteDataReader rs2 = cmdAfterUpdate.ExecuteReader())
                                {
                                    if (rs2.Read() && !Utils.CheckNull(rs2["NextTimeTask"], false))
                                    {
                                        string actualCommandAfterUpdate = Utils.CheckNull(rs2["ActualCommand"], "");
                                        int actualCmdNoAfterUpdate = Utils.CheckNull(rs2["ActualCommandNo"], 0);
                                        int statusAfterUpdate = Utils.CheckNull(rs2["Status"], 0);
                                        if ((actualCommandAfterUpdate != "" || actualCmdNoAfterUpdate > 0) && statusAfterUpdate != 6 || statusAfterUpdate == 0)
                                        {
                                            activeTasksExist = true;
                                        }
                                    }
                                }
                            }
                            Application.DoEvents();
                        }
                    }
                }
                // With nothing left to do, the service stops itself, logging how many rows were
                // skipped because of delivery dates.
                if (!activeTasksExist)
                {
                    if (skippedDelivery > 0)
                    {
                        Logger.Write("Excluded devices with delivery date: " + skippedDelivery, false);
                    }
                    Logger.Write("No more tasks to do. Stopping service.", false);
                    SysLog(AppState.SysLogStartStopService, "SYNEBEX service stopped.");
                    CloseAutomatically();
                }
            }
            catch (Exception ex2)
            {
                Logger.Write("Stopping service due to service error: " + ex2.Message, false);
                // For this HResult the partly built SET list is logged to help locate the failing
                // UPDATE.
                if (ex2.HResult == -2147467259)
                {
                    Logger.Write("DB error. SUS=" + SUS, false);
                }
                SysLog(AppState.SysLogServiceError, "Error in SYNEBEX: " + ex2.Message);
                CloseAutomatically();
            }
            finally
            {
                // The guard is released in finally, so an exception cannot block all later ticks.
                _serviceTickRunning = false;
            }
        }

        /// <summary>
        /// Loads the external signing account for the duration of one signing run and
        /// clears it again afterwards.
        /// </summary>
        private string SignExternal(string callingCommand, string cn, string hostname, string certType, string workflowFile = "", string workflowType = "")
        {
            try
            {
                // SigningAccount.Current is shared state read by ShellHelper.Execute,
                // ExecutePsCommand and the Windows-authentication handlers. The finally block
                // resets it, so no later call runs under this account.
                SigningAccount.Current = SigningAccount.Load();
            }
            catch (Exception e)
            {
                Logger.Write("Could not load the external signing account: " + e.Message, false);
                return "Error";
            }
            if (SigningAccount.Current != null)
            {
                Logger.Write("Using external signing account '" + SigningAccount.Current.DisplayName + "'.", false);
            }
            try
            {
                return SignExternalCore(callingCommand, cn, hostname, certType, workflowFile, workflowType);
            }
            finally
            {
                SigningAccount.Current = null;
            }
        }

        /// <summary>
        /// Signs the device CSR through an external source and returns 'Success:&lt;id&gt;',
        /// 'Pending:&lt;id&gt;', 'Denied:&lt;id&gt;' or 'Error'. The definition comes from
        /// LCMCommands/&lt;name&gt;.txt for 'SignExternal:&lt;name&gt;', or, without ':', from the
        /// workflow file in sections prefixed with SSL or 8021X. There are three modes: SCEP, up to
        /// three API calls in a shell or PowerShell, and certreq-style sign, policy and retrieve
        /// commands. Success is judged by &lt;base&gt;.cer appearing in LCMCertificates.
        /// </summary>
        private string SignExternalCore(string callingCommand, string cn, string hostname, string certType, string workflowFile, string workflowType)
        {
            int idx = cn.IndexOf(".");
            // Host label for the {CN} tag: 'printer01.corp' gives 'printer01'.
            string hostname2 = ((idx > 0) ? cn.Substring(0, idx) : cn);
            string add = GetCertNameAdd(callingCommand);
            // 'SignExternal:ca1-A' gives add 'A' and command 'SignExternal:ca1', so the definition
            // file is LCMCommands/ca1.txt.
            string command = (callingCommand.Contains("-") ? callingCommand.Substring(0, callingCommand.IndexOf("-")) : callingCommand);
            string commandDir = Path.Combine(Application.StartupPath, "LCMCommands");
            idx = command.IndexOf(":");
            // Without ':', the definition is embedded in the workflow file.
            bool embedded = idx < 0;
            string path;
            string section = "";
            if (embedded)
            {
                // the signing definition is read from the workflow file, in sections prefixed with the workflow type
                path = workflowFile;
                if (path == null || path == "" || !File.Exists(path))
                {
                    Logger.Write("Workflow file for embedded external signing not found.", false);
                    return "Error";
                }
                if (workflowType != "SSL" && workflowType != "8021X")
                {
                    Logger.Write("Workflow type (SSL/8021X) for embedded external signing unknown.", false);
                    return "Error";
                }
                section = workflowType;
            }
            else
            {
                path = Path.Combine(commandDir, command.Substring(idx + 1) + ".txt");
                if (!File.Exists(path))
                {
                    Logger.Write("External signing command file not found.", false);
                    return "Error";
                }
            }
            bool bScep;
            bool bApi;
            if (embedded)
            {
                // SCEP takes precedence over API, API over the certreq commands
                bScep = IniHelper.GetINISetting(path, section + "SCEP", "OperationURL", "") != "";
                bApi = !bScep && (IniHelper.GetINISetting(path, section + "APICall_1", "Command", "") != "" || IniHelper.GetINISetting(path, section + "APICall_1", "PSCommand", "") != "");
                Logger.Write("Using embedded " + (bScep ? "SCEP" : (bApi ? "API" : "certreq")) + " signing definition (" + section + ") from '" + System.IO.Path.GetFileName(path) + "'.", false);
            }
            else
            {
                // For command files the mode follows the lowercased path: 'scep' selects SCEP,
                // else 'api' selects the API mode, else certreq.
                bScep = path.ToLower().Contains("scep");
                bApi = !bScep && path.ToLower().Contains("api");
            }
            string certPath = Path.Combine(Application.StartupPath, "LCMCertificates");
            string file = CreateCertFileName(cn, add, "csr");
            string file2 = CreateCertFileName(cn, add, "cer");
            // ExternalSigningTimeOut is in seconds; values above 100 fall back to 10.
            int timeOut = IniHelper.GetMyINISettingInt("Settings", "ExternalSigningTimeOut", 10);
            if (timeOut > 100)
            {
                Logger.Write($"Timeout parameter too large: {timeOut} s. Setting to default 10s.", false);
                timeOut = 10;
            }
            string reqId = "";
            if (bScep)
            {
                // SCEP writes the issued certificate to <file2> itself; no request ID is returned.
                if (!SignScep(path, cn, hostname, add, file, file2, timeOut, section))
                {
                    return "Error";
                }
            }
            else if (bApi)
            {
                string answer1 = "";
                string answer2 = "";
                string answer3 = "";
                // Calls APICall_1 to APICall_3 run in order and a missing call is skipped. Later
                // calls can use {CALLANSWER1..3} values extracted from earlier answers.
                for (int i = 1; i <= 3; i++)
                {
                    bool callIsPs = false;
                    string callCommand = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "Command", "");
                    if (callCommand == "")
                    {
                        // PSCommand is used only when Command is empty, and it marks the call for
                        // in-process PowerShell.
                        callCommand = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "PSCommand", "");
                        if (callCommand != "")
                        {
                            callIsPs = true;
                        }
                    }
                    // A WaitAfter above 100 seconds falls back to 0.
                    int waitAfter = IniHelper.GetINISettingInt(path, $"{section}APICall_{i}", "WaitAfter", 0);
                    if (waitAfter > 100)
                    {
                        Logger.Write($"WaitAfter parameter too large: {waitAfter} s. Setting to default 0s.", false);
                        waitAfter = 0;
                    }
                    if (callCommand == "")
                    {
                        continue;
                    }
                    bool reauthDone = false;
                    while (true)
                    {
                        // CertificateLineFeed 'crlf' joins the CSR lines with CRLF; any other
                        // value is used literally, and an empty one joins them without separators.
                        string lineFeed = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "CertificateLineFeed", "");
                        if (lineFeed.ToLower() == "crlf")
                        {
                            lineFeed = "\r\n";
                        }
                        string csrPath = System.IO.Path.Combine(certPath, file);
                        // The CSR is re-read on every pass, so a retry after reauthentication uses
                        // the same file.
                        if (!File.Exists(csrPath))
                        {
                            Logger.Write("Could not find CSR file: " + csrPath, false);
                            return "Error";
                        }
                        StringBuilder csrSb = new StringBuilder();
                        string[] csrLines = File.ReadAllLines(csrPath);
                        foreach (string csrLine in csrLines)
                        {
                            if (csrLine != "")
                            {
                                string convertedLine = csrLine.Replace("\n", lineFeed);
                                csrSb.Append(convertedLine + lineFeed);
                            }
                        }
                        string csrString = csrSb.ToString();
                        string successContains = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "SuccessContains", "");
                        string authErrorContains = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "AuthErrorContains", "unauthorized");
                        // Answers from earlier calls are substituted first, both in the command
                        // and in SuccessContains.
                        successContains = ResolveCallAnswers(successContains, answer1, answer2, answer3);
                        callCommand = ResolveCallAnswers(callCommand, answer1, answer2, answer3);
                        // Tags available: the CSR file and target certificate paths, the CSR text
                        // raw, base64-encoded or without markers, the simple SAN list, the host
                        // label, the full common name and the resolved IP.
                        callCommand = callCommand.Replace("{CSRFILENAME}", csrPath).Replace("{CERTFILENAME}", System.IO.Path.Combine(certPath, file2)).Replace("{CSR}", csrString)
                            .Replace("{BASE64ENCODE(CSR)}", Base64Helper.EncodeString(csrString))
                            .Replace("{STRIP(CSR)}", StripCSR(csrString))
                            .Replace("{SANS}", GenerateSANs(cn, hostname, true))
                            .Replace("{CN}", hostname2)
                            .Replace("{FQDN}", cn)
                            .Replace("{IP}", GetIP(cn));
                        // The logged copy keeps the password and token tags masked; only the
                        // executed command receives the decrypted secrets.
                        string shCommandLog = callCommand.Replace("{APIPASSWORD}", "***********").Replace("{APIPASSWORD2}", "***********").Replace("{APITOKEN}", "***********");
                        Logger.Write((callIsPs ? "Raising external API signing in PowerShell: " : "Raising external API signing in shell: ") + shCommandLog, false);
                        string shCommand = callCommand.Replace("{APIPASSWORD}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass", ""), "ENCRYPTION_KEY_PLACEHOLDER")).Replace("{APIPASSWORD2}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass2", ""), "ENCRYPTION_KEY_PLACEHOLDER")).Replace("{APITOKEN}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIToken", ""), "ENCRYPTION_KEY_PLACEHOLDER"));
                        string callResult;
                        if (callIsPs)
                        {
                            callResult = ExecutePsCommand(shCommand, path, timeOut);
                        }
                        else
                        {
                            callResult = ShellHelper.Execute(shCommand, timeOut * 1000, waitForExitAsync: false, hideWindow: true, SigningAccount.Current);
                        }
                        string certFilePath = System.IO.Path.Combine(certPath, file2);
                        // With no direct output and WaitAfter set, the loop polls up to WaitAfter
                        // seconds for a certificate the call writes itself; otherwise the do-while
                        // checks the file exactly once.
                        DateTime breakTime = string.IsNullOrEmpty(callResult) && waitAfter > 0 ? DateTime.Now.AddSeconds(waitAfter) : DateTime.Now;
                        if (string.IsNullOrEmpty(callResult) && waitAfter > 0)
                        {
                            Logger.Write($"Waiting {waitAfter}s for file...", false);
                        }
                        do
                        {
                            // A valid PEM file at the target ends signing at once with 'Success'
                            // and no request id, skipping any further calls.
                            if (File.Exists(certFilePath) && CheckCertFile(certFilePath))
                            {
                                Logger.Write("External API signing successful.", false);
                                return "Success";
                            }
                            Thread.Sleep(100);
                        }
                        while (DateTime.Now < breakTime);
                        if (File.Exists(certFilePath) && !CheckCertFile(certFilePath))
                        {
                            Logger.Write("Error in received certificate. Please check file: " + certFilePath, false);
                            return "Error";
                        }
                        if (string.IsNullOrEmpty(callResult))
                        {
                            Logger.Write("Got no answer from web request.", false);
                            return "Error";
                        }
                        // Output parts are joined again without the ';' separators before matching
                        // and JSON extraction.
                        string answer = string.Join("", callResult.Split(new char[] { ';' }));
                        string[] resultLines = callResult.Split(new char[] { ';' });
                        foreach (string resultLine in resultLines)
                        {
                            Logger.Write("External signing: " + resultLine, false);
                        }
                        // An empty SuccessContains matches any answer.
                        if (answer.Contains(successContains))
                        {
                            Logger.Write($"API sign {i} successful.", false);
                            reauthDone = false;
                            // Each configured CallAnswerN is re-extracted from this answer for the
                            // following calls.
                            answer1 = ExtractCallAnswer(path, $"{section}APICall_{i}", "CallAnswer1", answer, answer1);
                            answer2 = ExtractCallAnswer(path, $"{section}APICall_{i}", "CallAnswer2", answer, answer2);
                            answer3 = ExtractCallAnswer(path, $"{section}APICall_{i}", "CallAnswer3", answer, answer3);
                            // A CertificateTag makes the certificate come from the answer itself
                            // and be written to the target file.
                            string certTagRaw = IniHelper.GetINISetting(path, $"{section}APICall_{i}", "CertificateTag", "");
                            if (certTagRaw != "")
                            {
                                string certPayload = ExtractCertificate(certTagRaw, answer);
                                if (certPayload != "")
                                {
                                    File.WriteAllText(certFilePath, certPayload);
                                    Logger.Write("Certificate from API written to disc.", false);
                                }
                                else
                                {
                                    Logger.Write("Certificate not in API answer.", false);
                                }
                            }
                            break;
                        }
                        // Without success, only an answer containing AuthErrorContains (default
                        // 'unauthorized', ignoring case) leads to a reauthentication and a retry
                        // of the same call; anything else fails.
                        if (string.IsNullOrEmpty(authErrorContains) || !answer.ToLower().Contains(authErrorContains.ToLower()))
                        {
                            Logger.Write("Content for success not found.", false);
                            return "Error";
                        }
                        // At most one reauthentication is tried per call.
                        if (reauthDone)
                        {
                            Logger.Write("Authentication error after reauthentication.", false);
                            return "Error";
                        }
                        Logger.Write("Authentication error. Trying reauthentication ...", false);
                        if (!ApiReauthentication(path, timeOut, section))
                        {
                            return "Error";
                        }
                        Logger.Write("Trying last API call again...", false);
                        // The call is rebuilt from its ini entry, and the next loop pass
                        // re-applies all tags, including the token ApiReauthentication has just
                        // saved.
                        callCommand = callIsPs ? IniHelper.GetINISetting(path, $"{section}APICall_{i}", "PSCommand", "") : IniHelper.GetINISetting(path, $"{section}APICall_{i}", "Command", "");
                        reauthDone = true;
                    }
                    // WaitAfter also pauses after a successful call, before the next one starts.
                    if (waitAfter > 0)
                    {
                        Logger.Write($"Waiting {waitAfter}s...", false);
                        Utils.Wait(waitAfter);
                    }
                }
            }
            else
            {
                string signCommand;
                string prepareCommand;
                string retrieveCommand;

                // certreq mode: the sign, policy (re-sign) and retrieve commands come from the
                // SignExternal section or from the first three lines of the command file.
                if (embedded)
                {
                    signCommand = IniHelper.GetINISetting(path, section + "SignExternal", "SignCommand", "");
                    prepareCommand = IniHelper.GetINISetting(path, section + "SignExternal", "PolicyCommand", "");
                    retrieveCommand = IniHelper.GetINISetting(path, section + "SignExternal", "RetrieveCommand", "");
                }
                else
                {
                    string[] commandLines = File.ReadAllLines(path);
                    signCommand = ((commandLines.Length != 0) ? commandLines[0] : "");
                    prepareCommand = ((commandLines.Length > 1) ? commandLines[1] : "");
                    retrieveCommand = ((commandLines.Length > 2) ? commandLines[2] : "");
                }

                string useCN = file;
                bool pending = false;
                bool denied = false;
                // A CommandStatus containing 'Approval', passed in as certType, means this is the
                // retrieval of a pending request rather than a new submission.
                if (!certType.Contains("Approval"))
                {
                    if (signCommand == "")
                    {
                        Logger.Write("Could not load command for external signing.", false);
                        return "Error";
                    }
                    // With AppendSANs=2 the CSR is first re-signed into Temp.csr with a policy.inf
                    // carrying the SANs, and Temp.csr is then submitted instead.
                    if (IniHelper.GetMyINISetting("SANs", "AppendSANs", "0") == "2")
                    {
                        if (prepareCommand == "")
                        {
                            Logger.Write("Could not load resign command for external signing.", false);
                            return "Error";
                        }
                        string temp = Path.Combine(certPath, "Temp.csr");
                        string sANs = GenerateSANs(cn, hostname);
                        CreatePolicyInf(sANs, certPath);
                        if (File.Exists(temp))
                        {
                            File.Delete(temp);
                        }
                        prepareCommand = prepareCommand.Replace("{FILENAMECSR}", Path.Combine(certPath, file))
                                                      .Replace("{TEMP.CSR}", temp)
                                                      .Replace("{POLICY.INF}", Path.Combine(certPath, "policy.inf"));
                        Logger.Write("Raising external resigning: " + prepareCommand, false);
                        string[] prepareOutput = ShellHelper.Execute(prepareCommand, timeOut * 1000, waitForExitAsync: false, hideWindow: true, SigningAccount.Current).Split(new char[] { ';' });
                        // The full timeout is waited after the re-sign command before Temp.csr is
                        // checked.
                        Utils.Wait(timeOut);
                        foreach (string preparationLog in prepareOutput)
                        {
                            Logger.Write("External ReSigning: " + preparationLog, false);
                        }
                        if (!File.Exists(temp))
                        {
                            return "Error";
                        }
                        useCN = "Temp.csr";
                    }
                    signCommand = signCommand.Replace("{FILENAMECSR}", Path.Combine(certPath, useCN))
                                             .Replace("{FILENAMECERT}", Path.Combine(certPath, file2));
                    // SANs are added after the file tags and before the secrets, so the logged
                    // command shows them.
                    signCommand = AddSANs(signCommand, cn, hostname);
                    string shCommandLog = signCommand.Replace("{APIPASSWORD}", "***********").Replace("{APIPASSWORD2}", "***********");
                    signCommand = signCommand.Replace("{APIPASSWORD}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass", ""), "ENCRYPTION_KEY_PLACEHOLDER")).Replace("{APIPASSWORD2}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass2", ""), "ENCRYPTION_KEY_PLACEHOLDER"));
                    Logger.Write("Raising external signing: " + shCommandLog, false);
                    string[] outputs = ShellHelper.Execute(signCommand, timeOut * 1000, waitForExitAsync: false, hideWindow: true, SigningAccount.Current).Split(new char[] { ';' });
                    foreach (string output in outputs)
                    {
                        Logger.Write("External signing: " + output, false);
                        string lowerOutput = output.ToLower();
                        // Pending, denied and request-id lines are recognised in English and
                        // German output; a line 'RequestId: "57"' yields 57.
                        if (lowerOutput.Contains("request is pending") || lowerOutput.Contains("ausstehende zertifikatanforderung"))
                        {
                            pending = true;
                        }
                        if (output.Contains("Denied") || output.Contains("abgelehnt"))
                        {
                            denied = true;
                        }
                        if (output.Contains("RequestId") || output.Contains("Anforderungs-ID"))
                        {
                            string[] outputRID = output.Split(new char[] { ':' });
                            if (outputRID.Length > 1)
                            {
                                reqId = outputRID[1].Replace("\"", "").Trim();
                            }
                        }
                    }
                }
                else
                {
                    // 'Approval pending. ID:57' yields request id 57 for the {ID} tag.
                    string[] parts = certType.Split(new char[] { ':' });
                    reqId = ((parts.Length > 1) ? parts[1] : "");
                    if (retrieveCommand == "")
                    {
                        Logger.Write("Could not load command for external signing retrieval.", false);
                        return "Error";
                    }
                    retrieveCommand = retrieveCommand.Replace("{FILENAMECERT}", Path.Combine(certPath, file2))
                                                     .Replace("{ID}", reqId);
                    Logger.Write("Raising external signing retrieval: " + retrieveCommand, false);
                    string[] outputs = ShellHelper.Execute(retrieveCommand, timeOut * 1000, waitForExitAsync: false, hideWindow: true, SigningAccount.Current).Split(new char[] { ';' });
                    foreach (string output in outputs)
                    {
                        Logger.Write("External signing: " + output, false);
                        if (output.ToLower().Contains("request is pending") || output.ToLower().Contains("ausstehende zertifikatanforderung"))
                        {
                            pending = true;
                        }
                        if (output.Contains("Denied") || output.Contains("abgelehnt"))
                        {
                            denied = true;
                        }
                    }
                }
                // Pending takes precedence over denied when both appear.
                if (pending)
                {
                    Logger.Write("Certificate approval is pending for RequestID " + reqId + ".", false);
                    return "Pending:" + reqId;
                }
                if (denied)
                {
                    Logger.Write("Certificate approval was denied for RequestID " + reqId + ".", false);
                    return "Denied:" + reqId;
                }
            }
            // Final check for SCEP, for API calls that did not return early, and for certreq.
            // After 2 seconds <base>.cer must exist; then the CSR is deleted and 'Success:<id>' is
            // returned.
            Utils.Wait(2);
            if (System.IO.File.Exists(Path.Combine(certPath, file2)))
            {
                Logger.Write("External signing successful.", false);
                string csrPath2 = Path.Combine(certPath, file);
                if (File.Exists(csrPath2))
                {
                    File.Delete(csrPath2);
                }
                return "Success:" + reqId;
            }
            Logger.Write("Error in external signing: Certificate '" + file2 + "' not found.", false);
            return "Error";
        }

        /// <summary>
        /// Executes the given PowerShell command. Runs under the external signing account
        /// (Windows impersonation around the whole script) when one is active, otherwise
        /// directly on this thread.
        /// </summary>
        private string ExecutePsCommand(string psCommand, string signCommandFile, int timeoutSeconds)
        {
            try
            {
                // KeepPowerShellScript=1 writes the final script, after all tag replacements, to
                // Temp/LastPSCommand.ps1.
                if (IniHelper.GetMyINISetting("Development", "KeepPowerShellScript", "0") == "1")
                {
                    string dumpPath = Path.Combine(Application.StartupPath, "Temp", "LastPSCommand.ps1");
                    Directory.CreateDirectory(Path.GetDirectoryName(dumpPath));
                    File.WriteAllText(dumpPath, psCommand, Encoding.UTF8);
                    Logger.Write("PowerShell script written to: " + dumpPath, false);
                }
                SigningAccount account = SigningAccount.Current;
                if (account != null)
                {
                    return account.RunImpersonated(() => InvokePs(psCommand, true));
                }
                return InvokePs(psCommand, false);
            }
            catch (Exception e)
            {
                Logger.Write("PowerShell execution failed: " + e.Message, false);
                // A failure returns "", which callers treat as 'no answer'.
                return "";
            }
        }

        /// <summary>
        /// Runs the PowerShell script in-process and returns its output objects and error
        /// records joined by ';'. With <paramref name="onCurrentThread"/> the pipeline runs on
        /// the calling thread, so that an active impersonation applies to it.
        /// </summary>
        private static string InvokePs(string psCommand, bool onCurrentThread)
        {
            Runspace runspace = null;
            try
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    if (onCurrentThread)
                    {
                        // impersonation is thread-local — the pipeline must run on this thread
                        runspace = RunspaceFactory.CreateRunspace();
                        runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                        runspace.Open();
                        powerShell.Runspace = runspace;
                    }
                    powerShell.AddScript(psCommand);
                    // Output objects are joined with ';', skipping empty ones, then error records
                    // are appended the same way; outputs 'a' and 'b' plus one error give
                    // 'a;b;<error>'. The ';' matches the split done by the callers.
                    Collection<PSObject> collection = powerShell.Invoke();
                    StringBuilder sb = new StringBuilder();
                    foreach (PSObject pSObject in collection)
                    {
                        if (pSObject != null)
                        {
                            string text = pSObject.ToString();
                            if (text.Length > 0)
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append(';');
                                }
                                sb.Append(text);
                            }
                        }
                    }
                    if (powerShell.Streams.Error.Count > 0)
                    {
                        foreach (ErrorRecord errorRecord in powerShell.Streams.Error)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(';');
                            }
                            sb.Append(errorRecord.ToString());
                        }
                    }
                    return sb.ToString();
                }
            }
            finally
            {
                // The runspace created for current-thread execution is disposed here; the
                // PowerShell object is disposed by its using block.
                runspace?.Dispose();
            }
        }

        /// <summary>
        /// Runs the APIAuthenticationCall of the signing definition with {APIPASSWORD} filled in
        /// and checks SuccessContains. It then extracts a new token from the JSON answer under the
        /// key named by APIToken. The token is stored encrypted as APIToken in [OtherPasswords],
        /// where the API calls read it for {APITOKEN}. Lines containing the token key are left out
        /// of the log.
        /// </summary>
        private bool ApiReauthentication(string signCommandFile, int timeout, string sectionPrefix = "")
        {
            bool isPs = false;
            string callCommand = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "APIAuthenticationCall", "Command", "");
            if (callCommand == "")
            {
                callCommand = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "APIAuthenticationCall", "PSCommand", "");
                if (callCommand != "")
                {
                    isPs = true;
                }
            }
            if (callCommand == "")
            {
                Logger.Write("Could not find an API authentication call.", false);
                return false;
            }
            string successContains = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "APIAuthenticationCall", "SuccessContains", "");
            string apiTokenKey = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "APIAuthenticationCall", "APIToken", "");
            string shCommandLog = callCommand.Replace("{APIPASSWORD}", "***********");
            Logger.Write((isPs ? "Raising external API signing in PowerShell: " : "Raising external API signing in shell: ") + shCommandLog, false);
            string apiPass = Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass", ""), "ENCRYPTION_KEY_PLACEHOLDER");
            callCommand = callCommand.Replace("{APIPASSWORD}", apiPass);
            string callResult;
            if (isPs)
            {
                callResult = ExecutePsCommand(callCommand, signCommandFile, timeout);
            }
            else
            {
                callResult = ShellHelper.Execute(callCommand, timeout * 1000, waitForExitAsync: true, hideWindow: true, SigningAccount.Current);
            }
            if (string.IsNullOrEmpty(callResult))
            {
                Logger.Write("Got no answer from web request.", false);
                return false;
            }
            StringBuilder sb = new StringBuilder();
            foreach (string line in callResult.Split(new char[] { ';' }))
            {
                if (!line.ToLower().Contains(apiTokenKey.ToLower()))
                {
                    Logger.Write("Reauthentication: " + line, false);
                }
                sb.Append(line);
            }
            string answer = sb.ToString();
            // Nothing can be extracted without a token key. With an empty key no lines were logged
            // above either, because every line contains the empty string.
            if (apiTokenKey == "")
            {
                Logger.Write("API token could not be extracted. No API token key defined.", false);
                return false;
            }
            if (!answer.Contains(successContains))
            {
                return false;
            }
            string newApiToken = ExtractJSONPart(answer, apiTokenKey);
            if (newApiToken == "")
            {
                Logger.Write("API token could not be extracted. No API token found.", false);
                return false;
            }
            Logger.Write("API reauthentication successful.", false);
            IniHelper.SaveMyINISetting("OtherPasswords", "APIToken", Encryption.EncryptS(newApiToken, "ENCRYPTION_KEY_PLACEHOLDER"));
            return true;
        }

        /// <summary>
        /// Fills {CALLANSWER1..3} with the answers of earlier API calls.
        /// </summary>
        private static string ResolveCallAnswers(string s, string a1, string a2, string a3)
        {
            return s.Replace("{CALLANSWER1}", a1).Replace("{CALLANSWER2}", a2).Replace("{CALLANSWER3}", a3);
        }

        /// <summary>
        /// Without a CallAnswerN key the previous value is kept; with one, the value is
        /// re-extracted from this answer and may become empty.
        /// </summary>
        private string ExtractCallAnswer(string file, string section, string key, string answer, string current)
        {
            string json = IniHelper.GetINISetting(file, section, key, "");
            if (!(json != ""))
            {
                return current;
            }
            return ExtractJSONPart(answer, json);
        }

        /// <summary>
        /// CertificateTag names the JSON key, optionally inside parentheses with modifiers, e.g.
        /// 'Base64Decode(cert)' or 'WellFormat(cert)'. The quoted value is read with
        /// ExtractJSONPartStatic, base64-decoded and cut before a second begin marker if requested,
        /// and then optionally PEM-formatted by WellFormat.
        /// </summary>
        private static string ExtractCertificate(string certTagRaw, string answerString)
        {
            bool useBase64Decode = certTagRaw.Contains("Base64Decode");
            bool useWellFormat = certTagRaw.Contains("WellFormat");
            string jsonKey = certTagRaw;
            Match m = System.Text.RegularExpressions.Regex.Match(certTagRaw, @"\(([^)]+)\)");
            if (m.Success)
            {
                jsonKey = m.Groups[1].Value;
            }
            string content = ExtractJSONPartStatic(answerString, jsonKey);
            if (content == "")
            {
                return "";
            }
            if (useBase64Decode)
            {
                content = Base64Helper.DecodeString(content);
                // The begin marker is 27 characters long, so searching from index 28 skips a
                // marker at the start and finds the next certificate of a chain, which is then cut
                // off.
                int cut = content.IndexOf("-----BEGIN CERTIFICATE-----", 28);
                if (cut > 0)
                {
                    content = content.Substring(0, cut);
                }
            }
            if (useWellFormat)
            {
                content = WellFormat(content);
            }
            return content;
        }

        /// <summary>
        /// Reads the value after a PowerShell parameter name, optionally quoted and without spaces;
        /// '-Method Post' gives 'Post' for '-Method'. Returns defaultValue when the parameter is
        /// absent.
        /// </summary>
        private static string ExtractPsParam(string cmd, string param, string defaultValue)
        {
            Match m = System.Text.RegularExpressions.Regex.Match(cmd, System.Text.RegularExpressions.Regex.Escape(param) + @"\s+[""']?([^""'\s]+)[""']?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : defaultValue;
        }

        /// <summary>
        /// Returns the -Body argument in single quotes, else in double quotes, else ""; the quoted
        /// text cannot contain its own quote character.
        /// </summary>
        private static string ExtractPsBody(string cmd)
        {
            Match m = System.Text.RegularExpressions.Regex.Match(cmd, @"-Body\s+'([^']+)'",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return m.Groups[1].Value;
            }
            m = System.Text.RegularExpressions.Regex.Match(cmd, @"-Body\s+""([^""]+)""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Parses '-Headers @{Name = "value"; …}' into a dictionary that ignores key case; names
        /// must be word characters and values must be quoted.
        /// </summary>
        private static Dictionary<string, string> ExtractPsHeaders(string cmd)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Match m = System.Text.RegularExpressions.Regex.Match(cmd, @"-Headers\s+@\{([^}]+)\}",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return headers;
            }
            foreach (Match hm in System.Text.RegularExpressions.Regex.Matches(m.Groups[1].Value, @"(\w+)\s*=\s*[""']([^""']+)[""']"))
            {
                headers[hm.Groups[1].Value] = hm.Groups[2].Value;
            }
            return headers;
        }

        /// <summary>
        /// Regex variant of ExtractJSONPart for quoted string values only, allowing whitespace
        /// around the colon. JSON escapes such as \n stay literal in the result, and WellFormat
        /// later removes them.
        /// </summary>
        private static string ExtractJSONPartStatic(string json, string key)
        {
            Match m = System.Text.RegularExpressions.Regex.Match(json, @"""" + System.Text.RegularExpressions.Regex.Escape(key) + @"""\s*:\s*""([^""]+)""");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Signs the device CSR through a NDES/SCEP endpoint.
        ///
        /// Flow:
        ///  1. Get the challenge password — either from the <c>FixedChallenge</c> setting or
        ///     from the NDES admin password page (<c>AdminURL</c>).
        ///  2. Create a new PKCS#10 CSR with the device key that carries the SANs and the
        ///     challenge password (openssl <c>[req]</c>, <c>attributes = req_attributes</c>).
        ///  3. Create a transient self-signed SCEP identity certificate from the same key.
        ///  4. Fetch the CA/RA certificates, wrap the CSR in CMS EnvelopedData/SignedData and
        ///     send it to <c>OperationURL</c> (<c>operation=PKIOperation</c>).
        ///
        /// On success the issued certificate is written to <paramref name="certFilename"/> as PEM,
        /// so the rest of the workflow (installation, conversions, cleanup) is unchanged.
        /// </summary>
        /// <param name="signCommandFile">Command (*.txt) or workflow file (*.mlc) containing the signing definition.</param>
        /// <param name="cn">Common name of the device.</param>
        /// <param name="hostname">Hostname of the device.</param>
        /// <param name="certNameAdd">Additional certificate name part, used for the CSR/key file names.</param>
        /// <param name="csrFilename">File name (inside LCMCertificates) of the CSR to sign.</param>
        /// <param name="certFilename">File name (inside LCMCertificates) the issued PEM certificate is written to.</param>
        /// <param name="timeout">Timeout in seconds for HTTP requests and openssl calls.</param>
        /// <returns>true on success.</returns>
        private bool SignScep(string signCommandFile, string cn, string hostname, string certNameAdd,
            string csrFilename, string certFilename, int timeout, string sectionPrefix = "")
        {
            // ------------------------------------------------------------------ config
            string adminUrl = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "AdminURL", "");
            string operationUrl = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "OperationURL", "");
            string digestAlgName = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "DigestAlgorithm", "SHA256").ToUpperInvariant();
            string contentEncName = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "ContentEncryptionAlgorithm", "3DES").ToUpperInvariant();
            string fixedChallenge = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "FixedChallenge", "");
            bool useWindowsAuthAdmin = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "UseWindowsAuthForAdminPage", "0") == "1";
            bool useWindowsAuthOperation = IniHelper.GetINISetting(signCommandFile, sectionPrefix + "SCEP", "UseWindowsAuthForOperation", "0") == "1";
            // A FixedChallenge makes AdminURL optional.
            bool challengeIsStatic = !string.IsNullOrWhiteSpace(fixedChallenge);

            if (operationUrl == "")
            {
                Logger.Write("SCEP signing: OperationURL not configured in command file.", false);
                return false;
            }
            if (adminUrl == "" && !challengeIsStatic)
            {
                Logger.Write("SCEP signing: AdminURL not configured in command file.", false);
                return false;
            }

            string csrAbsPath = System.IO.Path.Combine(CertPath, csrFilename);
            if (!System.IO.File.Exists(csrAbsPath))
            {
                Logger.Write("SCEP signing: CSR file not found: " + csrAbsPath, false);
                return false;
            }

            // All temporary files share the CSR's base name and are deleted in finally whatever
            // the outcome.
            string baseName = System.IO.Path.GetFileNameWithoutExtension(csrFilename);
            string newCsrAbsPath = System.IO.Path.Combine(CertPath, baseName + "_scep.csr");
            string newDerAbsPath = System.IO.Path.Combine(CertPath, baseName + "_scep.der");
            string confPath      = System.IO.Path.Combine(CertPath, baseName + "_scepreq.conf");
            string identityPemAbs = System.IO.Path.Combine(CertPath, baseName + "_scepid.pem");
            string identityPfxAbs = System.IO.Path.Combine(CertPath, baseName + "_scepid.pfx");

            X509Certificate2 signingIdentity = null;

            try
            {
                // -------------------------------------------------------------- step 1: challenge
                string challengePassword = ScepResolveChallengePassword(fixedChallenge, adminUrl, useWindowsAuthAdmin, timeout);
                if (string.IsNullOrEmpty(challengePassword))
                {
                    Logger.Write(
                        challengeIsStatic
                            ? "SCEP: FixedChallenge is configured but resolved to an empty value."
                            : "SCEP: No challenge password found on the admin page (cache full or page format changed?).",
                        false);
                    return false;
                }
                Logger.Write(
                    challengeIsStatic
                        ? "SCEP: Using challenge password from FixedChallenge setting."
                        : "SCEP: Retrieved challenge password from admin page.",
                    false);

                // -------------------------------------------- step 2: existing CSR → _scep.csr
                string keyFile;
                string keyPassArg;
                if (!ScepFindSigningKey(cn, certNameAdd, csrAbsPath, timeout, out keyFile, out keyPassArg))
                {
                    Logger.Write("SCEP: Could not determine the private key belonging to the existing CSR.", false);
                    return false;
                }

                // Written before the OpenSSL calls that read it as -config; it contains the
                // challenge password and is removed with the other temporary files.
                WriteScepReqConf(confPath, cn, hostname, challengePassword);

                // Only SHA1 or SHA256 is used for the CSR and the identity; any other
                // DigestAlgorithm value yields SHA256.
                string sigAlgOutFlag = (digestAlgName == "SHA1") ? "sha1" : "sha256";
                RunOpenSSL("req -new -key \"" + keyFile + "\"" + keyPassArg +
                                " -out \"" + newCsrAbsPath + "\" -" + sigAlgOutFlag +
                                " -config \"" + confPath + "\"");
                if (!WaitForFile(10, newCsrAbsPath))
                {
                    Logger.Write("SCEP: Could not (re)generate the CSR with the challenge password embedded.", false);
                    return false;
                }

                // NDES expects the CSR as DER
                RunOpenSSL("req -in \"" + newCsrAbsPath + "\" -out \"" + newDerAbsPath + "\" -outform DER -config \"" + confPath + "\"");
                if (!WaitForFile(10, newDerAbsPath))
                {
                    Logger.Write("SCEP: Could not convert the CSR to DER.", false);
                    return false;
                }

                // -------------------------- step 3: transient self-signed SCEP identity certificate
                RunOpenSSL("req -x509 -key \"" + keyFile + "\"" + keyPassArg +
                                " -in \"" + newCsrAbsPath + "\"" +
                                " -out \"" + identityPemAbs + "\"" +
                                " -days 7" +
                                " -" + sigAlgOutFlag +
                                " -config \"" + confPath + "\"");
                // The identity certificate is self-signed with a 7-day validity from the same key
                // and request; it only has to last for this enrollment.
                if (!WaitForFile(10, identityPemAbs))
                {
                    Logger.Write("SCEP: Could not create the transient SCEP identity certificate.", false);
                    return false;
                }

                // SignedCms.ComputeSignature() needs the matching private key as well — wrap the
                // transient cert + key into a throwaway PFX.
                string pfxPassword = System.Guid.NewGuid().ToString("N");
                RunOpenSSL("pkcs12 -export -inkey \"" + keyFile + "\"" + keyPassArg +
                                " -in \"" + identityPemAbs + "\"" +
                                " -out \"" + identityPfxAbs + "\"" +
                                " -passout pass:" + pfxPassword);
                if (!WaitForFile(10, identityPfxAbs))
                {
                    Logger.Write("SCEP: Could not package the transient SCEP identity certificate as PFX.", false);
                    return false;
                }

                // ------------------------------------------------- step 4: CSR → CMS SignedData → POST
                byte[] csrDer = System.IO.File.ReadAllBytes(newDerAbsPath);
                // Loading from the PFX gives the certificate its private key, which signs the
                // request and later decrypts the response envelope.
                signingIdentity = new X509Certificate2(identityPfxAbs, pfxPassword,
                    X509KeyStorageFlags.Exportable);

                X509Certificate2 raEncryptCert;
                X509Certificate2 raSignCert;
                X509Certificate2 rootCaCert;
                if (!ScepGetCaCert(operationUrl, useWindowsAuthOperation, timeout, out raEncryptCert, out raSignCert, out rootCaCert))
                {
                    Logger.Write("SCEP: Could not retrieve/parse the CA and RA certificates (GetCACert).", false);
                    return false;
                }

                string pkiStatus;
                string failInfo;
                byte[] issuedCertPkcs7;
                if (!ScepEnroll(operationUrl, useWindowsAuthOperation, timeout, csrDer, signingIdentity,
                    raEncryptCert, raSignCert, digestAlgName, contentEncName,
                    out pkiStatus, out failInfo, out issuedCertPkcs7))
                {
                    Logger.Write("SCEP: Enrollment failed. pkiStatus=" + (pkiStatus ?? "(none)") +
                        " failInfo=" + (failInfo ?? "(none)"), false);
                    return false;
                }

                // --------------------------------- step 5: issued cert (degenerate PKCS#7) → PEM
                X509Certificate2Collection issuedCerts = new X509Certificate2Collection();
                // The issued certificate arrives as a certificate-only PKCS#7 structure, and its
                // first certificate is the one written.
                issuedCerts.Import(issuedCertPkcs7);
                if (issuedCerts.Count == 0)
                {
                    Logger.Write("SCEP: Response did not contain an issued certificate.", false);
                    return false;
                }
                X509Certificate2 issuedCert = issuedCerts[0];
                // PEM with line-broken base64 from InsertLineBreaks, so CheckCertFile and the
                // later steps accept the file.
                string issuedPem = "-----BEGIN CERTIFICATE-----\r\n" +
                                    Convert.ToBase64String(issuedCert.RawData, Base64FormattingOptions.InsertLineBreaks) +
                                    "\r\n-----END CERTIFICATE-----\r\n";
                System.IO.File.WriteAllText(System.IO.Path.Combine(CertPath, certFilename), issuedPem);
                Logger.Write("SCEP: Certificate issued successfully (Serial " + issuedCert.SerialNumber + ").", false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write("SCEP signing failed with an exception: " + ex.Message, false);
                return false;
            }
            finally
            {
                // The identity is disposed and the temporary files are removed on every exit path;
                // the original CSR stays for SignExternalCore to delete after success.
                signingIdentity?.Dispose();
                foreach (string temp in new string[] { newCsrAbsPath, newDerAbsPath, confPath, identityPemAbs, identityPfxAbs })
                {
                    try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
                }
            }
        }

        // --------------------------------------------------------------------------
        // Challenge password — GET {AdminURL} and take the first 16-digit hex value
        // from the downloaded password page.
        // --------------------------------------------------------------------------
        private static string ScepFetchChallengePassword(string adminUrl, bool useWindowsAuth, int timeoutSeconds)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (useWindowsAuth)
            {
                SigningAccount.ApplyWindowsAuth(handler);
            }
            using (HttpClient http = new HttpClient(handler))
            {
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
                byte[] body = http.GetByteArrayAsync(adminUrl).GetAwaiter().GetResult();

                // the password page is usually UTF-16; fall back to UTF-8
                string text = Encoding.Unicode.GetString(body);
                // The \b boundaries keep a part of a longer hex run from matching, and only
                // uppercase A–F counts.
                Match m = Regex.Match(text, @"\b[0-9A-F]{16}\b");
                if (!m.Success)
                {
                    text = Encoding.UTF8.GetString(body);
                    m = Regex.Match(text, @"\b[0-9A-F]{16}\b");
                }
                if (!m.Success)
                {
                    // A full password cache is recognised by its English or German text and logged
                    // with a hint; the result is still empty.
                    if (text.IndexOf("Kennwortcache ist voll", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf("password cache is full", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Logger.Write("SCEP: The NDES password cache is full. Wait for a password to expire or restart the NDES service.", false);
                    }
                    return "";
                }
                return m.Value;
            }
        }

        // Returns the challenge password from the "FixedChallenge" setting (with the
        // {APIPASSWORD} / {APIPASSWORD2} tags resolved) or, if that setting is empty,
        // fetches it from the NDES admin page (AdminURL).
        private static string ScepResolveChallengePassword(string fixedChallengeRaw, string adminUrl, bool useWindowsAuth, int timeoutSeconds)
        {
            string staticChallenge = (fixedChallengeRaw ?? "").Trim();
            if (staticChallenge != "")
            {
                return staticChallenge
                    .Replace("{APIPASSWORD}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass", ""), "ENCRYPTION_KEY_PLACEHOLDER"))
                    .Replace("{APIPASSWORD2}", Encryption.DecryptS(IniHelper.GetMyINISetting("OtherPasswords", "APIPass2", ""), "ENCRYPTION_KEY_PLACEHOLDER"));
            }
            return ScepFetchChallengePassword(adminUrl, useWindowsAuth, timeoutSeconds);
        }

        // --------------------------------------------------------------------------
        // Determines the private key belonging to the existing CSR: an encrypted per-device
        // key (GenerateCSRWithSingleKeys=1) first; otherwise, if both shared keys exist in
        // CA_JALNOLIO, the one whose RSA modulus matches the CSR; if only one shared key
        // exists, that one.
        // --------------------------------------------------------------------------
        private bool ScepFindSigningKey(string cn, string certNameAdd, string originalCsrPath, int timeout,
            out string keyFilePath, out string keyPassArg)
        {
            string perDevicePpk = System.IO.Path.Combine(CertPath, CreateCertFileName(cn, certNameAdd, "ppk"));
            if (System.IO.File.Exists(perDevicePpk))
            {
                keyFilePath = perDevicePpk;
                // The per-device key is encrypted, so callers append this -passin argument to
                // every OpenSSL call that reads it.
                keyPassArg = " -passin pass:KEY_PASSWORD_PLACEHOLDER";
                return true;
            }

            string key2048 = System.IO.Path.Combine(CAPath, "certificate-key2048.pem");
            string key4096 = System.IO.Path.Combine(CAPath, "certificate-key4096.pem");
            if (System.IO.File.Exists(key2048) && System.IO.File.Exists(key4096))
            {
                // With both shared keys present, only a modulus match decides; if neither matches,
                // no key is returned.
                string matched = ScepFindMatchingSharedKey(originalCsrPath, key2048, key4096, timeout);
                if (matched != null)
                {
                    keyFilePath = matched;
                    keyPassArg = "";
                    return true;
                }
            }
            else if (System.IO.File.Exists(key2048))
            {
                keyFilePath = key2048; keyPassArg = ""; return true;
            }
            else if (System.IO.File.Exists(key4096))
            {
                keyFilePath = key4096; keyPassArg = ""; return true;
            }

            keyFilePath = null;
            keyPassArg = null;
            return false;
        }

        // Minimal openssl config for the modulus probe of the CSR below.
        private string GetScepEmptyOpenSslConf()
        {
            // Created once in Temp, the folder made by MainForm_Load, and reused afterwards.
            string confPath = System.IO.Path.Combine(Application.StartupPath, "Temp", "scep_empty_openssl.cnf");
            if (!System.IO.File.Exists(confPath))
            {
                System.IO.File.WriteAllText(confPath,
                    "[req]\ndistinguished_name = dn\n[dn]\n");
            }
            return confPath;
        }

        /// <summary>
        /// Runs openssl.exe without a window and returns its standard output. Reading the output to
        /// the end before waiting keeps the process from stalling on a full pipe.
        /// </summary>
        private string RunOpenSSLCapture(string args, int timeoutSeconds)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = OpenSSLPath;
            startInfo.Arguments = args;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            using (Process p = Process.Start(startInfo))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(timeoutSeconds * 1000);
                return output;
            }
        }

        /// <summary>
        /// Compares the 'Modulus=…' line OpenSSL prints for the CSR's public key with that of each
        /// shared key; the first exact match, ignoring case and surrounding whitespace, is the key
        /// that made the CSR. Output without 'Modulus=' never matches, so an OpenSSL failure yields
        /// null.
        /// </summary>
        private string ScepFindMatchingSharedKey(string originalCsrPath, string key2048, string key4096, int timeoutSeconds)
        {
            string emptyConf = GetScepEmptyOpenSslConf();

            string csrModulusRaw = RunOpenSSLCapture("req -noout -modulus -in \"" + originalCsrPath + "\" -config \"" + emptyConf + "\"", timeoutSeconds);
            foreach (string candidate in new string[] { key2048, key4096 })
            {
                string keyModulusRaw = RunOpenSSLCapture("rsa -noout -modulus -in \"" + candidate + "\"", timeoutSeconds);
                if (csrModulusRaw.IndexOf("Modulus=", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    keyModulusRaw.IndexOf("Modulus=", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    string.Equals(csrModulusRaw.Trim(), keyModulusRaw.Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            return null;
        }

        // --------------------------------------------------------------------------
        // openssl request config for the SCEP CSR: subject CN, SANs and the challenge
        // password as request attribute.
        // --------------------------------------------------------------------------
        private void WriteScepReqConf(string path, string cn, string hostname, string challengePassword)
        {
            // Simple SAN form: only present values, comma-separated.
            string sans = GenerateSANs(cn, hostname, true);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[req]");
            sb.AppendLine("distinguished_name = dn");
            sb.AppendLine("attributes = req_attributes");
            if (!string.IsNullOrEmpty(sans))
            {
                sb.AppendLine("req_extensions = v3_req");
            }
            sb.AppendLine("prompt = no");
            // Limits the ASN.1 string types OpenSSL uses for subject and attributes.
            sb.AppendLine("string_mask = pkix");
            sb.AppendLine();
            sb.AppendLine("[dn]");
            sb.AppendLine("CN = " + cn);
            sb.AppendLine();
            sb.AppendLine("[req_attributes]");
            sb.AppendLine("challengePassword = " + challengePassword);
            if (!string.IsNullOrEmpty(sans))
            {
                sb.AppendLine();
                sb.AppendLine("[v3_req]");
                sb.AppendLine("subjectAltName = @alt_names");
                sb.AppendLine();
                sb.AppendLine("[alt_names]");
                int dnsNo = 0;
                int ipNo = 0;
                foreach (string entry in sans.Split(','))
                {
                    // Empty entries, such as an unresolved IP, are skipped.
                    if (entry == "") continue;
                    if (Utils.CheckValidIP(entry))
                    {
                        sb.AppendLine(string.Format("IP.{0} = {1}", ++ipNo, entry));
                    }
                    else
                    {
                        sb.AppendLine(string.Format("DNS.{0} = {1}", ++dnsNo, entry));
                    }
                }
            }
            System.IO.File.WriteAllText(path, sb.ToString());
        }

        // --------------------------------------------------------------------------
        // GET {OperationURL}?operation=GetCACert — a single DER certificate or a PKCS#7
        // collection. The certificates are sorted into root CA, RA encryption and RA
        // signing certificate by basic constraints and key usage.
        // --------------------------------------------------------------------------
        private static bool ScepGetCaCert(string operationUrl, bool useWindowsAuth, int timeoutSeconds,
            out X509Certificate2 raEncryptCert, out X509Certificate2 raSignCert, out X509Certificate2 rootCaCert)
        {
            raEncryptCert = null;
            raSignCert = null;
            rootCaCert = null;

            HttpClientHandler handler = new HttpClientHandler();
            if (useWindowsAuth)
            {
                SigningAccount.ApplyWindowsAuth(handler);
            }
            byte[] responseBody;
            using (HttpClient http = new HttpClient(handler))
            {
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
                string url = operationUrl + (operationUrl.Contains("?") ? "&" : "?") + "operation=GetCACert&message=JALNOLIO";
                responseBody = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            }
            if (responseBody == null || responseBody.Length == 0)
            {
                return false;
            }

            X509Certificate2Collection certs = new X509Certificate2Collection();
            try
            {
                certs.Import(responseBody);    // PKCS#7 certs-only
            }
            catch
            {
                try
                {
                    certs.Add(new X509Certificate2(responseBody));    // single-cert fallback
                }
                catch
                {
                    return false;
                }
            }

            foreach (X509Certificate2 cert in certs)
            {
                bool isCa = false;
                bool hasKeyEncipherment = false;
                bool hasDigitalSignature = false;
                foreach (X509Extension ext in cert.Extensions)
                {
                    if (ext is X509BasicConstraintsExtension bc && bc.CertificateAuthority)
                    {
                        isCa = true;
                    }
                    if (ext is X509KeyUsageExtension ku)
                    {
                        if ((ku.KeyUsages & X509KeyUsageFlags.KeyEncipherment) != 0) hasKeyEncipherment = true;
                        if ((ku.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0) hasDigitalSignature = true;
                    }
                }
                // Each certificate is sorted by its first matching property; when several share a
                // kind, the last one wins.
                if (isCa)
                {
                    rootCaCert = cert;
                }
                else if (hasKeyEncipherment)
                {
                    raEncryptCert = cert;    // RA -- encryption recipient
                }
                else if (hasDigitalSignature)
                {
                    raSignCert = cert;    // RA -- response signer
                }
            }
            // A server with a single RA certificate uses it for both encryption and signature
            // checks. Without any RA certificate the call fails, even if a CA certificate was
            // found.
            if (raEncryptCert == null && raSignCert != null) raEncryptCert = raSignCert;
            if (raSignCert == null && raEncryptCert != null) raSignCert = raEncryptCert;
            return raEncryptCert != null;
        }

        // --------------------------------------------------------------------------
        // Builds, sends and unwraps one SCEP PKIOperation (certificate request):
        // the DER CSR is enveloped for the RA encryption certificate, signed with the
        // transient identity and posted. pkiStatus 0 = success, 2 = failure, 3 = pending;
        // returns false on HTTP failure or a pkiStatus other than 0.
        // --------------------------------------------------------------------------
        private static bool ScepEnroll(string operationUrl, bool useWindowsAuth, int timeoutSeconds,
            byte[] csrDer, X509Certificate2 signerCert,
            X509Certificate2 raEncryptCert, X509Certificate2 raSignCert,
            string digestAlgName, string contentEncName,
            out string pkiStatus, out string failInfo, out byte[] issuedCertPkcs7)
        {
            pkiStatus = null;
            failInfo = null;
            issuedCertPkcs7 = null;

            // AES256CBC or AES256 selects AES-256-CBC; any other value, including the default
            // 3DES, selects 3DES-CBC.
            Oid contentEncAlg = (contentEncName == "AES256CBC" || contentEncName == "AES256")
                ? new Oid("2.16.840.1.101.3.4.1.42")   // aes256-cbc
                : new Oid("1.2.840.113549.3.7");       // 3des-cbc

            // -------- inner CMS: EnvelopedData( Data( CSR.DER ) ) for the RA envelope cert
            ContentInfo innerContent = new ContentInfo(new Oid("1.2.840.113549.1.7.1"), csrDer);    // 1.2.840.113549.1.7.1 == pkcs7-data
            EnvelopedCms envelope = new EnvelopedCms(innerContent,
                new AlgorithmIdentifier(contentEncAlg));
            // The envelope is encrypted for the RA encryption certificate, identified by issuer
            // and serial number.
            envelope.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, raEncryptCert));
            byte[] envelopedDer = envelope.Encode();

            // -------- SCEP signed attributes (messageType / transactionID / senderNonce)
            string transactionId = System.Convert.ToBase64String(RandomBytes(16))
                .Replace("+", "").Replace("/", "").Replace("=", "");    // printable-string safe
            // transactionID is 16 random bytes in base64 without '+', '/' or '=', so at most 22
            // characters; senderNonce is 16 raw random bytes.
            byte[] senderNonce = RandomBytes(16);

            // -------- outer CMS: SignedData over the envelope, signed by the transient identity
            SignedCms signedCms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.7.1"), envelopedDer), detached: false);

            CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signerCert);
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            cmsSigner.DigestAlgorithm = new Oid(digestAlgName == "SHA1" ? "1.3.14.3.2.26" : "2.16.840.1.101.3.4.2.1");
            cmsSigner.SignedAttributes.Add(new Pkcs9AttributeObject(ScepIdMessageType, DerPrintableString("19")));
            cmsSigner.SignedAttributes.Add(new Pkcs9AttributeObject(ScepIdTransactionId, DerPrintableString(transactionId)));
            cmsSigner.SignedAttributes.Add(new Pkcs9AttributeObject(ScepIdSenderNonce, DerOctetString(senderNonce)));

            signedCms.ComputeSignature(cmsSigner);
            byte[] scepMessageDer = signedCms.Encode();

            byte[] responseBody;
            HttpClientHandler handler = new HttpClientHandler();
            if (useWindowsAuth)
            {
                SigningAccount.ApplyWindowsAuth(handler);
            }
            using (HttpClient http = new HttpClient(handler))
            {
                http.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
                // POST is tried first; an empty or failed POST falls back to GET with the message
                // in the query string.
                responseBody = ScepPostPkiOperation(http, operationUrl, scepMessageDer);
                if (responseBody == null || responseBody.Length == 0)
                {
                    responseBody = ScepGetPkiOperation(http, operationUrl, scepMessageDer);
                }
            }
            if (responseBody == null || responseBody.Length == 0)
            {
                Logger.Write("SCEP: Empty response from PKIOperation (both POST and GET were attempted).", false);
                return false;
            }

            // -------------------------- unwrap and check the CertRep
            SignedCms respCms = new SignedCms();
            respCms.Decode(responseBody);
            // The response must be signed by one of the RA certificates returned by GetCACert;
            // otherwise neither its pkiStatus nor its certificate is used.
            try
            {
                // verifySignatureOnly checks the signature against the given RA certificates
                // without building a trust chain.
                respCms.CheckSignature(new X509Certificate2Collection(new X509Certificate2[] { raSignCert, raEncryptCert }), verifySignatureOnly: true);
            }
            catch (Exception ex)
            {
                Logger.Write("SCEP: Response signature could not be verified: " + ex.Message, false);
                return false;
            }
            if (respCms.SignerInfos.Count == 0)
            {
                Logger.Write("SCEP: Response is not signed.", false);
                return false;
            }

            // In addition, every signer that names a certificate must be one of the two RA
            // certificates by thumbprint.
            foreach (SignerInfo si in respCms.SignerInfos)
            {
                if (si.Certificate != null
                    && !string.Equals(si.Certificate.Thumbprint, raSignCert.Thumbprint, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(si.Certificate.Thumbprint, raEncryptCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Write("SCEP: Response is not signed by the RA certificate.", false);
                    return false;
                }
            }

            foreach (SignerInfo si in respCms.SignerInfos)
            {
                foreach (CryptographicAttributeObject attr in si.SignedAttributes)
                {
                    // pkiStatus and failInfo are read from the signed attributes; with several
                    // signers, the last value seen wins.
                    if (attr.Oid.Value == ScepIdPkiStatus.Value && attr.Values.Count > 0)
                    {
                        pkiStatus = ReadDerString(attr.Values[0].RawData);
                    }
                    if (attr.Oid.Value == ScepIdFailInfo.Value && attr.Values.Count > 0)
                    {
                        failInfo = ReadDerString(attr.Values[0].RawData);
                    }
                }
            }
            if (pkiStatus != "0")    // 0=SUCCESS,2=FAILURE,3=PENDING
            {
                return false;
            }

            // the encapsulated content of the response is EnvelopedData — decrypt it with the
            // transient identity's private key
            byte[] certRepEnvelopeDer = respCms.ContentInfo.Content;
            EnvelopedCms respEnvelope = new EnvelopedCms();
            respEnvelope.Decode(certRepEnvelopeDer);
            // The decrypted content is returned as is; SignScep imports it as a certificate
            // collection.
            respEnvelope.Decrypt(new X509Certificate2Collection(signerCert));
            issuedCertPkcs7 = respEnvelope.ContentInfo.Content;
            return true;
        }

        // PKIOperation via POST with the binary message as body (application/x-pki-message).
        private static byte[] ScepPostPkiOperation(HttpClient http, string operationUrl, byte[] requestDer)
        {
            try
            {
                string url = operationUrl + (operationUrl.Contains("?") ? "&" : "?") + "operation=PKIOperation";
                ByteArrayContent content = new ByteArrayContent(requestDer);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-pki-message");
                HttpResponseMessage resp = http.PostAsync(url, content).GetAwaiter().GetResult();
                // The body is returned whatever the HTTP status; only an exception gives null.
                return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        }

        // Fallback: PKIOperation via GET with the base64 message in the query string.
        private static byte[] ScepGetPkiOperation(HttpClient http, string operationUrl, byte[] requestDer)
        {
            try
            {
                string b64 = System.Convert.ToBase64String(requestDer);
                // The base64 message is URL-escaped, because '+', '/' and '=' would otherwise
                // alter the query.
                string url = operationUrl + (operationUrl.Contains("?") ? "&" : "?") + "operation=PKIOperation&message=" + System.Uri.EscapeDataString(b64);
                HttpResponseMessage resp = http.GetAsync(url).GetAwaiter().GetResult();
                return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        }

        // -------------------------------------------------------------------- OID strings
        private static readonly Oid ScepIdMessageType = new Oid("2.16.840.1.113733.1.9.2");
        private static readonly Oid ScepIdPkiStatus = new Oid("2.16.840.1.113733.1.9.3");
        private static readonly Oid ScepIdFailInfo = new Oid("2.16.840.1.113733.1.9.4");
        private static readonly Oid ScepIdSenderNonce = new Oid("2.16.840.1.113733.1.9.5");
        private static readonly Oid ScepIdTransactionId = new Oid("2.16.840.1.113733.1.9.7");

        /// <summary>
        /// Fills count bytes from the cryptographic random generator.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        // Small DER encoders for the two SCEP signed-attribute value types used above
        // (PrintableString / OCTET STRING); Pkcs9AttributeObject takes a raw DER blob per
        // attribute value.
        private static byte[] DerPrintableString(string value)
        {
            // The string is written as ASCII bytes under tag 0x13, and characters outside ASCII
            // become '?'.
            return DerTlv(0x13, System.Text.Encoding.ASCII.GetBytes(value));
        }

        private static byte[] DerOctetString(byte[] value)
        {
            return DerTlv(0x04, value);
        }

        /// <summary>
        /// Encodes tag, DER length and content. Lengths below 128 take one byte; longer ones take
        /// 0x80 plus the byte count, followed by the big-endian length without leading zero bytes.
        /// Example: 200 bytes give 0x81 0xC8, and 300 bytes give 0x82 0x01 0x2C.
        /// </summary>
        private static byte[] DerTlv(byte tag, byte[] content)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(tag);
                if (content.Length < 128)
                {
                    ms.WriteByte((byte)content.Length);
                }
                else
                {
                    // BitConverter returns the bytes in machine order; reversing them yields
                    // big-endian order on little-endian machines before the leading zeros are
                    // dropped.
                    byte[] lenBytes = System.BitConverter.GetBytes(content.Length);
                    System.Array.Reverse(lenBytes);
                    int firstNonZero = System.Array.FindIndex(lenBytes, b => b != 0);
                    if (firstNonZero < 0) firstNonZero = lenBytes.Length - 1;
                    int w = lenBytes.Length - firstNonZero;
                    byte[] trimmed = new byte[w];
                    System.Array.Copy(lenBytes, firstNonZero, trimmed, 0, w);
                    ms.WriteByte((byte)(0x80 | trimmed.Length));
                    ms.Write(trimmed, 0, trimmed.Length);
                }
                ms.Write(content, 0, content.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the content of one DER value as ASCII, skipping tag and length. Example: 0x13 0x01
        /// 0x30 gives "0", while a long-form length 0x81 0xC8 means 200 content bytes after a
        /// 3-byte header. The tag itself is not checked.
        /// </summary>
        private static string ReadDerString(byte[] der)
        {
            byte firstLen = der[1];
            int headerLen;
            int contentLen;
            if ((firstLen & 0x80) == 0)
            {
                contentLen = firstLen;
                headerLen = 2;
            }
            else
            {
                int lenBytes = firstLen & 0x7F;
                contentLen = 0;
                for (int i = 0; i < lenBytes; i++)
                {
                    contentLen = (contentLen << 8) | der[2 + i];
                }
                headerLen = 2 + lenBytes;
            }
            return System.Text.Encoding.ASCII.GetString(der, headerLen, contentLen);
        }
    }
}
