/*
 * Resolves host names to IPv4 address strings, and IP addresses back to host names, through the
 * system resolver; a failed lookup gives an empty string instead of an exception.
 */
using System.Net;
using System.Net.Sockets;

namespace SYNEBEX_Service
{
    internal static class DnsHelper
    {
        public static string GetIPFromHostName(string hostName)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(hostName);
                foreach (IPAddress ipAddress in addresses)
                {
                    // The first IPv4 address in resolver order is returned, so a host with only
                    // IPv6 addresses gets an empty string.
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork) 
                        return ipAddress.ToString();
                }
                    
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetHostNameFromIP(string ipAddress)
        {
            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(ipAddress);
                return hostEntry.HostName;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
