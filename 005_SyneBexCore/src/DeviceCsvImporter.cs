/*
 * Reads semicolon-separated device lines and adds each new device through the repository, counting
 * how many were imported, how many already existed by common name and how many were skipped.
 * Fields are taken by position: hostname, common name, command file, serial number, last contact
 * and device type. This is the order of the first six columns DeviceCsvExporter writes in its
 * filtered layout. The injected commandFileExists callback supplies the flag passed with each
 * import.
 */
using System;
using System.IO;
using System.Text;
using SyneBex.Core.Abstractions;

namespace SyneBex.Core
{
    public sealed class DeviceCsvImporter
    {
        private const string HeaderPrefix = "IP/Hostname";

        private readonly IDeviceRepository _repository;
        private readonly Func<string, bool> _commandFileExists;

        public DeviceCsvImporter(IDeviceRepository repository, Func<string, bool> commandFileExists)
        {
            _repository = repository ?? throw new ArgumentNullException("repository");
            _commandFileExists = commandFileExists ?? throw new ArgumentNullException("commandFileExists");
        }

        public DeviceCsvImportResult ImportFile(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path must not be empty.", "path");

            var encoding = Encoding.GetEncoding(1252);
            // Windows-1252 is only the fallback; a byte-order mark at the start of the file
            // switches the reader to the encoding that mark names.
            using (var reader = new StreamReader(path, encoding, true))
                return Import(reader);
        }

        public DeviceCsvImportResult Import(TextReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            int imported = 0;
            int alreadyExisting = 0;
            int skipped = 0;

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines, lines starting with '#' and header lines are passed over and are
                // not counted as skipped.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line.StartsWith(HeaderPrefix, StringComparison.Ordinal))
                    continue;

                string[] parts = line.Split(';');
                // A line without a semicolon has a single field and is counted as skipped.
                if (parts.Length < 2)
                {
                    skipped++;
                    continue;
                }

                string hostname = parts[0];
                string commonName = parts[1];
                string commandFile = parts.Length > 2 ? parts[2] : String.Empty;
                string serialNumber = parts.Length > 3 ? parts[3] : String.Empty;

                string lastContact = String.Empty;
                if (parts.Length > 4)
                {
                    DateTime supplied;
                    // Last contact keeps its original text only when LcmDate.TryParse accepts it;
                    // an unreadable date becomes empty, but the line is still imported.
                    lastContact = LcmDate.TryParse(parts[4], out supplied) ? parts[4] : String.Empty;
                }

                // The hostname and the common name must both be non-empty; fields are not trimmed,
                // so a single space counts as a value.
                if (hostname.Length == 0 || commonName.Length == 0)
                {
                    skipped++;
                    continue;
                }

                // The common name is the duplicate key: a line whose name already exists is
                // counted and skipped, and none of its other fields are applied.
                if (_repository.CommonNameExists(commonName))
                {
                    alreadyExisting++;
                    continue;
                }

                string deviceType = parts.Length > 5 ? parts[5] : String.Empty;
                // Any fields after the sixth are ignored.
                _repository.Import(hostname, commonName, commandFile, serialNumber,
                    lastContact, _commandFileExists(commandFile), deviceType);
                imported++;
            }

            return new DeviceCsvImportResult(imported, alreadyExisting, skipped);
        }
    }

    public sealed class DeviceCsvImportResult
    {
        public DeviceCsvImportResult(int imported, int alreadyExisting, int skipped)
        {
            Imported = imported;
            AlreadyExisting = alreadyExisting;
            Skipped = skipped;
        }

        public int Imported { get; }
        public int AlreadyExisting { get; }
        public int Skipped { get; }
    }
}
