using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Selnevel.PelneNex.Protocol.Snmp.Communication
{
    /// <summary>
    /// Sends one UDP datagram and waits for the answer, resending it up to maxRetry more times.
    /// </summary>
    public class Unicast
    {
        /// <param name="i_timeoutMillisec">time to wait for each answer; 0 waits without end</param>
        /// <returns>the answer's bytes, or null when none came</returns>
        public byte[] SendMessage(int i_srcPort, int i_dstPort, IPAddress i_dstIpAddress, byte[] i_message, int i_timeoutMillisec, int i_maxRetry)
        {
            var remote = new IPEndPoint(i_dstIpAddress, i_dstPort);
            using (var client = new UdpClient(i_srcPort, i_dstIpAddress.AddressFamily))
            {
                client.Client.ReceiveTimeout = i_timeoutMillisec;
                for (int attempt = 0; attempt <= i_maxRetry; attempt++)
                {
                    client.Send(i_message, i_message.Length, remote);
                    try
                    {
                        IPEndPoint from = null;
                        return client.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        // No answer in time, or the port is closed: try again.
                    }
                }
            }
            return null;
        }

        public Task<byte[]> SendMessageAsync(int i_srcPort, int i_dstPort, IPAddress i_dstIpAddress, byte[] i_message, int i_timeoutMillisec, int i_maxRetry)
        {
            return Task.Run(() => SendMessage(i_srcPort, i_dstPort, i_dstIpAddress, i_message, i_timeoutMillisec, i_maxRetry));
        }
    }
}
