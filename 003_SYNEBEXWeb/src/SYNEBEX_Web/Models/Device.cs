/*
 * Identifies one device by host name, common name and serial number.
 */
namespace SYNEBEX_Web.Models
{
    public class Device
    {
        public string HostName { get; set; }
        public string CommonName { get; set; }
        public string SerialNumber { get; set; }
    }
}
