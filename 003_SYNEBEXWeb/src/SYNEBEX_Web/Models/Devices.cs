/*
 * Row describing a managed device: its status, assigned command file, certificate details and
 * pending command flags.
 */
using System;

namespace SYNEBEX_Web.Models
{
    public class Devices
    {
        public Int32 DeviceID { get; set; }
        public string HostName { get; set; }
        public int Status { get; set; }
        public string CommonName { get; set; }
        public string SerialNumber { get; set; }
        public string CommandFile { get; set; }
        public bool Auto { get; set; }
        /// <summary>
        /// These get-only properties have no setter, so neither JSON binding nor object
        /// initialisers can assign them.
        /// </summary>
        public string CertDateTLS { get; }
        public string CertNameTLS { get; }
        public string CertDate802 { get; }
        public string CertName802 { get; }
        public string LastContact { get; }
        public string ActualCommand { get; set; }
        public string CommandStatus { get; set; }
        public string Comment { get; set; }
        public string DeviceType { get; set; }
        public bool SetYesterday { get; set; }
        public bool ResetCommand { get; set; }
        public bool StartService { get; set; }
    }
}
