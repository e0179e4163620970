using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Xunit;

namespace SYNEBEX_Service.Tests
{
    /// <summary>EMCOnboarding against the EMC stand-in (stubs/emc/emc_server.py) on 127.0.0.1.</summary>
    public class EmcOnboardingTests : IDisposable
    {
        readonly Process _emc;
        readonly int _port;
        readonly string _network = Path.GetTempFileName();

        public EmcOnboardingTests()
        {
            _port = ServiceInstallation.FreePort();
            File.WriteAllText(_network, "{\"127.0.0.1\": \"printer-old\"}");
            _emc = Process.Start(new ProcessStartInfo("python3", Path.Combine(ServiceInstallation.Repo, "stubs", "emc", "emc_server.py") + " " + _port + " api secret " + _network) { UseShellExecute = false });
            for (int i = 0; i < 50 && Devices() == null; i++) Thread.Sleep(100);
        }

        string Devices()
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("api:secret")));
                http.DefaultRequestHeaders.Add("X-Selnevel-API", "1");
                try { return http.GetStringAsync("http://127.0.0.1:" + _port + "/api/v1/devices").Result; }
                catch (AggregateException) { return null; }
            }
        }

        ServiceInstallation Installation(string password, string more = "")
        {
            var installation = new ServiceInstallation("[EMCOnboarding]\nServername=http://127.0.0.1:" + _port + "\nAPIUser=api\nAPIPass="
                + AlvaBex.Encryption.EncryptS(password, "ENCRYPTION_KEY_PLACEHOLDER") + "\n" + more);
            File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Emc.mlc"), "[SSLWorkflow]\nElements=2\n1=EMCOnboarding\n2=end\n[SSLCertificateRequirements]\nIssuedBy=x\n");
            installation.Sql("INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto, Status, LastContact) VALUES ('127.0.0.1', 'prn1.example.local', 'S1', 'Emc', 1, 0, datetime('now', 'localtime'))");
            return installation;
        }

        [Fact]
        public void Discovers_WaitsFor_AndRenamesTheDevice_ThenFindsIt()
        {
            using (var installation = Installation("secret"))
            {
                Assert.Equal(0, installation.Run());
                Assert.Equal(7L, installation.Devices().Single()["Status"]);
                Assert.Contains("Changed EMC hostname from 'printer-old' to 'prn1.example.local'.", installation.Log);
                Assert.Equal("[{\"deviceId\": \"1\", \"ipv4Address\": \"127.0.0.1\", \"hostname\": \"prn1.example.local\"}]", Devices());
            }
            using (var installation = Installation("secret"))
            {
                Assert.Equal(0, installation.Run());
                Assert.Contains("already exists in EMC (deviceId 1)", installation.Log);
            }
        }

        [Fact]
        public void WrongPassword_FailsTheStep_UnlessIgnoreErrors()
        {
            using (var installation = Installation("wrong", "IgnoreErrors=1\n"))
            {
                Assert.Equal(0, installation.Run());
                Assert.Contains("EMC onboarding for device 'prn1.example.local' failed:", installation.Log);
                Assert.Contains("IgnoreErrors=1 in section [EMCOnboarding]. Continuing workflow", installation.Log);
                Assert.Equal(7L, installation.Devices().Single()["Status"]);
            }
            // Without it the step fails, and the device is retried tomorrow.
            using (var installation = Installation("wrong", "[Settings]\nMaxErrors=1\nErrorRetryMinutes=0\n"))
            {
                installation.Run();
                var device = installation.Devices().Single();
                Assert.Equal(8L, device["Status"]);
                Assert.Contains("Check APIUser/APIPass in section [EMCOnboarding]", installation.Log);
                Assert.Equal("[]", Devices());
            }
        }

        public void Dispose()
        {
            _emc.Kill();
            File.Delete(_network);
        }
    }
}
