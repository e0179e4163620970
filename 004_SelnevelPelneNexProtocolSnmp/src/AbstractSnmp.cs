using System;
using System.Collections.Generic;
using System.Net;
using Selnevel.PelneNex.Protocol.Snmp.Communication;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Message;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    /// <summary>
    /// A base class for both asynchronous and synchronous SNMP classes.
    /// </summary>
    /// <remarks>
    /// This class provides two methods sendUnicast and sendBroadcast.
    /// These methods take care of send buffer serialization 
    /// and receive buffer deserialization by using inheritance 
    /// and CreationFactory design patterns.
    /// </remarks>
    public abstract class AbstractSnmp
    {
        /// <summary>
        /// Sends unicast packet.
        /// </summary>
        /// <param name="i_dstIpAddress">Destination IP address</param>
        /// <param name="i_message">Message that will be sent.</param>
        /// <param name="i_timeoutMillisec">Timeout in millisecond</param>
        /// <param name="i_maxRetry">Maximum number of retry.</param>
        /// <returns>If succeeded, SNMP message that can be interpreted by external function calls.
        ///   If failed, null is returned.</returns>
        protected ISnmpMessage sendUnicast(IPAddress i_dstIpAddress, ISnmpMessage i_message, int i_timeoutMillisec, int i_maxRetry)
        {
            // Bad arguments throw, but every send or parse failure below returns null instead.
            if (i_dstIpAddress == null) throw new ArgumentNullException();
            if (i_message == null) throw new ArgumentNullException();
            if (i_maxRetry < 0) throw new ArgumentOutOfRangeException();

            byte[] sendBuff = i_message.ToByteArray();

            try
            {
                // Timeout and retries are handled inside Unicast. Here a null or an empty buffer
                // both mean no answer.
                byte[] receiveBuff = new Unicast().SendMessage(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_dstIpAddress, sendBuff, i_timeoutMillisec, i_maxRetry);

                if (null == receiveBuff)
                {
                    return null;
                }

                if (0 == receiveBuff.Length)
                {
                    return null;
                }

                // A malformed reply makes Create throw, and the catch below turns that into null
                // as well.
                return new SnmpMessageFactory().Create(receiveBuff);

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends broad cast packet.
        /// </summary>
        /// <param name="i_dstGroupAddress">Destination subnet address</param>
        /// <param name="i_message">Message that will be sent.</param>
        /// <param name="i_timeoutMillisec">Timeout in millisecond</param>
        /// <returns>A list of KeyValuePairs that contains source IP address and 
        ///   SNMP message that can be interpreted with external function calls.
        ///   If sending failed, the list is empty.</returns>
        protected System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>> sendBroadcast(IPAddress i_dstGroupAddress, ISnmpMessage i_message, int i_timeoutMillisec)
        {
            // Returns every response that parsed, keyed by sender address. A failed send yields an
            // empty list rather than an exception.
            if (i_dstGroupAddress == null) throw new ArgumentNullException();
            if (i_message == null) throw new ArgumentNullException();

            System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>> kvpList = new System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>>();
            byte[] sendBuff = i_message.ToByteArray();
            Broadcast b = new Broadcast();

            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IPAddress, byte[]>> receivedList;
            try
            {
                receivedList = b.SendMessage(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_dstGroupAddress, sendBuff, i_timeoutMillisec);
            }
            catch
            {
                receivedList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IPAddress, byte[]>>();
            }

            ISnmpMessageFactory f = new SnmpMessageFactory();
            foreach (KeyValuePair<IPAddress, byte[]> kvp in receivedList)
            {
                try
                {
                    // Null and empty payloads are skipped before parsing, so they never reach the
                    // factory.
                    if (kvp.Value == null) continue;
                    if (kvp.Value.Length == 0) continue;
                    ISnmpMessage c = f.Create(kvp.Value);
                    kvpList.Add(new KeyValuePair<IPAddress, ISnmpMessage>(kvp.Key, c));
                }
                catch
                {
                    // Ignore malformed datagrams so one bad response cannot break discovery.
                }
            }

            return kvpList;
        }

        /// <summary>
        /// Sends broad cast packet. This API will raise the delegate function everytime the response is returned.
        /// </summary>
        /// <param name="i_dstGroupAddress">Destination subnet address</param>
        /// <param name="i_message">Message that will be sent.</param>
        /// <param name="i_timeoutMillisec">Timeout in millisecond</param>
        /// <param name="i_callback">Callback method to return the value.</param>
        /// <returns>A list of KeyValuePairs that contains source IP address and 
        ///   SNMP message that can be interpreted with external function calls.
        ///   If sending failed, the list is empty.</returns>
        protected System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>> sendBroadcast(IPAddress i_dstGroupAddress, ISnmpMessage i_message, int i_timeoutMillisec, BroadcastCallback i_callback)
        {
            if (i_dstGroupAddress == null) throw new ArgumentNullException();
            if (i_message == null) throw new ArgumentNullException();
            if (i_callback == null) throw new ArgumentNullException();

            // The callback is stored on the instance because broadcastCallback reads it from
            // there. A later callback broadcast on the same instance replaces it.
            this.m_internalCallback = i_callback;
            System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>> kvpList = new System.Collections.Generic.List<KeyValuePair<IPAddress, ISnmpMessage>>();
            byte[] sendBuff = i_message.ToByteArray();
            Broadcast b = new Broadcast();

            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IPAddress, byte[]>> receivedList;
            try
            {
                // Responses reach the caller's callback as they arrive through broadcastCallback.
                // Whatever SendMessage returns is then parsed again into the list below.
                receivedList = b.SendMessage(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_dstGroupAddress, sendBuff, i_timeoutMillisec, this.broadcastCallback);
            }
            catch
            {
                receivedList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<IPAddress, byte[]>>();
            }

            ISnmpMessageFactory f = new SnmpMessageFactory();
            foreach (KeyValuePair<IPAddress, byte[]> kvp in receivedList)
            {
                try
                {
                    if (kvp.Value == null) continue;
                    if (kvp.Value.Length == 0) continue;
                    ISnmpMessage c = f.Create(kvp.Value);
                    kvpList.Add(new KeyValuePair<IPAddress, ISnmpMessage>(kvp.Key, c));
                }
                catch
                {
                    // Ignore malformed datagrams so one bad response cannot break discovery.
                }
            }

            return kvpList;
        }

        /// <summary>
        /// This method will be called everytime the response is coming in.
        /// </summary>
        /// <param name="i_ipAddress">Source device IP Address</param>
        /// <param name="i_receivedBytes">Received binary array.</param>
        private void broadcastCallback(IPAddress i_ipAddress, Byte[] i_receivedBytes)
        {
            // Runs once per incoming datagram. Null or empty data, a missing callback and a parse
            // failure each drop that datagram silently.
            if (i_receivedBytes == null) return;
            if (m_internalCallback == null) return;

            ISnmpMessageFactory f = new SnmpMessageFactory();
            try
            {
                if (i_receivedBytes == null) return;
                if (i_receivedBytes.Length == 0) return;
                ISnmpMessage c = f.Create(i_receivedBytes);
                // An exception thrown by the caller's callback is also swallowed by the catch
                // below.
                m_internalCallback(i_ipAddress, c);
            }
            catch
            {
                // Ignore malformed datagrams from unexpected responders.
            }
        }



        /// <summary>
        /// This is the common delegate used during asynchronous callback.
        /// </summary>
        protected delegate void BroadcastCallback(IPAddress i_ipAddress, ISnmpMessage i_snmpMessage);


        #region private parameters
        /// <summary>
        /// Callback to raise once response is returned.
        /// </summary>
        protected BroadcastCallback m_internalCallback;
        #endregion
    }
}
