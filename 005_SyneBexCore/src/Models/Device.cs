/*
 * Holds one device's stored record as mutable properties, with dates kept as strings rather than
 * DateTime.
 */
using SyneBex.Core.Abstractions;

namespace SyneBex.Core.Models
{
    public sealed class Device
    {
        public long DeviceId { get; set; }
        public DeviceStatus Status { get; set; }
        public string Hostname { get; set; }
        public string CommonName { get; set; }
        /// <summary>
        /// Comment is the value DeviceRow puts in the Notes column.
        /// </summary>
        public string Comment { get; set; }

        public string CertNameTls { get; set; }
        /// <summary>
        /// Certificate dates are text; DeviceRow.Format shows them as yyyy-MM-dd, or as empty when
        /// they cannot be parsed.
        /// </summary>
        public string CertDateTls { get; set; }
        public string CertName802 { get; set; }
        public string CertDate802 { get; set; }

        /// <summary>
        /// Auto shows as "x" in rows and matches the word "auto" in DeviceFilter.
        /// </summary>
        public bool Auto { get; set; }
        public string LastContact { get; set; }
        public string LastSslCertCheck { get; set; }
        public string Last802CertCheck { get; set; }

        public string CommandFile { get; set; }
        public long ActualCommandNo { get; set; }
        public string ActualCommand { get; set; }
        public string CommandStatus { get; set; }
        public long CommandHandle { get; set; }
        public string ErrorTime { get; set; }
        public long ErrorCounter { get; set; }

        public string SerialNumber { get; set; }
        public bool NextTimeTask { get; set; }
        public string WorkingOn { get; set; }

        public long LmErrorCounter { get; set; }
        public long FinalErrorCounter { get; set; }

        public string DeviceType { get; set; }
    }
}
