using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Xunit;

namespace SYNEBEX_Service.Tests
{
    /// <summary>SignExternal against the CA stand-in (stubs/ca) on 127.0.0.1, with its definitions written as a
    /// customer would, with curl and PowerShell.</summary>
    public class ExternalSigningTests : IDisposable
    {
        const string Device = "INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto, Status, LastContact) VALUES ";
        const string Requirements = "[SSLCertificateRequirements]\nIssuedBy=x\n[SSLCertificateRequest]\nC=DE\nKeyAlg=RSA2048\n";
        readonly Process _ca;
        readonly string _url;
        readonly string _caFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "synebex-ca-" + Guid.NewGuid().ToString("N"))).FullName;

        public ExternalSigningTests()
        {
            _url = "http://127.0.0.1:" + ServiceInstallation.FreePort();
            _ca = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(ServiceInstallation.Repo, "stubs", "ca", "bin", "CaServer.dll") + " " + _url.Substring(17) + " " + _caFolder + " api secret 0123456789ABCDEF") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(_caFolder, "ca.pem")); i++) Thread.Sleep(100);
            Thread.Sleep(500);
        }

        ServiceInstallation Installation(string settings = "")
        {
            var installation = new ServiceInstallation("[OtherPasswords]\nAPIPass=" + AlvaBex.Encryption.EncryptS("secret", "ENCRYPTION_KEY_PLACEHOLDER") + "\n" + settings);
            installation.CreateCa();
            return installation;
        }

        string Post(string path)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("api:secret")));
                return http.PostAsync(_url + path, new StringContent("")).Result.Content.ReadAsStringAsync().Result;
            }
        }

        static string StoredToken(ServiceInstallation installation) => AlvaBex.Encryption.DecryptS(File.ReadAllLines(Path.Combine(installation.Folder, "SYNEBEX_Service.ini"))
            .First(line => line.StartsWith("APIToken=")).Substring(9), "ENCRYPTION_KEY_PLACEHOLDER");

        string Issuer(ServiceInstallation installation, string file) =>
            installation.OpenSsl(Path.Combine(installation.Folder, "LCMCertificates"), "x509 -in " + file + " -noout -subject -issuer");

        [Fact]
        public void Certreq_PendingThenApproved_OrDenied()
        {
            // AppendSANs=2: the policy command puts the SANs of policy.inf into a new request first.
            using (var installation = Installation("[SANs]\nAppendSANs=2\nAutoGenerateShortName=1\n[Settings]\nExternalSigningTimeOut=3\n"))
            {
                string lcm = Path.Combine(installation.Folder, "LCMCommands");
                File.WriteAllLines(Path.Combine(lcm, "Certreq.txt"), new[]
                {
                    "curl -s -u api:{APIPASSWORD} --data-binary @{FILENAMECSR} \"" + _url + "/api/requests?approval=manual\" | sed 's/.*\"id\":\"\\([0-9]*\\)\",\"status\":\"\\([a-z]*\\)\".*/RequestId: \\1\\nCertificate request is \\2/'",
                    "openssl req -new -key CA_JALNOLIO/certificate-key2048.pem -subj /CN=$(openssl req -in {FILENAMECSR} -noout -subject | sed 's/.*CN = //;s/,.*//') -addext subjectAltName=$(grep -o 'DNS=[^&\"]*' {POLICY.INF} | sed 's/=/:/' | paste -sd, -) -out {TEMP.CSR}",
                    "curl -s -f -o {FILENAMECERT} " + _url + "/api/requests/{ID}/certificate || curl -s " + _url + "/api/requests/{ID} | sed -e 's/.*\"status\":\"pending\".*/Certificate request is pending/' -e 's/.*\"status\":\"denied\".*/Denied by policy module/'"
                });
                File.WriteAllText(Path.Combine(lcm, "Ext.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal:Certreq\n3=end\n" + Requirements);
                installation.Sql(Device + "('a', 'a.example.local', 'S1', 'Ext', 1, 0, datetime('now', 'localtime')), ('b', 'b.example.local', 'S2', 'Ext', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                Assert.Equal(0, installation.Run(120));
                Assert.Equal(new[] { "Approval pending. ID:1", "Approval pending. ID:2" }, installation.Devices().Select(d => (string)d["CommandStatus"]));

                Post("/api/requests/1/approve");
                Post("/api/requests/2/deny");
                Assert.Equal(0, installation.Run(120));
                var devices = installation.Devices();
                Assert.Equal(7L, devices[0]["Status"]);
                Assert.Contains("CN = Test Issuing CA", Issuer(installation, "a.cer"));
                Assert.Contains("DNS:a.example.local, DNS:a", installation.OpenSsl(Path.Combine(installation.Folder, "LCMCertificates"), "x509 -in a.cer -noout -ext subjectAltName"));
                Assert.Equal(8L, devices[1]["Status"]);
                Assert.Contains("Result: Error. Approval denied. ID:2", installation.Log);
            }
        }

        [Fact]
        public void Api_CallsWithAnswers_ReauthenticatesAndStoresTheToken_InShellAndPowerShell()
        {
            using (var installation = Installation())
            {
                string lcm = Path.Combine(installation.Folder, "LCMCommands");
                Process.Start("ln", "-s " + Path.Combine(ServiceInstallation.Repo, "out", "PowerShell") + " " + Path.Combine(installation.Folder, "PowerShell")).WaitForExit();
                // The shell definition, embedded in the workflow.
                File.WriteAllText(Path.Combine(lcm, "Shell.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal\n3=end\n" + Requirements
                    + "[SSLAPICall_1]\nCommand=curl -s -H \"Authorization: Bearer {APITOKEN}\" --data-binary @{CSRFILENAME} " + _url + "/api/requests\nSuccessContains=status\nCallAnswer1=id\n"
                    + "[SSLAPICall_2]\nCommand=curl -s " + _url + "/api/requests/{CALLANSWER1}\nSuccessContains=issued\nCertificateTag=WellFormat(certificate)\n"
                    + "[SSLAPIAuthenticationCall]\nCommand=curl -s -u api:{APIPASSWORD} -d \"\" " + _url + "/api/token\nSuccessContains=token\nAPIToken=token\n");
                // The PowerShell definition, in a command file.
                File.WriteAllText(Path.Combine(lcm, "CaApi.txt"),
                    "[APICall_1]\nPSCommand=(Invoke-WebRequest -UseBasicParsing -Method Post -Uri " + _url + "/api/requests -Headers @{Authorization='Bearer {APITOKEN}'} -InFile '{CSRFILENAME}').Content\nSuccessContains=issued\nCertificateTag=WellFormat(certificate)\n"
                    + "[APIAuthenticationCall]\nPSCommand=(Invoke-WebRequest -UseBasicParsing -Method Post -Uri " + _url + "/api/token -Headers @{Authorization='Basic ' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes('api:{APIPASSWORD}'))}).Content\nSuccessContains=token\nAPIToken=token\n");
                File.WriteAllText(Path.Combine(lcm, "Ps.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal:CaApi\n3=end\n" + Requirements);
                installation.Sql(Device + "('a', 'a.example.local', 'S1', 'Shell', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                Assert.Equal(7L, installation.Devices()[0]["Status"]);
                Assert.Contains("CN = Test Issuing CA", Issuer(installation, "a.cer"));
                Assert.Contains("Authentication error. Trying reauthentication ...", installation.Log);
                string token = StoredToken(installation);

                // A new token makes the stored one stale: PowerShell's call is refused, then authenticates again.
                Post("/api/token");
                installation.Sql(Device + "('b', 'b.example.local', 'S2', 'Ps', 1, 0, datetime('now', 'localtime'))");
                Assert.Equal(0, installation.Run(120));
                Assert.Equal(7L, installation.Devices()[1]["Status"]);
                Assert.Contains("CN = b.example.local", Issuer(installation, "b.cer"));
                Assert.NotEqual(token, StoredToken(installation));
            }
        }

        [Fact]
        public void Scep_ChallengeFromTheAdminPage_OrFixed_OrRefused()
        {
            using (var installation = Installation())
            {
                string lcm = Path.Combine(installation.Folder, "LCMCommands");
                File.WriteAllText(Path.Combine(lcm, "Admin.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal\n3=end\n" + Requirements
                    + "[SSLSCEP]\nAdminURL=" + _url + "/certsrv/mscep_admin/\nOperationURL=" + _url + "/certsrv/mscep/mscep.dll\n");
                File.WriteAllText(Path.Combine(lcm, "Scep.txt"), "[SCEP]\nOperationURL=" + _url + "/certsrv/mscep/mscep.dll\nFixedChallenge=0123456789ABCDEF\nContentEncryptionAlgorithm=AES256\n");
                File.WriteAllText(Path.Combine(lcm, "Fixed.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal:Scep\n3=end\n" + Requirements);
                File.WriteAllText(Path.Combine(lcm, "WrongScep.txt"), "[SCEP]\nOperationURL=" + _url + "/certsrv/mscep/mscep.dll\nFixedChallenge=FEDCBA9876543210\n");
                File.WriteAllText(Path.Combine(lcm, "Wrong.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal:WrongScep\n3=end\n" + Requirements);
                installation.Sql(Device + "('a', 'a.example.local', 'S1', 'Admin', 1, 0, datetime('now', 'localtime')), ('b', 'b.example.local', 'S2', 'Fixed', 1, 0, datetime('now', 'localtime')), "
                    + "('c', 'c.example.local', 'S3', 'Wrong', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                Assert.True(installation.Devices().Take(2).All(d => (long)d["Status"] == 7), installation.Log);
                // The CA refuses the wrong challenge password with a signed FAILURE (badRequest) and no certificate.
                Assert.Contains("SCEP: Enrollment failed. pkiStatus=2 failInfo=2", installation.Log);
                Assert.False(File.Exists(Path.Combine(installation.Folder, "LCMCertificates", "c.cer")));
                Assert.Contains("SCEP: Retrieved challenge password from admin page.", installation.Log);
                Assert.Contains("SCEP: Using challenge password from FixedChallenge setting.", installation.Log);
                Assert.Contains("subject=CN = a.example.local\nissuer=CN = Test Issuing CA", Issuer(installation, "a.cer"));
                Assert.Contains("subject=CN = b.example.local\nissuer=CN = Test Issuing CA", Issuer(installation, "b.cer"));
            }
        }

        [Fact]
        public void UseAccount_TheSignInServiceRefusesTheLogon()
        {
            using (var installation = Installation("[ExternalSigning]\nUseAccount=1\nUser=EXAMPLE\\signer\nPassword=\n"))
            {
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Sign.txt"), "curl -s -u api:{APIPASSWORD} --data-binary @{FILENAMECSR} " + _url + "/api/requests\n");
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Ext.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignExternal:Sign\n3=end\n" + Requirements);
                installation.Sql(Device + "('a', 'a.example.local', 'S1', 'Ext', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                // As root the account is logged on with LogonUser, else the process started with CreateProcessWithLogonW.
                Assert.Matches("Stopping service due to service error: (LogonUser|CreateProcessWithLogonW) failed", installation.Log);
                Assert.False(File.Exists(Path.Combine(installation.Folder, "LCMCertificates", "a.cer")));
                using (var http = new HttpClient())
                    Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(_url + "/api/requests/1").Result.StatusCode);
            }
        }

        public void Dispose()
        {
            _ca.Kill();
            Directory.Delete(_caFolder, true);
        }
    }
}
