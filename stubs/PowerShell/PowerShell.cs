// Stand-in for System.Management.Automation (PowerShell has no runtime under Mono): the members SYNEBEX_Service's
// InvokePs calls. Invoke runs the script in real PowerShell, in the host PowerShell/PsHost.dll beside this assembly
// (Microsoft.PowerShell.SDK on .NET, stubs/PowerShell/Host), and hands back its output objects (as text) and errors.
// The runspace options only matter in-process, where they keep an impersonation; the host runs as this process's user.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Text;

namespace System.Management.Automation
{
    public enum PSThreadOptions { UseCurrentThread }

    public class PSObject
    {
        readonly string _text;
        public PSObject(string text) { _text = text; }
        public override string ToString() => _text;
    }

    public class ErrorRecord
    {
        readonly string _text;
        public ErrorRecord(string text) { _text = text; }
        public override string ToString() => _text;
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        readonly StringBuilder _script = new StringBuilder();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddScript(string script)
        {
            _script.AppendLine(script);
            return this;
        }

        /// <summary>Runs the script; the host writes one line a result: O (output), E (error record) or X (the
        /// exception that stopped the script), then the text in base64.</summary>
        public Collection<PSObject> Invoke()
        {
            string host = Path.Combine(Path.GetDirectoryName(typeof(PowerShell).Assembly.Location), "PowerShell", "PsHost.dll");
            var start = new ProcessStartInfo("dotnet", "\"" + host + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            var output = new Collection<PSObject>();
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(_script.ToString());
                process.StandardInput.Close();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (line.Length < 2) continue;
                    string text = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(2)));
                    if (line[0] == 'O') output.Add(new PSObject(text));
                    else if (line[0] == 'E') Streams.Error.Add(new ErrorRecord(text));
                    else throw new InvalidOperationException(text);
                }
                process.WaitForExit();
            }
            return output;
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Runspace : IDisposable
    {
        public PSThreadOptions ThreadOptions { get; set; }
        public void Open() { }
        public void Dispose() { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }
}
