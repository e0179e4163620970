/*
 * Runs SNMPv3 exchanges under the user-based security model: engine ID discovery (unicast or
 * broadcast), time synchronization, Get, GetNext, subtree walk and Set. Each exchange builds a
 * plain-format message with a USM security header and registers a PDU. The USM object then
 * converts the message to the wire format, and it is sent with sendUnicast or sendBroadcast.
 * Replies are cast back to the wire format; for Get, GetNext and Set they are also decoded into a
 * plain message with the stored credentials. Callers first discover a device's engine ID, then
 * synchronize to get its boots and time. They pass the resulting SnmpV3UsmCommonParameters to
 * later requests on an instance built with a username, security flags, algorithms, passwords and a
 * context name. Every message ID comes from one counter shared by all instances, combined with an
 * engine boots value.
 */
using System;
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    public class SnmpV3Usm : AbstractSnmp
    {
        /// <summary>
        /// The constructor copies every array it stores, and no method assigns these fields
        /// afterwards. One instance therefore keeps one user, security level and context for its
        /// whole life; different credentials need another instance.
        /// </summary>
        private byte[] m_username;
        /// <summary>
        /// Never below MSG_MAX_SIZE_MIN, because the constructor raises smaller values to 484.
        /// </summary>
        private int m_msgMaxSize;
        /// <summary>
        /// Sent unchanged with Get, GetNext, walk and Set requests; only Synchronization_SetParam
        /// sends m_msgFlagsSync instead.
        /// </summary>
        private Message.Constants.MsgFlags m_msgFlags;
        private Message.Security.SnmpV3UserBasedSecurityModel.AuthenticationHashAlgorithm m_authenticationAlgorithm;
        /// <summary>
        /// May be null when the AuthFlag bit is clear in the flags; it is passed as-is to every USM
        /// object built for this user.
        /// </summary>
        private byte[] m_authenticationPassword;
        private Message.Security.SnmpV3UserBasedSecurityModel.PrivacyAlgorithm m_privacyAlgorithm;
        /// <summary>
        /// May be null when the PrivFlag bit is clear; like the authentication password, it is
        /// needed again to decode each reply.
        /// </summary>
        private byte[] m_privacyPassword;
        /// <summary>
        /// Placed in the plain message of every request built from this instance's settings; the
        /// throwaway instances used for discovery hold an empty array here.
        /// </summary>
        private byte[] m_contextName;

        /// <summary>
        /// Passed to createMsgId as the boots value by discovery and the static synchronization,
        /// which run before any boots value is known. The upper half of those message IDs is
        /// therefore zero and only the counter shows.
        /// </summary>
        private const int MSGID_FOR_ENGINEID_DISCOVERY = 0;
        private const int MSG_MAX_SIZE_MIN = 484;

        /// <summary>
        /// Lower 16 bits of every message ID. Being static, all instances and threads draw from one
        /// sequence, which wraps from 65535 back to 0.
        /// </summary>
        private static int m_msgIdLowerCounter = 0;  // for msgID make up
        /// <summary>
        /// Guards the read-and-increment in createMsgId, so concurrent callers never take the same
        /// counter value in one pass of the sequence.
        /// </summary>
        private static object sync = new object();

        /// <summary>
        /// ORs the bits of ReportableNoAuthNoPriv into the configured flags while keeping any auth
        /// and priv bits already set; only the synchronization request sends these flags.
        /// </summary>
        private Message.Constants.MsgFlags m_msgFlagsSync
        {
            get { return (this.m_msgFlags | Message.Constants.MsgFlags.ReportableNoAuthNoPriv); }
        }

        /// <summary>
        /// Builds an instance with a 484-byte message size, MD5 and DES named and no passwords.
        /// Because both passwords are null, the main constructor throws unless the chosen flags
        /// carry neither the AuthFlag nor the PrivFlag bit. Discovery and static synchronization
        /// use this form, with empty username and context name, only to get an object to send with.
        /// </summary>
        public SnmpV3Usm(byte[] i_username, byte[] i_contextName, bool i_isReportable)
            : this(MSG_MAX_SIZE_MIN, (i_isReportable ? Constants.MsgFlags.ReportableNoAuthNoPriv : Constants.MsgFlags.NoAuthNoPriv),
                   i_username,
                   Constants.AuthenticationHashAlgorithm.MD5, null, Constants.PrivacyAlgorithm.DES, null, i_contextName)
        {
        }

        /// <summary>
        /// Username and context name are required, and each password is required when its flag bit
        /// is set in i_msgFlags. The public Constants enums are converted here to the Message-layer
        /// enums the USM classes take.
        /// </summary>
        public SnmpV3Usm(int i_msgMaxSize,
                  Constants.MsgFlags i_msgFlags,
                  byte[] i_username, Constants.AuthenticationHashAlgorithm i_authenticationAlgorithm, byte[] i_authenticationPassword,
                  Constants.PrivacyAlgorithm i_privacyAlgorithm, byte[] i_privacyPassword,
                  byte[] i_contextName)
            : base()
        {
            // Throws ArgumentNullException without a parameter name; an empty array is accepted,
            // which the discovery helpers rely on.
            if (i_username == null) { throw new ArgumentNullException(); }
            if (i_contextName == null) { throw new ArgumentNullException(); }
            // All checks run before any field is set, so a throwing call leaves no partly filled
            // instance. A password passed while its bit is clear is still stored and handed to the
            // USM objects.
            if ((i_msgFlags & (Constants.MsgFlags)Constants.MsgFlagsBit.AuthFlag) != 0 && i_authenticationPassword == null) { throw new ArgumentNullException(); }
            if ((i_msgFlags & (Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag) != 0 && i_privacyPassword == null) { throw new ArgumentNullException(); }

            // Example: 300 becomes 484, while 1500 stays 1500.
            this.m_msgMaxSize = (i_msgMaxSize < MSG_MAX_SIZE_MIN ? MSG_MAX_SIZE_MIN : i_msgMaxSize);
            // Enum casts keep the underlying numbers, here and for the algorithms below, so the
            // public and Message-layer enums must stay numerically aligned.
            this.m_msgFlags = (Message.Constants.MsgFlags)i_msgFlags;
            // Cloned so that later changes to the caller's array cannot alter the stored identity;
            // the passwords and context name are copied the same way.
            this.m_username = (byte[])i_username.Clone();
            this.m_authenticationAlgorithm = (Message.Security.SnmpV3UserBasedSecurityModel.AuthenticationHashAlgorithm)i_authenticationAlgorithm;
            if (i_authenticationPassword != null) { this.m_authenticationPassword = (byte[])i_authenticationPassword.Clone(); }
            else { this.m_authenticationPassword = null; }
            this.m_privacyAlgorithm = (Message.Security.SnmpV3UserBasedSecurityModel.PrivacyAlgorithm)i_privacyAlgorithm;
            if (i_privacyPassword != null) { this.m_privacyPassword = (byte[])i_privacyPassword.Clone(); }
            else { this.m_privacyPassword = null; }
            this.m_contextName = (byte[])i_contextName.Clone();
        }

        /// <summary>Engine ID探索(ユニキャスト)を実行します。</summary>
        /// <param name="i_targetIp">対象装置のIPアドレスを指定します。</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)を指定します。</param>
        /// <param name="i_maxRetry">リトライ回数を指定します。</param>
        /// <param name="o_v3CommonParams">対象装置からの応答が、期待した内容であった場合、対象装置のEngine IDを入手し、Engine Boots, Engine Timeを初期化します。以降、その対象装置への通信の際は、本パラメータを指定してください。</param>
        /// <returns>対象装置からの応答が、期待した内容であった場合は、trueを返却します。</returns>
        public static bool EngineIdDiscovery_Unicast(System.Net.IPAddress i_targetIp, int i_timeoutMillisec, int i_maxRetry,
                                                     out SnmpV3UsmCommonParameters o_v3CommonParams)
        {
            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = Message.Security.SnmpV3UserBasedSecurityModel.GetProveInstance();
            // The probe message has a zero-boots message ID, a 484-byte maximum size and
            // reportable no-auth flags. It carries the probe USM's security parameters and an
            // empty context engine ID and context name.
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(MSGID_FOR_ENGINEID_DISCOVERY), MSG_MAX_SIZE_MIN, (Message.Constants.MsgFlags.ReportableNoAuthNoPriv), Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, new byte[] { }, new byte[] { });

            // An empty GetRequest is enough, because only the security header of the reply is read
            // and its PDU never is.
            Message.Pdu.GetRequest pdu = new Message.Pdu.GetRequest();
            requestMsg.RegisterPdu(pdu);
            // ConvertFormat on the same USM object that supplied the security parameters yields
            // the wire-format message the send call takes.
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            // A credential-free instance is built only to call sendUnicast; the timeout and retry
            // count come from the caller.
            Message.ISnmpMessage rcvMsg = new SnmpV3Usm(new byte[] { }, new byte[] { }, true).sendUnicast(i_targetIp, snmpV3CommunicationFormatMessage, i_timeoutMillisec, i_maxRetry);
            // On no reply, or a reply of another message type, the out value is a
            // default-constructed parameter set. Callers must therefore test the return value
            // before using it.
            if (rcvMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            Message.SnmpV3CommunicationFormatMessage convertedMsg = rcvMsg as Message.SnmpV3CommunicationFormatMessage;
            if (convertedMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            // Only the security parameters are parsed, without credentials. Any SNMPv3 reply,
            // report or response alike, is accepted, and its authoritative engine ID becomes the
            // discovered ID.
            Message.Security.SnmpV3UserBasedSecurityModel responserUsm = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters);
            // Only the engine ID is given here, and boots and time are left to that one-argument
            // constructor; Synchronization is the call that reads them from the device.
            o_v3CommonParams = new SnmpV3UsmCommonParameters(responserUsm.MsgAuthoritativeEngineId);
            return true;
        }

        /// <summary>Engine ID探索(ブロードキャスト)を実行します。</summary>
        /// <param name="i_targetIp">対象装置のIPアドレスを指定します。</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)を指定します。</param>
        /// <param name="i_maxRetry">リトライ回数を指定します。</param>
        /// <param name="o_v3CommonParamsKeyValuePairList">対象装置からの応答が、期待した内容であった場合は、応答を返してきた装置のキー(IPアドレス)と、Engine IDを入手し、Engine Boots, Engine Timeを初期化したものとのペアをリスト型で返却します。</param>
        /// <returns>対象装置からの応答が、期待した内容であった場合は、trueを返却します。</returns>
        public static bool EngineIdDiscovery_Broadcast(System.Net.IPAddress i_targetIp, int i_timeoutMillisec, int i_maxRetry,
                                                       out List<System.Collections.Generic.KeyValuePair<System.Net.IPAddress, SnmpV3UsmCommonParameters>> o_v3CommonParamsKeyValuePairList)
        {
            // Same probe request as the unicast discovery; only the sending step and the shape of
            // the result differ.
            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = Message.Security.SnmpV3UserBasedSecurityModel.GetProveInstance();
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(MSGID_FOR_ENGINEID_DISCOVERY), MSG_MAX_SIZE_MIN, (Message.Constants.MsgFlags.ReportableNoAuthNoPriv), Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, new byte[] { }, new byte[] { });

            Message.Pdu.GetRequest pdu = new Message.Pdu.GetRequest();
            requestMsg.RegisterPdu(pdu);
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            // sendBroadcast takes no retry count and returns pairs of source address and message,
            // or null.
            List<KeyValuePair<System.Net.IPAddress, Message.ISnmpMessage>> rcvMsgList = new SnmpV3Usm(new byte[] { }, new byte[] { }, true).sendBroadcast(i_targetIp, snmpV3CommunicationFormatMessage, i_timeoutMillisec);
            // A null list is the only case that returns false; the out list is then empty, not
            // null.
            if (rcvMsgList == null) { o_v3CommonParamsKeyValuePairList = new List<KeyValuePair<System.Net.IPAddress, SnmpV3UsmCommonParameters>>(); return false; }

            o_v3CommonParamsKeyValuePairList = new List<KeyValuePair<System.Net.IPAddress, SnmpV3UsmCommonParameters>>();
            // Pairs whose message is null or not an SNMPv3 wire message are skipped silently, so
            // true can come back with an empty list. Example: three replies, one of them null,
            // yield two entries in reply order.
            foreach (var pair in rcvMsgList)
            {
                if (pair.Value != null)
                {
                    Message.SnmpV3CommunicationFormatMessage convertedMsg = pair.Value as Message.SnmpV3CommunicationFormatMessage;
                    if (convertedMsg != null)
                    {
                        Message.Security.SnmpV3UserBasedSecurityModel responserUsm = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters);
                        o_v3CommonParamsKeyValuePairList.Add(new KeyValuePair<System.Net.IPAddress, SnmpV3UsmCommonParameters>(pair.Key, new SnmpV3UsmCommonParameters(responserUsm.MsgAuthoritativeEngineId)));
                    }
                }
            }
            return true;
        }

        /// <summary>同期をとります。</summary>
        /// <param name="i_targetIp">対象装置のIPアドレスを指定します。</param>
        /// <param name="i_targetEngineId">対象装置のEngineIDを指定します。</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)を指定します。</param>
        /// <param name="i_maxRetry">リトライ回数を指定します。</param>
        /// <param name="o_v3CommonParams">対象装置からの応答が、期待した内容であった場合、Engine Boots, Engine Timeの初期化をおこないます。</param>
        /// <returns>対象装置からの応答が、期待した内容（自身が登録されていない場合）の場合は、trueを返却します。</returns>
        public static bool Synchronization(System.Net.IPAddress i_targetIp, byte[] i_targetEngineId, int i_timeoutMillisec, int i_maxRetry,
                                           out SnmpV3UsmCommonParameters o_v3CommonParams)
        {
            // Unlike discovery, the USM object is built from the target's engine ID; the rest of
            // the request, including the zero-boots message ID, matches discovery.
            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = Message.Security.SnmpV3UserBasedSecurityModel.GetSynchronizeInstance(i_targetEngineId);
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(MSGID_FOR_ENGINEID_DISCOVERY), MSG_MAX_SIZE_MIN, (Message.Constants.MsgFlags.ReportableNoAuthNoPriv), Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, new byte[] { }, new byte[] { });

            Message.Pdu.GetRequest pdu = new Message.Pdu.GetRequest();
            requestMsg.RegisterPdu(pdu);
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            // Sent through a throwaway credential-free instance, as in discovery.
            Message.ISnmpMessage rcvMsg = new SnmpV3Usm(new byte[] { }, new byte[] { }, true).sendUnicast(i_targetIp, snmpV3CommunicationFormatMessage, i_timeoutMillisec, i_maxRetry);
            if (rcvMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            Message.SnmpV3CommunicationFormatMessage convertedMsg = rcvMsg as Message.SnmpV3CommunicationFormatMessage;
            if (convertedMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            // The reply is parsed without credentials. The engine ID stored in the result is the
            // caller's i_targetEngineId, not the one in the reply, while boots and time come from
            // the reply header.
            Message.Security.SnmpV3UserBasedSecurityModel responserUsm = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters);
            o_v3CommonParams = new SnmpV3UsmCommonParameters(i_targetEngineId, responserUsm.MsgAuthoritativeEngineBoots, responserUsm.MsgAuthoritativeEngineTime);
            return true;
        }

        /// <summary>同期をとります。</summary>
        /// <param name="i_targetIp">対象装置のIPアドレスを指定します。</param>
        /// <param name="i_targetEngineId">対象装置のEngineIDを指定します。</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)を指定します。</param>
        /// <param name="i_maxRetry">リトライ回数を指定します。</param>
        /// <param name="o_v3CommonParams">対象装置からの応答が、期待した内容であった場合、Engine Boots, Engine Timeの初期化をおこないます。</param>
        /// <returns>対象装置からの応答が、期待した内容（自身が登録されていない場合）の場合は、trueを返却します。</returns>
        public bool Synchronization_SetParam(System.Net.IPAddress i_targetIp, byte[] i_targetEngineId, int i_timeoutMillisec, int i_maxRetry,
                                              out SnmpV3UsmCommonParameters o_v3CommonParams)
        {
            // This USM object carries this instance's username, algorithms and passwords, so the
            // request goes out with the configured credentials.
            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = new Message.Security.SnmpV3UserBasedSecurityModel(
                i_targetEngineId,
                0, 0, // Engine Boots, Engine Timeは不明なので0とする。返却時に更新する。
                this.m_username,
                this.m_authenticationAlgorithm, this.m_authenticationPassword,
                this.m_privacyAlgorithm, this.m_privacyPassword
                );
            // The message ID is built from the zero boots value, and m_msgFlagsSync sets the
            // reportable bits. The context engine ID is the target's engine ID and the context
            // name is the configured one.
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(requesterUsm.MsgAuthoritativeEngineBoots), this.m_msgMaxSize, this.m_msgFlagsSync, Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, requesterUsm.MsgAuthoritativeEngineId, this.m_contextName);

            Message.Pdu.GetRequest pdu = new Message.Pdu.GetRequest();
            requestMsg.RegisterPdu(pdu);
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            // Unlike the static variant, this instance sends the request itself.
            Message.ISnmpMessage rcvMsg = this.sendUnicast(i_targetIp, snmpV3CommunicationFormatMessage, i_timeoutMillisec, i_maxRetry);
            if (rcvMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            Message.SnmpV3CommunicationFormatMessage convertedMsg = rcvMsg as Message.SnmpV3CommunicationFormatMessage;
            if (convertedMsg == null) { o_v3CommonParams = new SnmpV3UsmCommonParameters(); return false; }

            // 装置からの応答がエラー、つまりUsmのエラーの場合も正常系。これ以上の処理は実施しない。
            Message.Security.SnmpV3UserBasedSecurityModel responserUsm = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters);
            // The reply is parsed without credentials, so only header fields are read and its PDU
            // is never decoded; any SNMPv3 reply gives true with the reply's boots and time.
            o_v3CommonParams = new SnmpV3UsmCommonParameters(i_targetEngineId, responserUsm.MsgAuthoritativeEngineBoots, responserUsm.MsgAuthoritativeEngineTime);
            return true;
        }

        /// <summary>
        /// Each string OID is parsed in turn, and an entry that Utility.StringOidToUintArray
        /// rejects is dropped without an error. The request can therefore hold fewer varbinds than
        /// the input list, and if every entry fails, a GetRequest with no varbinds is sent.
        /// </summary>
        public bool GetRequest(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<string> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            List<uint[]> objectIdentifierList = new List<uint[]>();
            foreach (var val in i_objectIdentifierList)
            {
                uint[] uintArrayValue;
                if (Utility.StringOidToUintArray(val, out uintArrayValue))
                {
                    // The parsed array is cloned before it is stored in the list that is sent.
                    objectIdentifierList.Add((uint[])uintArrayValue.Clone());
                }
            }
            return this.GetRequest(i_target, i_v3UsmCommonParams, objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        public bool GetRequest(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            // A fresh GetRequest serves only as a template; the shared helper clones it before
            // adding any varbind.
            Message.Pdu.AbstractPdu pdu = new Message.Pdu.GetRequest();
            return this.getAndGetNextRequest_unicast(i_target, i_v3UsmCommonParams, pdu, i_objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        /// <summary>
        /// Parses OIDs as GetRequest does and dropped entries are skipped the same way. After a
        /// successful exchange, checkReportOID may replace the error status based on known report
        /// OIDs in the reply.
        /// </summary>
        public bool GetRequest_CheckReportOID(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<string> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            List<uint[]> objectIdentifierList = new List<uint[]>();
            foreach (var val in i_objectIdentifierList)
            {
                uint[] uintArrayValue;
                if (Utility.StringOidToUintArray(val, out uintArrayValue))
                {
                    objectIdentifierList.Add((uint[])uintArrayValue.Clone());
                }
            }
            Message.Pdu.AbstractPdu pdu = new Message.Pdu.GetRequest();
            bool result = this.getAndGetNextRequest_unicast(i_target, i_v3UsmCommonParams, pdu, objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
            // Runs only when a response exists; on failure the helper has already set
            // o_snmpResponse to null and returned false.
            if (result && o_snmpResponse != null) { o_snmpResponse = this.checkReportOID(o_snmpResponse); }
            return result;
        }

        /// <summary>
        /// Parses OIDs as GetRequest does, so unparsable strings are dropped silently rather than
        /// raising an error.
        /// </summary>
        public bool GetNextRequest(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<string> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            List<uint[]> objectIdentifierList = new List<uint[]>();
            foreach (var val in i_objectIdentifierList)
            {
                uint[] uintArrayValue;
                if (Utility.StringOidToUintArray(val, out uintArrayValue))
                {
                    objectIdentifierList.Add((uint[])uintArrayValue.Clone());
                }
            }
            return this.GetNextRequest(i_target, i_v3UsmCommonParams, objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        public bool GetNextRequest(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            // The GetNextRequest template makes the device return the next OID after each one
            // given, instead of the given one.
            Message.Pdu.AbstractPdu pdu = new Message.Pdu.GetNextRequest();
            return this.getAndGetNextRequest_unicast(i_target, i_v3UsmCommonParams, pdu, i_objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        /// <summary>
        /// Unlike GetRequest, an unparsable root is not skipped: ArgumentException is thrown before
        /// anything is sent.
        /// </summary>
        public void Walk(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        string i_rootObjectIdentifier, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_walkResult)
        {
            uint[] rootOid;
            if (!Utility.StringOidToUintArray(i_rootObjectIdentifier, out rootOid)) { throw new ArgumentException(); }
            this.Walk(i_target, i_v3UsmCommonParams, rootOid, i_timeoutMillisec, i_maxRetry, out o_walkResult);
        }

        /// <summary>
        /// Repeats GetNext from the root, one OID per request, and feeds each returned OID into the
        /// next request. It collects the varbinds that stay inside the root's subtree. There is no
        /// return value; any failure just ends the loop, and what was gathered so far is returned.
        /// </summary>
        public void Walk(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        uint[] i_rootObjectIdentifier, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_walkResult)
        {
            if (i_target == null) { throw new ArgumentNullException(); }
            if (i_v3UsmCommonParams == null) { throw new ArgumentNullException(); }
            if (i_rootObjectIdentifier == null) { throw new ArgumentNullException(); }

            string rootOidStr;
            // The root is turned back into a dotted string only for the prefix test below; a root
            // the converter rejects throws ArgumentException.
            if (!Utility.UintArrayToOidString((uint[])i_rootObjectIdentifier.Clone(), out rootOidStr)) { throw new ArgumentException(); }

            // One GetNext template serves every iteration, because getAndGetNextRequest_unicast
            // clones it before adding the varbind.
            Message.Pdu.AbstractPdu pdu = new Message.Pdu.GetNextRequest();
            uint[] targetOid = (uint[])i_rootObjectIdentifier.Clone();
            List<SnmpVarBind> varBindList = new List<SnmpVarBind>();
            // These change only when a varbind is accepted. A walk that collects nothing reports
            // GenErr with index 0 and an empty list; otherwise the status and index of the last
            // accepted reply, which is NoError, are reported.
            Constants.SnmpErrorStatus errorStatus = Constants.SnmpErrorStatus.GenErr;
            int errorIndex = 0;

            List<uint[]> objectIdentifierList = new List<uint[]>();
            while (true)
            {
                // The list is reused, and clearing it leaves exactly one OID per request: the root
                // first, then the last OID returned.
                objectIdentifierList.Clear();
                objectIdentifierList.Add(targetOid);
                SnmpGetResponse response;
                // A failed exchange or a non-NoError status ends the walk and keeps what was
                // gathered; the failing reply's status is not copied into the result.
                if (!this.getAndGetNextRequest_unicast(i_target, i_v3UsmCommonParams, pdu, objectIdentifierList, i_timeoutMillisec, i_maxRetry, out response)) { break; }
                if (response.ErrorStatus != Constants.SnmpErrorStatus.NoError) { break; }

                // Only the first varbind is read, since each request carries a single OID.
                string responseOidStr = response.VarBindList[0].OidString;
                // Example: for root 1.3.6.1.2.1.1, a reply of 1.3.6.1.2.1.1.1.0 passes the test
                // below because "1.3.6.1.2.1.1.1.0." starts with "1.3.6.1.2.1.1.". It is kept, and
                // the next request asks for the OID after it.
                targetOid = (uint[])response.VarBindList[0].OidUIntArray.Clone();
                // Walk stops when the returned OID leaves the root's subtree, compared on whole
                // sub-identifiers, so "1.3.6.1.2.1.10" is outside "1.3.6.1.2.1.1".
                if (!(responseOidStr + ".").StartsWith(rootOidStr + ".", StringComparison.Ordinal)) { break; }

                varBindList.Add(response.VarBindList[0]);
                errorStatus = response.ErrorStatus;
                errorIndex = response.ErrorIndex;
            }

            // Holds the target address, the status and index described above, and the collected
            // varbinds in the order they were returned.
            o_walkResult = new SnmpGetResponse(i_target, errorStatus, errorIndex, varBindList);
        }

        /// <summary>
        /// Follows the same flow as getAndGetNextRequest_unicast, but sends a SetRequest filled
        /// with the caller's varbinds. It returns false with a null response on no reply, a wrong
        /// message type, a failed decode, a non-PDU payload or a reply with no varbinds.
        /// </summary>
        public bool SetRequest_Unicast(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<SnmpSetRequest> i_setRequestList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            if (i_target == null) { throw new ArgumentNullException(); }
            if (i_setRequestList == null) { throw new ArgumentNullException(); }

            // The caller's engine ID, boots and time go into the header exactly as given, with the
            // stored credentials.
            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = new Message.Security.SnmpV3UserBasedSecurityModel(
                i_v3UsmCommonParams.EngineId, i_v3UsmCommonParams.EngineBoots, i_v3UsmCommonParams.EngineTime, // 引数で指定
                this.m_username,
                this.m_authenticationAlgorithm, this.m_authenticationPassword,
                this.m_privacyAlgorithm, this.m_privacyPassword
                );
            // The upper half of the message ID comes from the engine boots value. The configured
            // m_msgFlags are used, not the synchronization flags.
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(requesterUsm.MsgAuthoritativeEngineBoots), this.m_msgMaxSize, this.m_msgFlags, Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, requesterUsm.MsgAuthoritativeEngineId, this.m_contextName);

            Message.Pdu.SetRequest pdu = new Message.Pdu.SetRequest();
            foreach (var val in i_setRequestList)
            {
                // Null entries, and entries without a VarBind, are skipped, so a list made only of
                // them sends a SetRequest with no varbinds.
                if (val != null && val.VarBind != null) { pdu.AddVarBind(val.VarBind); }
            }

            requestMsg.RegisterPdu(pdu);
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            Message.ISnmpMessage rcvMsg = this.sendUnicast(i_target, snmpV3CommunicationFormatMessage, i_timeoutMillisec, i_maxRetry);
            if (rcvMsg == null) { o_snmpResponse = null; return false; }

            Message.SnmpV3CommunicationFormatMessage convertedMsg = rcvMsg as Message.SnmpV3CommunicationFormatMessage;
            if (convertedMsg == null) { o_snmpResponse = null; return false; }

            // Decoding the reply takes the same algorithms and passwords as the request, and a
            // null result from ConvertFormat counts as failure.
            Message.SnmpV3PlainFormatMessage convertedMsg2 = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters, this.m_authenticationAlgorithm, this.m_authenticationPassword, this.m_privacyAlgorithm, this.m_privacyPassword).ConvertFormat(convertedMsg);
            if (convertedMsg2 == null) { o_snmpResponse = null; return false; }

            Message.Pdu.AbstractPdu response = convertedMsg2.Pdu as Message.Pdu.AbstractPdu;
            if (response == null) { o_snmpResponse = null; return false; }

            Message.VarBind.AbstractVarBind[] varBindList = response.GetVarBindList();
            if (varBindList == null) { o_snmpResponse = null; return false; }
            // An empty varbind list counts as failure even when the PDU decoded.
            if (varBindList.Length == 0) { o_snmpResponse = null; return false; }

            List<SnmpVarBind> snmpVarBindList = new List<SnmpVarBind>();
            foreach (var val in varBindList)
            {
                if (val != null) { snmpVarBindList.Add(new SnmpVarBind(val)); }
            }

            // The PDU's error status is cast straight to the public enum, so their numbers must
            // match; the error index is passed through unchanged.
            o_snmpResponse = new SnmpGetResponse(i_target, (Constants.SnmpErrorStatus)response.ErrorStatus, response.ErrorIndex, snmpVarBindList);
            return true;
        }

        /// <summary>
        /// Wraps SetRequest_Unicast and, whenever a response comes back, rewrites its error status
        /// through checkReportOID.
        /// </summary>
        public bool SetRequest_Unicast_CheckReportOID(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        List<SnmpSetRequest> i_setRequestList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            bool result = this.SetRequest_Unicast(i_target, i_v3UsmCommonParams, i_setRequestList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
            if (result && o_snmpResponse != null) { o_snmpResponse = this.checkReportOID(o_snmpResponse); }
            return result;
        }

        /// <summary>
        /// Shared core of Get, GetNext and walk: the caller chooses the PDU type, and this method
        /// fills and sends it and decodes the reply. It shares the failure rules of
        /// SetRequest_Unicast: each failure returns false with a null response, while null
        /// arguments throw.
        /// </summary>
        private bool getAndGetNextRequest_unicast(System.Net.IPAddress i_target, SnmpV3UsmCommonParameters i_v3UsmCommonParams,
                        Message.Pdu.AbstractPdu i_pdu, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry,
                        out SnmpGetResponse o_snmpResponse)
        {
            if (i_target == null) { throw new ArgumentNullException(); }
            if (i_v3UsmCommonParams == null) { throw new ArgumentNullException(); }
            if (i_pdu == null) { throw new ArgumentNullException(); }
            if (i_objectIdentifierList == null) { throw new ArgumentNullException(); }

            Message.Security.SnmpV3UserBasedSecurityModel requesterUsm = new Message.Security.SnmpV3UserBasedSecurityModel(
                i_v3UsmCommonParams.EngineId, i_v3UsmCommonParams.EngineBoots, i_v3UsmCommonParams.EngineTime, // 引数で指定
                this.m_username,
                this.m_authenticationAlgorithm, this.m_authenticationPassword,
                this.m_privacyAlgorithm, this.m_privacyPassword
                );
            Message.SnmpV3PlainFormatMessage requestMsg = new Message.SnmpV3PlainFormatMessage(createMsgId(requesterUsm.MsgAuthoritativeEngineBoots), this.m_msgMaxSize, this.m_msgFlags, Message.Constants.SecurityModel.UserbaseSecurityModel, requesterUsm.SecurityParameters, requesterUsm.MsgAuthoritativeEngineId, this.m_contextName);

            // Cloning keeps the caller's PDU empty. The walk depends on this, because it passes
            // the same template on every iteration and varbinds would otherwise pile up across
            // calls.
            Message.Pdu.AbstractPdu pdu = (Message.Pdu.AbstractPdu)i_pdu.Clone();
            foreach (var val in i_objectIdentifierList)
            {
                // Each OID is wrapped in a Null varbind, an OID with no value, which is what a Get
                // or GetNext request carries.
                Message.VarBind.Null vb = new Message.VarBind.Null(val);
                pdu.AddVarBind(vb);
            }

            requestMsg.RegisterPdu(pdu);
            Message.SnmpV3CommunicationFormatMessage snmpV3CommunicationFormatMessage = requesterUsm.ConvertFormat(requestMsg);

            Message.ISnmpMessage rcvMsg = this.sendUnicast(i_target, snmpV3CommunicationFormatMessage, i_timeoutMillisec, i_maxRetry);
            if (rcvMsg == null) { o_snmpResponse = null; return false; }

            Message.SnmpV3CommunicationFormatMessage convertedMsg = rcvMsg as Message.SnmpV3CommunicationFormatMessage;
            if (convertedMsg == null) { o_snmpResponse = null; return false; }

            // The reply is decoded with this instance's credentials, as in SetRequest_Unicast.
            Message.SnmpV3PlainFormatMessage convertedMsg2 = new Message.Security.SnmpV3UserBasedSecurityModel(convertedMsg.SecurityParameters, this.m_authenticationAlgorithm, this.m_authenticationPassword, this.m_privacyAlgorithm, this.m_privacyPassword).ConvertFormat(convertedMsg);
            if (convertedMsg2 == null) { o_snmpResponse = null; return false; }

            Message.Pdu.AbstractPdu response = convertedMsg2.Pdu as Message.Pdu.AbstractPdu;
            if (response == null) { o_snmpResponse = null; return false; }

            Message.VarBind.AbstractVarBind[] varBindList = response.GetVarBindList();
            if (varBindList == null) { o_snmpResponse = null; return false; }
            if (varBindList.Length == 0) { o_snmpResponse = null; return false; }

            List<SnmpVarBind> snmpVarBindList = new List<SnmpVarBind>();
            foreach (var val in varBindList)
            {
                if (val != null) { snmpVarBindList.Add(new SnmpVarBind(val)); }
            }

            o_snmpResponse = new SnmpGetResponse(i_target, (Constants.SnmpErrorStatus)response.ErrorStatus, response.ErrorIndex, snmpVarBindList);
            return true;
        }

        /// <summary>
        /// Public entry to the same shared counter, so IDs made outside this class draw from the
        /// sequence used by the class's own requests.
        /// </summary>
        public static int CreateMsgId(int i_engineBoots)
        {
            return createMsgId(i_engineBoots);
        }
        private static int createMsgId(int i_engineBoots)
        {
            lock (sync)
            {
                // Example: boots 3 and counter 5 give an upper half of 0x00030000 and a lower half
                // of 0x0005, so the msgId is 0x00030005, which is 196613.
                int upper = (i_engineBoots << 16);
                int lower = (m_msgIdLowerCounter & 0x0000FFFF);
                // The mask also drops bit 15 of the boots value after the shift. For example,
                // boots 0x8001 shifts to 0x80010000 and is masked to 0x00010000, the same upper
                // half as boots 1.
                int msgId = ((upper | lower) & Int32.MaxValue); // Int32.MaxValueでAND演算すると最上位ビットが0になるのでプラスの数になる
                // The counter advances after use and wraps from 0xFFFF to 0, so IDs for the same
                // boots value repeat after 65536 calls.
                m_msgIdLowerCounter = (m_msgIdLowerCounter + 1) & 0x0000FFFF;
                return msgId;
            }
        }

        /// <summary>
        /// Scans every varbind of the reply; where an OID exactly matches one of the listed
        /// strings, the error status named beside it is set. The last matching varbind in the list
        /// wins, and a reply with no match keeps its original status. Returns a new response with a
        /// copied varbind list, or the input itself when VarBindList is null.
        /// </summary>
        private SnmpGetResponse checkReportOID(SnmpGetResponse i_snmpResponse)
        {
            SnmpGetResponse outputResponse = i_snmpResponse;
            if (i_snmpResponse.VarBindList != null)
            {
                Constants.SnmpErrorStatus errorStatus = i_snmpResponse.ErrorStatus;
                foreach (SnmpVarBind vb in i_snmpResponse.VarBindList)
                {
                    // Matching is exact on the dotted string, so the same OID with another
                    // instance suffix matches nothing; "1.3.6.1.6.3.11.2.1" and its ".1.0" child
                    // are separate cases.
                    switch (vb.OidString)
                    {
                        case "1.3.6.1.6.3.15.1.1.1.0": errorStatus = Constants.SnmpErrorStatus.usmStatsUnsupportedSecLevels; break;
                        case "1.3.6.1.6.3.15.1.1.2.0": errorStatus = Constants.SnmpErrorStatus.usmStatsNotInTimeWindows; break;
                        case "1.3.6.1.6.3.15.1.1.3.0": errorStatus = Constants.SnmpErrorStatus.usmStatsUnknownUserNames; break;
                        case "1.3.6.1.6.3.15.1.1.4.0": errorStatus = Constants.SnmpErrorStatus.usmStatsUnknownEngineIDs; break;
                        case "1.3.6.1.6.3.15.1.1.5.0": errorStatus = Constants.SnmpErrorStatus.usmStatsWrongDigests; break;
                        case "1.3.6.1.6.3.15.1.1.6.0": errorStatus = Constants.SnmpErrorStatus.usmStatsDecryptionErrors; break;
                        case "1.3.6.1.6.3.11.2.1": errorStatus = Constants.SnmpErrorStatus.snmpMPDStats; break;
                        case "1.3.6.1.6.3.11.2.1.1.0": errorStatus = Constants.SnmpErrorStatus.snmpUnknownSecurityModels; break;
                        case "1.3.6.1.6.3.11.2.1.2.0": errorStatus = Constants.SnmpErrorStatus.snmpInvalidMsgs; break;
                        case "1.3.6.1.6.3.11.2.1.3.0": errorStatus = Constants.SnmpErrorStatus.snmpUnknownPDUHandlers; break;
                        case "1.3.6.1.6.3.12.1.4.0": errorStatus = Constants.SnmpErrorStatus.snmpUnavailableContexts; break;
                        case "1.3.6.1.6.3.12.1.5.0": errorStatus = Constants.SnmpErrorStatus.snmpUnknownContexts; break;
                        default: break;
                    }
                }
                // Source address and error index are taken from the input, so only the error
                // status can differ from it.
                outputResponse = new SnmpGetResponse(i_snmpResponse.ResponseSource, errorStatus, i_snmpResponse.ErrorIndex, new List<SnmpVarBind>(i_snmpResponse.VarBindList));
            }
            return outputResponse;
        }
    }
}
