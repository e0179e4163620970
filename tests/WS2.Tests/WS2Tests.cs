using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        readonly Process _device;

        public Ws2Installation()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SyneBex.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            Directory.CreateDirectory(Folder);
            // The program's files are linked, not copied: the Playwright driver is large.
            foreach (string entry in Directory.GetFileSystemEntries(Path.Combine(repo, "out")).Where(e => !e.EndsWith(".ini") && !e.EndsWith("Logs")))
                Process.Start("ln", "-s \"" + entry + "\" \"" + Path.Combine(Folder, Path.GetFileName(entry)) + "\"").WaitForExit();
            DeviceState = Path.Combine(Folder, "device");
            _device = Process.Start(new ProcessStartInfo("python3", Path.Combine(repo, "stubs", "device", "lbp_device.py") + " 80 devpass " + DeviceState) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(DeviceState, "keys.json")); i++) Thread.Sleep(100);
            Thread.Sleep(500);
        }

        public void Credentials(string lbpPassword)
        {
            File.WriteAllText(Path.Combine(Folder, "WS2.ini"), "[Settings]\nUseChromiumHeadless=1\nChromiumHeadlessPath=/usr/bin/chromium\nLogging=1\n[Credentials]\nLBPRuiPass="
                + AlvaBex.Encryption.EncryptS(lbpPassword, WS2.Globals.PL()) + "\n");
        }

        /// <summary>Runs WS2.exe with the service's argument; returns WS2Result.ini [host] command, or null.</summary>
        public string Run(string argument)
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

        public string Log => File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "Logs"), "DebugLog*").Single());

        public void Dispose()
        {
            _device.Kill();
            _device.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class WS2Tests : IClassFixture<Ws2Installation>
    {
        readonly Ws2Installation _ws2;

        public WS2Tests(Ws2Installation ws2) { _ws2 = ws2; }

        [Fact]
        public void Logon_RightAndWrongCredentials_AndNoDevice()
        {
            _ws2.Credentials("devpass");
            Assert.Null(_ws2.Run("01;0;Debug;127.0.0.1"));
            Assert.Contains("Login successful.", _ws2.Log);

            _ws2.Credentials("wrong");
            Assert.Equal("Error. Login failure.", _ws2.Run("01;0;GetActiveCertificates;127.0.0.1"));
            Assert.Equal("Error. Offline.", _ws2.Run("01;0;GetActiveCertificates;127.0.0.2"));
        }

        [Fact]
        public void GetActiveCertificates_ReportsTheDevicesCertificates()
        {
            _ws2.Credentials("devpass");
            string result = _ws2.Run("01;0;GetActiveCertificates;127.0.0.1");

            var openssl = Process.Start(new ProcessStartInfo("openssl", "x509 -in " + Path.Combine(_ws2.DeviceState, "1", "cert.pem") + " -noout -serial -startdate -enddate")
            { UseShellExecute = false, RedirectStandardOutput = true });
            var fields = openssl.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
            Func<string, string> date = d => DateTime.ParseExact(string.Join(" ", d.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(4)), "MMM d HH:mm:ss yyyy", null).ToString("yyyy-MM-dd");
            Assert.Equal("Success,TLS:default key#" + fields["serial"].ToLowerInvariant() + "#" + date(fields["notBefore"]) + "#" + date(fields["notAfter"])
                + "#lbp352|802.1X:-####|LBP352|XYZ01234|1", result);
        }
    }
}
