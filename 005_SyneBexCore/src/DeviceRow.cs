/*
 * Defines the 16-column inventory row layout and builds that row from a Device. The column
 * constants are the only link between the array positions in Format and consumers such as
 * DeviceCsvExporter, so reordering the array means changing the constants to match.
 */
using System;
using SyneBex.Core.Models;

namespace SyneBex.Core
{
    public static class DeviceRow
    {
        public const int ColumnCount = 16;

        public const int StatusColumn = 0;
        public const int HostnameColumn = 1;
        public const int CommonNameColumn = 2;
        public const int CertNameTlsColumn = 3;
        public const int CertDateTlsColumn = 4;
        public const int CertName802Column = 5;
        public const int CertDate802Column = 6;
        public const int AutoColumn = 7;
        public const int OnlineColumn = 8;
        public const int LastContactColumn = 9;
        public const int CommandFileColumn = 10;
        public const int ActualCommandColumn = 11;
        public const int CommandStatusColumn = 12;
        public const int SerialNumberColumn = 13;
        public const int DeviceTypeColumn = 14;
        public const int NotesColumn = 15;

        /// <summary>
        /// Lists 11 of the 16 columns; Hostname, CommonName, Online, CommandFile and Notes are left
        /// out.
        /// </summary>
        public static readonly int[] PolledColumns =
        {
            StatusColumn, CertNameTlsColumn, CertDateTlsColumn, CertName802Column, CertDate802Column,
            AutoColumn, LastContactColumn, ActualCommandColumn, CommandStatusColumn,
            SerialNumberColumn, DeviceTypeColumn
        };

        public const string AutoMarker = "x";

        /// <summary>
        /// The inventory row for a device, with dates normalised to the stored formats.
        /// </summary>
        public static string[] Format(Device device)
        {
            if (device == null) throw new ArgumentNullException("device");

            // The entries are in column-index order, so each entry's position must equal its
            // column constant. Status is written as its numeric enum value, unparsable certificate
            // dates come out empty, and Notes is filled from Comment.
            return new[]
            {
                ((long)device.Status).ToString(),
                device.Hostname ?? String.Empty,
                device.CommonName ?? String.Empty,
                device.CertNameTls ?? String.Empty,
                LcmDate.ToStoredDateOnly(device.CertDateTls),
                device.CertName802 ?? String.Empty,
                LcmDate.ToStoredDateOnly(device.CertDate802),
                device.Auto ? AutoMarker : String.Empty,
                String.Empty, // online state is not a database column
                LcmDate.FormatLastContact(device.LastContact),
                device.CommandFile ?? String.Empty,
                device.ActualCommand ?? String.Empty,
                device.CommandStatus ?? String.Empty,
                device.SerialNumber ?? String.Empty,
                device.DeviceType ?? String.Empty,
                device.Comment ?? String.Empty
            };
        }

        public static bool KeepsPreviousValueWhenEmpty(int column)
        {
            // Only SerialNumberColumn and DeviceTypeColumn return true; every other index,
            // including out-of-range ones, returns false.
            return column == SerialNumberColumn || column == DeviceTypeColumn;
        }
    }
}
