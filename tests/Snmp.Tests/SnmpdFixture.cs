using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Snmp.Tests
{
    /// <summary>Runs Debian's snmpd on 127.0.0.1:161 with the config beside the tests.</summary>
    public sealed class SnmpdFixture : IDisposable
    {
        public SnmpdFixture() { Run("start"); }

        public void Dispose() { Run("stop"); }

        public static string Run(string file, string arguments = "")
        {
            var start = new ProcessStartInfo(file == "start" || file == "stop" ? "bash" : file,
                file == "start" || file == "stop" ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run-snmpd.sh") + " " + file : arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MIBS"] = "";
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + output);
                return output;
            }
        }
    }

    [CollectionDefinition("snmpd")]
    public sealed class SnmpdCollection : ICollectionFixture<SnmpdFixture> { }
}
