using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Snmp.Tests
{
    /// <summary>NorsaFen in a fresh installation folder, started with mono-service.</summary>
    [Collection("snmpd")]
    public class NorsaFenTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "synebex-cos-" + Guid.NewGuid().ToString("N"));
        Process _service;

        string Db => Path.Combine(_folder, "SYNEBEX.db");
        string Log => string.Concat(Directory.GetFiles(Path.Combine(_folder, "Logs"), "OnboardingService_*").Select(File.ReadAllText));

        public NorsaFenTests()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SyneBex.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            Directory.CreateDirectory(Path.Combine(_folder, "COS"));
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "out", "COS")))
                File.Copy(file, Path.Combine(_folder, "COS", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(_folder, "Logs"));
            File.Copy(Path.Combine(repo, "install", "SYNEBEX.db"), Db);
        }

        // Encrypted as NorsaFen's DecryptS reads it, with NorsaFen's RC4 and hex dump; they run in Mono's C# shell, as
        // Service1's static fields need an entry assembly, which the test host has not.
        string Encrypt(string text)
        {
            const string salt = "414243444546";
            var start = new ProcessStartInfo("csharp", "-r:" + Path.Combine(_folder, "COS", "NorsaFen.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process shell = Process.Start(start))
            {
                shell.StandardInput.WriteLine("using NorsaFen;\nSystem.Console.Write(Service1.ToHexDump(Service1.RC4(\"" + salt + "\" + Service1.ToHexDump(Service1.RC4(\""
                    + text + "\", \"" + salt + "\")), \"DECRYPTION_KEY_PLACEHOLDER\")));");
                shell.StandardInput.Close();
                string encrypted = shell.StandardOutput.ReadToEnd();
                shell.WaitForExit();
                return encrypted;
            }
        }

        void Start(string settings, string serviceIni = "UseAutoOnboarding=1\nOnboardingCommandFile=Onboarding\n", string tasks = "")
        {
            File.WriteAllText(Path.Combine(_folder, "COS", "NorsaFen.ini"), "[Settings]\n" + settings + "SNMPRetrySeconds=1\nSyncTimeMinutes=60\n");
            File.WriteAllText(Path.Combine(_folder, "SYNEBEX_Service.ini"), "[AutoOnboarding]\n" + serviceIni);
            File.WriteAllText(Path.Combine(_folder, "TaskScheduler.ini"), tasks);
            var start = new ProcessStartInfo("mono-service", "-d:COS -l:" + Path.Combine(_folder, "lock") + " --no-daemon NorsaFen.exe")
            { WorkingDirectory = _folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _service = Process.Start(start);
            WaitFor("NTP Server started");
        }

        static byte[] AskTime()
        {
            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 3000;
                var request = new byte[48];
                request[0] = 0x23;
                request[47] = 0x5A;
                client.Send(request, 48, new IPEndPoint(IPAddress.Loopback, 123));
                IPEndPoint from = null;
                return client.Receive(ref from);
            }
        }

        string[][] Devices()
        {
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            {
                connection.Open();
                using (var reader = new SQLiteCommand("SELECT HostName, CommonName, SerialNumber, CommandFile FROM LCMDevices ORDER BY DeviceID", connection).ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string[]>();
                    while (reader.Read()) rows.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3) });
                    return rows.ToArray();
                }
            }
        }

        void WaitFor(string logText, int seconds = 15)
        {
            for (int i = 0; i < seconds * 10 && !Log.Contains(logText); i++) Thread.Sleep(100);
            Assert.True(Log.Contains(logText), Log);
        }

        void Stop()
        {
            if (_service == null || _service.HasExited) return;
            Process.Start("kill", _service.Id.ToString()).WaitForExit();
            _service.WaitForExit(10000);
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Ntp_RequestGetsTheCurrentTime()
        {
            Start("SNMPType=v1\nSNMPCommunity=public\nEnableDayLog=0\n");
            byte[] reply = AskTime();
            Assert.Equal(48, reply.Length);
            Assert.Equal(4, reply[0] & 7);
            Assert.Equal(0x5A, reply[31]);
            ulong seconds = ((ulong)reply[40] << 24) | ((ulong)reply[41] << 16) | ((ulong)reply[42] << 8) | reply[43];
            var sent = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            Assert.InRange((DateTime.UtcNow - sent).TotalSeconds, -2, 2);
        }

        [Fact]
        public void Onboarding_V1_TriesCommunities_AndAddsTheDeviceOnce()
        {
            Start("SNMPType=v1\nSNMPCommunity=wrong\nSNMPCommunity2=public\nEnableDayLog=0\n",
                "UseAutoOnboarding=1\nOnboardingCommandFile=Onboarding\nLiveOnboarding=1\n", "SYNEBEX-Service=touch live-onboarding.txt\n");
            AskTime();
            WaitFor("Added device 'printer-host.example.local'");
            Assert.Equal(new[] { new[] { "printer-host.example.local", "printer-host.example.local", "SN0001", "Onboarding" } }, Devices());
            WaitFor("LiveOnboarding started successfully.");
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(_folder, "live-onboarding.txt")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(_folder, "live-onboarding.txt")));

            AskTime();
            WaitFor("just exits.");
            Assert.Single(Devices());
        }

        [Theory]
        [InlineData("SHA1", "nfsha1", "nfpassword1")]
        [InlineData("SHA256", "nfsha256", "nfpassword2")]
        [InlineData("SHA512", "nfsha512", "nfpassword3")]
        public void Onboarding_V3_ReadsTheDevice(string algorithm, string user, string password)
        {
            Start("SNMPType=v3\nSNMPv3AuthenticationAlgorithm=" + algorithm + "\nSNMPv3User=nobody\nSNMPv3Pass=" + Encrypt("nopassword1")
                + "\nSNMPv3User2=" + user + "\nSNMPv3Pass2=" + Encrypt(password) + "\nEnableDayLog=0\n");
            AskTime();
            WaitFor("Added device 'printer-host.example.local'", 30);
            Assert.Equal("SN0001", Devices().Single()[2]);
        }

        [Fact]
        public void Onboarding_V1Fallback_AndDeleteAfterHostnameChange()
        {
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            {
                connection.Open();
                new SQLiteCommand("INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto) VALUES ('old', 'old.example.local', 'SN0001', 'x', 1)", connection).ExecuteNonQuery();
            }
            Start("SNMPType=v3\nSNMPv3User=nobody\nSNMPv3Pass=" + Encrypt("nopassword1") + "\nSNMPv1Fallback=1\nSNMPCommunity=public\nEnableDayLog=0\n",
                "UseAutoOnboarding=1\nOnboardingCommandFile=Onboarding\nDeleteAfterHostnameChange=1\n");
            AskTime();
            WaitFor("Deleted old device with SN 'SN0001'", 30);
            Assert.Contains("SNMPv3 failed for all configured credential slots.", Log);
            Assert.Equal("printer-host.example.local", Devices().Single()[1]);
        }

        [Fact]
        public void TimeSync_HandsTheServersTimeToSetSystemTime()
        {
            Start("SNMPType=v1\nSNMPCommunity=none\nTimeServerAddress=127.0.0.1\nSyncTimeMinutes=1\nEnableDayLog=0\n");
            WaitFor("System time updated to:", 75);
            string set = File.ReadAllText(Path.Combine(_folder, "COS", "SetSystemTime.log")).Trim();
            Assert.InRange((DateTime.UtcNow - DateTime.Parse(set, null, System.Globalization.DateTimeStyles.AdjustToUniversal)).TotalSeconds, -2, 30);
        }

        [Fact]
        public void Stop_WritesTheDayLogDateAndLogs()
        {
            Start("SNMPType=v1\nSNMPCommunity=public\nDebugLog=1\nEnableDayLog=1\n");
            Stop();
            Assert.Contains("NorsaFen stopped.", Log);
            Assert.Contains("OnboardingService_" + DateTime.Now.ToString("dddd", new System.Globalization.CultureInfo("en-US")) + "_DayLog.txt",
                Directory.GetFiles(Path.Combine(_folder, "Logs"))[0]);
            Assert.Contains("LastDayLogDate=" + DateTime.Now.ToString("yyy-MM-dd"), File.ReadAllText(Path.Combine(_folder, "COS", "NorsaFen.ini")));
        }
    }
}
