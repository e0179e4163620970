using System;
using System.Diagnostics;
using System.Text;

namespace AlvaBex
{
    /// <summary>
    /// Runs a command line through the system shell and returns its output lines (stdout, then
    /// stderr) joined by ';', as SigningAccount.Execute does; with an account it runs through it.
    /// </summary>
    internal static class ShellHelper
    {
        public static string Execute(string command, int timeoutMs, bool waitForExitAsync, bool hideWindow, SigningAccount account)
        {
            if (account != null)
            {
                return account.Execute(command, timeoutMs, true);
            }
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var start = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", (windows ? "/c " : "-c ") + (windows ? command : "\"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\""))
            {
                UseShellExecute = false,
                CreateNoWindow = hideWindow,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var output = new StringBuilder();
            var error = new StringBuilder();
            using (Process process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (output) output.Append(output.Length > 0 ? ";" : "").Append(e.Data.Trim()); };
                process.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) lock (error) error.Append(error.Length > 0 ? ";" : "").Append(e.Data.Trim()); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                bool exited = process.WaitForExit(timeoutMs == 0 ? -1 : timeoutMs);
                if (!exited)
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    return string.Empty;
                }
                // Without an argument WaitForExit also waits until both streams are read to the end
                // (waitForExitAsync: the output events have all arrived).
                process.WaitForExit();
            }
            return output.ToString() + (error.Length > 0 ? (output.Length > 0 ? ";" : "") + error : "");
        }
    }
}
