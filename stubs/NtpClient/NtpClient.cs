// Stand-in for the NtpClient package (not served here), with the members NorsaFen calls:
// NtpPacket (the 48 bytes of an SNTP packet and the times in it) and NtpConnection, an SNTP
// client (RFC 4330) over UDP port 123.
using System;
using System.Net;
using System.Net.Sockets;

namespace NtpClient
{
    public class NtpPacket
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public byte[] Bytes { get; set; } = new byte[48];

        /// <summary>The server's transmit time, in UTC.</summary>
        public DateTime TransmitTimestamp
        {
            get
            {
                ulong seconds = 0, fraction = 0;
                for (int i = 0; i < 4; i++)
                {
                    seconds = (seconds << 8) | Bytes[40 + i];
                    fraction = (fraction << 8) | Bytes[44 + i];
                }
                return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
            }
        }
    }

    public class NtpConnection
    {
        readonly string _server;

        public NtpConnection(string server)
        {
            _server = server;
        }

        public DateTime GetUtc()
        {
            var request = new NtpPacket();
            request.Bytes[0] = (4 << 3) | 3; // version 4, client mode
            IPAddress address;
            if (!IPAddress.TryParse(_server, out address)) address = Dns.GetHostAddresses(_server)[0];
            using (var client = new UdpClient(address.AddressFamily))
            {
                client.Client.ReceiveTimeout = 5000;
                client.Send(request.Bytes, 48, new IPEndPoint(address, 123));
                IPEndPoint from = null;
                byte[] reply = client.Receive(ref from);
                if (reply.Length < 48 || (reply[0] & 7) != 4) throw new InvalidOperationException("No valid NTP reply from " + _server + ".");
                return new NtpPacket { Bytes = reply }.TransmitTimestamp;
            }
        }
    }
}
