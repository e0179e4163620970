/*
 * Writes device inventories as semicolon-separated text in Windows-1252 with CRLF line endings, in
 * either a 14-column filtered layout or a 16-column full layout. Each Device is first turned into
 * its DeviceRow cell array. The join methods then pick cells out of that array by the DeviceRow
 * column constants, so the output column order is set here and not by the array order. The path
 * overloads create or overwrite the file and dispose the writer when writing ends. Cells are
 * written as they are, without quoting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SyneBex.Core.Models;

namespace SyneBex.Core
{
    public static class DeviceCsvExporter
    {
        /// <summary>
        /// The names follow the order JoinFiltered emits. The first six columns are the ones
        /// DeviceCsvImporter reads back, and the leading "IP/Hostname" is the prefix the importer
        /// skips as a header.
        /// </summary>
        public const string FilteredHeader =
            "IP/Hostname;CommonName;CommandFile;SerialNumber;Last Contact;Device Type;Status;TLS Cert Name;TLS Cert Date;802.1X Cert Name;802.1X Cert Date;Auto;Online;Notes";

        /// <summary>
        /// Matches JoinFull: this layout puts DeviceID second, adds Actual Command and CMD Status,
        /// and leaves out Online.
        /// </summary>
        public const string FullHeader =
            "Status;DeviceID;IP/Hostname;CommonName;CommandFile;SerialNumber;TLS Cert Name;TLS Cert Date;802.1X Cert Name;802.1X Cert Date;Auto;Last Contact;Actual Command;CMD Status;Device Type;Notes";

        /// <summary>
        /// Each row must be a DeviceRow-shaped array of at least 16 cells, because NotesColumn is
        /// index 15; a shorter row throws IndexOutOfRangeException after the header and earlier
        /// rows have already been written.
        /// </summary>
        public static void ExportFiltered(TextWriter writer, IEnumerable<string[]> rows)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            if (rows == null) throw new ArgumentNullException("rows");

            WriteLine(writer, FilteredHeader);
            foreach (var row in rows)
                WriteLine(writer, JoinFiltered(row));
        }

        public static void ExportFiltered(TextWriter writer, IEnumerable<Device> devices)
        {
            if (devices == null) throw new ArgumentNullException("devices");

            // Select is lazy, so each device is formatted only when its line is written.
            ExportFiltered(writer, devices.Select(DeviceRow.Format));
        }

        public static void ExportFiltered(string path, IEnumerable<string[]> rows)
        {
            using (var writer = OpenWriter(path))
                ExportFiltered(writer, rows);
        }

        public static void ExportFiltered(string path, IEnumerable<Device> devices)
        {
            using (var writer = OpenWriter(path))
                ExportFiltered(writer, devices);
        }

        public static void ExportAll(TextWriter writer, IEnumerable<Device> devices)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            if (devices == null) throw new ArgumentNullException("devices");

            WriteLine(writer, FullHeader);
            foreach (var device in devices)
                WriteLine(writer, JoinFull(device.DeviceId, DeviceRow.Format(device)));
        }

        public static void ExportAll(string path, IEnumerable<Device> devices)
        {
            using (var writer = OpenWriter(path))
                ExportAll(writer, devices);
        }

        static StreamWriter OpenWriter(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path must not be empty.", "path");

            // Passing false overwrites any existing file instead of appending to it.
            return new StreamWriter(path, false, Encoding.GetEncoding(1252));
        }

        static void WriteLine(TextWriter writer, string line)
        {
            // The line ending is written literally, so the output uses CRLF whatever the writer's
            // NewLine is.
            writer.Write(line);
            writer.Write("\r\n");
        }

        static string Cell(string[] cells, int column)
        {
            // A null cell is written as an empty field.
            return cells[column] ?? String.Empty;
        }

        static string JoinFiltered(string[] cells)
        {
            return String.Join(";", new[]
            {
                Cell(cells, DeviceRow.HostnameColumn),
                Cell(cells, DeviceRow.CommonNameColumn),
                Cell(cells, DeviceRow.CommandFileColumn),
                Cell(cells, DeviceRow.SerialNumberColumn),
                Cell(cells, DeviceRow.LastContactColumn),
                Cell(cells, DeviceRow.DeviceTypeColumn),
                Cell(cells, DeviceRow.StatusColumn),
                Cell(cells, DeviceRow.CertNameTlsColumn),
                Cell(cells, DeviceRow.CertDateTlsColumn),
                Cell(cells, DeviceRow.CertName802Column),
                Cell(cells, DeviceRow.CertDate802Column),
                Cell(cells, DeviceRow.AutoColumn),
                Cell(cells, DeviceRow.OnlineColumn),
                Cell(cells, DeviceRow.NotesColumn)
            });
        }

        static string JoinFull(long deviceId, string[] cells)
        {
            // DeviceId is formatted with the invariant culture, so the number never picks up
            // culture-specific formatting.
            return String.Join(";", new[]
            {
                Cell(cells, DeviceRow.StatusColumn),
                deviceId.ToString(CultureInfo.InvariantCulture),
                Cell(cells, DeviceRow.HostnameColumn),
                Cell(cells, DeviceRow.CommonNameColumn),
                Cell(cells, DeviceRow.CommandFileColumn),
                Cell(cells, DeviceRow.SerialNumberColumn),
                Cell(cells, DeviceRow.CertNameTlsColumn),
                Cell(cells, DeviceRow.CertDateTlsColumn),
                Cell(cells, DeviceRow.CertName802Column),
                Cell(cells, DeviceRow.CertDate802Column),
                Cell(cells, DeviceRow.AutoColumn),
                Cell(cells, DeviceRow.LastContactColumn),
                Cell(cells, DeviceRow.ActualCommandColumn),
                Cell(cells, DeviceRow.CommandStatusColumn),
                Cell(cells, DeviceRow.DeviceTypeColumn),
                Cell(cells, DeviceRow.NotesColumn)
            });
        }
    }
}
