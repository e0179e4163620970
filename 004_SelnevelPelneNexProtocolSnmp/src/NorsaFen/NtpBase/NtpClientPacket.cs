using NtpClient;
using NorsaFen.NtpBase;
using System.Net.Sockets;

namespace NorsaFen.NtpBase
{
    /// <summary>
    /// Class that can parse an NTP packet that has been received
    /// </summary>
    public class NtpClientPacket : NtpPacket
    {
        public NtpClientPacket(byte[] serverResponse)
        {
            // The server bytes are handed to NtpPacket as received, with no length or format check
            // here.
            Bytes = serverResponse;
        }
    }
}
