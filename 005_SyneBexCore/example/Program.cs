// An example caller of SyneBex.Core: it hands in its own IIniFile and IDeviceRepository,
// evaluates the licence, imports devices from a CSV file, filters them and exports them.
// Usage: mono SyneBexCoreExample.exe [devices.csv] [filter] [export.csv]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyneBex.Core;
using SyneBex.Core.Abstractions;
using SyneBex.Core.Licensing;
using SyneBex.Core.Licensing.Adapters;
using SyneBex.Core.Models;

namespace SyneBex.Core.Example
{
    /// <summary>A plain INI file: [section] lines and key=value lines.</summary>
    sealed class PlainIniFile : IIniFile
    {
        readonly string _path;

        public PlainIniFile(string path) { _path = path; }

        public string Read(string section, string key, string defaultValue)
        {
            string value;
            return Load().TryGetValue(section + "\n" + key, out value) ? value : defaultValue;
        }

        public void Write(string section, string key, string value)
        {
            var entries = Load();
            entries[section + "\n" + key] = value;
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Key.Split('\n')[0]))
            {
                lines.Add("[" + group.Key + "]");
                lines.AddRange(group.Select(e => e.Key.Split('\n')[1] + "=" + e.Value));
            }
            File.WriteAllLines(_path, lines);
        }

        Dictionary<string, string> Load()
        {
            var entries = new Dictionary<string, string>();
            string section = "";
            if (!File.Exists(_path)) return entries;
            foreach (string line in File.ReadAllLines(_path))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains("=")) entries[section + "\n" + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            return entries;
        }
    }

    /// <summary>Keeps the imported devices in memory.</summary>
    sealed class MemoryDeviceRepository : IDeviceRepository
    {
        public readonly List<Device> Devices = new List<Device>();

        public bool CommonNameExists(string commonName)
        {
            return Devices.Any(d => String.Equals(d.CommonName, commonName, StringComparison.OrdinalIgnoreCase));
        }

        public void Import(string hostname, string commonName, string commandFile, string serialNumber,
            string lastContact, bool auto, string deviceType)
        {
            Devices.Add(new Device
            {
                DeviceId = Devices.Count + 1, Hostname = hostname, CommonName = commonName, CommandFile = commandFile,
                SerialNumber = serialNumber, LastContact = lastContact, Auto = auto, DeviceType = deviceType
            });
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            var paths = AppPaths.ForCurrentProcess();
            LicenceStatus licence = new LicenceService(new IniLicenceSettings(new PlainIniFile(paths.OwnIni))).Evaluate();
            Console.WriteLine("Licence: " + licence.State + ", " + licence.DaysRemaining + " days left, installation " + licence.InstallationId);
            if (!licence.IsUsable)
                return 1;

            var repository = new MemoryDeviceRepository();
            var importer = new DeviceCsvImporter(repository, name => File.Exists(paths.CommandFile(name)));
            DeviceCsvImportResult result = importer.ImportFile(args.Length > 0 ? args[0] : Path.Combine(paths.Base, "devices.csv"));
            Console.WriteLine("Imported " + result.Imported + ", already there " + result.AlreadyExisting + ", skipped " + result.Skipped);

            var found = DeviceFilter.Apply(repository.Devices, args.Length > 1 ? args[1] : "").ToList();
            foreach (var device in found)
                Console.WriteLine(String.Join(";", DeviceRow.Format(device)));

            string export = args.Length > 2 ? args[2] : Path.Combine(paths.Base, "export.csv");
            DeviceCsvExporter.ExportFiltered(export, found);
            Console.WriteLine("Exported " + found.Count + " devices to " + export);
            return 0;
        }
    }
}
