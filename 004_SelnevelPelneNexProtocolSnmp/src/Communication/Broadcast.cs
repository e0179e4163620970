using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Selnevel.PelneNex.Protocol.Snmp.Communication
{
    /// <summary>Called for each answer as it arrives.</summary>
    public delegate void BroadcastCallback(IPAddress i_ipAddress, byte[] i_receivedBytes);

    /// <summary>
    /// Sends one UDP datagram to a broadcast address and collects every answer until the timeout.
    /// </summary>
    public class Broadcast
    {
        public List<KeyValuePair<IPAddress, byte[]>> SendMessage(int i_srcPort, int i_dstPort, IPAddress i_dstIpAddress, byte[] i_message, int i_timeoutMillisec)
        {
            return SendMessage(i_srcPort, i_dstPort, i_dstIpAddress, i_message, i_timeoutMillisec, null);
        }

        public List<KeyValuePair<IPAddress, byte[]>> SendMessage(int i_srcPort, int i_dstPort, IPAddress i_dstIpAddress, byte[] i_message, int i_timeoutMillisec, BroadcastCallback i_callback)
        {
            var answers = new List<KeyValuePair<IPAddress, byte[]>>();
            using (var client = new UdpClient(i_srcPort, i_dstIpAddress.AddressFamily))
            {
                client.EnableBroadcast = true;
                client.Send(i_message, i_message.Length, new IPEndPoint(i_dstIpAddress, i_dstPort));
                DateTime end = DateTime.UtcNow.AddMilliseconds(i_timeoutMillisec);
                for (int left = i_timeoutMillisec; left > 0; left = (int)(end - DateTime.UtcNow).TotalMilliseconds)
                {
                    client.Client.ReceiveTimeout = left;
                    IPEndPoint from = null;
                    byte[] answer;
                    try
                    {
                        answer = client.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    answers.Add(new KeyValuePair<IPAddress, byte[]>(from.Address, answer));
                    if (i_callback != null) i_callback(from.Address, answer);
                }
            }
            return answers;
        }
    }
}
