// Stand-in for WMI (System.Management; Windows Management Instrumentation is a Windows host, and Mono's
// System.Management throws NotImplementedException): the one query WS2 makes,
//   SELECT ProcessId, CommandLine, Name FROM Win32_Process WHERE Name='<name>'
// answered from /proc. A process's Name is the file name of its argv[0] with ".exe" added, as Windows names images.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> _properties;
        internal ManagementObject(Dictionary<string, object> properties) { _properties = properties; }
        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> _objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }
        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _name;

        public ManagementObjectSearcher(string queryString)
        {
            Match match = Regex.Match(queryString, @"FROM\s+Win32_Process\s+WHERE\s+Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            if (!match.Success) throw new NotSupportedException("Only Win32_Process queries by Name: " + queryString);
            _name = match.Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(folder), out int pid)) continue;
                string[] argv;
                try { argv = File.ReadAllText(Path.Combine(folder, "cmdline")).TrimEnd('\0').Split('\0'); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                string name = Path.GetFileName(argv[0]) + ".exe";
                if (argv[0].Length == 0 || !string.Equals(name, _name, StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(new ManagementObject(new Dictionary<string, object>
                {
                    ["ProcessId"] = (uint)pid,
                    ["CommandLine"] = string.Join(" ", argv),
                    ["Name"] = name
                }));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }
}
