/*
 * Sends SNMPv3 get and set requests under the user-based security model, trying Retries + 1 times
 * until a GetResponse comes back. Each attempt runs commandUsing: MakeCommonParameters discovers
 * the agent engine ID once and caches it in the preferences, then synchronises to get engine boots
 * and time; MakeEncryptedMessage builds the secured message from those values; sendUnicast sends
 * it and parses the reply; MakeDecryptMessage unwraps the reply with the same credentials. Any
 * step that yields null counts as a failed attempt, and running out of attempts throws
 * TimeoutException.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Selnevel.PelneNex.Protocol.Snmp.Communication;
using Selnevel.PelneNex.Protocol.Snmp.Message;
using static Selnevel.PelneNex.Protocol.Snmp.Message.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.Security;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    public class SnmpV3Requester : SnmpRequester
    {
        private readonly SnmpV3Parameters m_snmpParameters;
        private readonly SnmpV3Preferences m_snmpPreferences;

        public SnmpV3Requester(SnmpV3Parameters i_params, SnmpV3Preferences i_prefs)
        {
            // Without caller preferences the engine ID is cached only in this requester's own
            // object, so a new requester discovers it again.
            m_snmpPreferences = i_prefs ?? new SnmpV3Preferences();
            m_snmpParameters = i_params;
        }

        protected override GetResponse GetTemplate(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids)
        {
            // Set target to pdu
            foreach (uint[] o in i_oids)
            {
                // Null-valued bindings carry the OIDs and are appended to the caller's PDU object.
                i_request.AddVarBind(new Null(o));
            }

            // Inclusive bound: Retries = 0 still makes one attempt and Retries = 3 makes four;
            // each attempt repeats the cache check and synchronisation.
            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                // Generate Message
                GetResponse response = commandUsing(i_target, i_request, m_snmpParameters);

                if (response != null)
                {
                    return response;
                }
            }
            throw new System.TimeoutException("Socket Timeout Error!!");
        }

        protected override async Task<GetResponse> GetTemplateAsync(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids)
        {
            // Set target to pdu
            foreach (uint[] o in i_oids)
            {
                i_request.AddVarBind(new Null(o));
            }

            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                // Generate Message
                GetResponse response = await commandUsingAsync(i_target, i_request, m_snmpParameters);

                if (response != null)
                {
                    return response;
                }
            }
            throw new System.TimeoutException("Socket Timeout Error!!");
        }

        private GetResponse commandUsing(IPAddress i_target, AbstractPdu i_request, SnmpV3Parameters i_param)
        {
            // A null here means discovery or synchronisation failed, so nothing is sent in this
            // attempt.
            SnmpV3UsmCommonParameters param = MakeCommonParameters(i_target, i_param);
            if(param == null)
            {
                return null;
            }
            SnmpV3CommunicationFormatMessage toSendMessage = MakeEncryptedMessage(i_request, i_param, param);
            ISnmpMessage receivedMsg = sendUnicast(i_target, toSendMessage);

            return receivedMsg == null ? null : MakeDecryptMessage(i_param, receivedMsg);
        }

        private async Task<GetResponse> commandUsingAsync(IPAddress i_target, AbstractPdu i_request, SnmpV3Parameters i_param)
        {
            SnmpV3UsmCommonParameters param = MakeCommonParameters(i_target, i_param);
            if (param == null)
            {
                return null;
            }
            SnmpV3CommunicationFormatMessage toSendMessage = MakeEncryptedMessage(i_request, i_param, param);
            ISnmpMessage receivedMsg = await sendUnicastAsync(i_target, toSendMessage);

            return receivedMsg == null ? null : MakeDecryptMessage(i_param, receivedMsg);
        }

        private static GetResponse MakeDecryptMessage(SnmpV3Parameters i_param, ISnmpMessage receivedMsg)
        {
            var v3Response = receivedMsg as SnmpV3CommunicationFormatMessage;
            string privPassword = i_param.PrivacyPassword;
            // Only an exact AuthNoPriv flag value clears the privacy password; any other value,
            // including the reportable variants, keeps the configured one.
            if(v3Response.MsgFlags == MsgFlags.AuthNoPriv)
            {
                privPassword = "";
            }
            // ToHashAlgorithm and ToPrivacyAlgorithm turn NOHASH into SHA1 and NOPRIV into AES128,
            // and the results reach the security model through numeric casts between enum types.
            return (new SnmpV3UserBasedSecurityModel(v3Response.SecurityParameters,
                (Message.Security.SnmpV3UserBasedSecurityModel.AuthenticationHashAlgorithm)(i_param.ToHashAlgorithm()),
                Encoding.UTF8.GetBytes(i_param.AuthenticationPassword),
                (Message.Security.SnmpV3UserBasedSecurityModel.PrivacyAlgorithm)(i_param.ToPrivacyAlgorithm()),
                Encoding.UTF8.GetBytes(privPassword)).ConvertFormat(v3Response).Pdu as GetResponse);
        }

        private static SnmpV3CommunicationFormatMessage MakeEncryptedMessage(AbstractPdu i_request, SnmpV3Parameters i_param, SnmpV3UsmCommonParameters param)
        {
            // The algorithms handed over are always concrete while the flags come from SecurityLV:
            // MD5 with NOPRIV gives SecurityLV AuthNoPriv, flags 0x01, yet AES128 is still passed
            // as the privacy algorithm.
            var securityModel = new SnmpV3UserBasedSecurityModel(param.EngineId, param.EngineBoots, param.EngineTime,
                Encoding.UTF8.GetBytes(i_param.UserName),
                (Message.Security.SnmpV3UserBasedSecurityModel.AuthenticationHashAlgorithm)(i_param.ToHashAlgorithm()),
                Encoding.UTF8.GetBytes(i_param.AuthenticationPassword),
                (Message.Security.SnmpV3UserBasedSecurityModel.PrivacyAlgorithm)(i_param.ToPrivacyAlgorithm()),
                Encoding.UTF8.GetBytes(i_param.PrivacyPassword));

            // The message ID is derived from the first four engine-ID bytes read by BitConverter
            // in machine byte order, so an engine ID shorter than four bytes throws here uncaught;
            // a null ContextName is sent as an empty name.
            var transMessage = new SnmpV3PlainFormatMessage(
                SnmpV3Usm.CreateMsgId(BitConverter.ToInt32(param.EngineId, 0)),
                Constants.DEFAULT_MSG_MAX_SIZE,
                (MsgFlags)(i_param.SecurityLV),
                SecurityModel.UserbaseSecurityModel,
                securityModel.SecurityParameters,
                param.EngineId,
                Encoding.UTF8.GetBytes(i_param.ContextName ?? ""));

            transMessage.RegisterPdu(i_request);

            // ConvertFormat turns the plain message into the communication format that is actually
            // sent.
            return securityModel.ConvertFormat(transMessage);
        }

        private SnmpV3UsmCommonParameters MakeCommonParameters(IPAddress i_target, SnmpV3Parameters i_param)
        {
            SnmpV3UsmCommonParameters param;
            // Discovery runs only while no engine ID is cached; once stored, later attempts and
            // requests sharing these preferences reuse it.
            if (m_snmpPreferences.EngineID == null)
            {
                if (!SnmpV3Usm.EngineIdDiscovery_Unicast(i_target, i_param.Timeout, 0, out param))
                {
                    return null;
                }

                // The engine ID is cached before synchronisation, so it stays stored even if
                // synchronisation then fails.
                m_snmpPreferences.EngineID = param.EngineId;
            }

            // Authenticate
            var authparam = new SnmpV3Usm(
                0,
                (Constants.MsgFlags)i_param.SecurityLV,
                Encoding.UTF8.GetBytes(i_param.UserName),
                i_param.ToHashAlgorithm(),
                Encoding.UTF8.GetBytes(i_param.AuthenticationPassword),
                i_param.ToPrivacyAlgorithm(),
                Encoding.UTF8.GetBytes(i_param.PrivacyPassword),
                Encoding.UTF8.GetBytes(i_param.ContextName ?? ""));

            // Synchronisation uses the cached engine ID and overwrites param with its own result,
            // which supplies the engine boots and time for the outgoing message.
            if (!authparam.Synchronization_SetParam(i_target, m_snmpPreferences.EngineID, i_param.Timeout, 0, out param))
            {
                return null;
            }

            return param;
        }

        protected ISnmpMessage sendUnicast(IPAddress i_target, ISnmpMessage i_message)
        {
            ISnmpMessage received = null;

            try
            {
                // Every exception, including encoding and parse errors, is swallowed and returned
                // as null, which callers count as a failed attempt.
                byte[] recdata = new Unicast().SendMessage(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_target, i_message.ToByteArray(), m_snmpParameters.Timeout, 0);

                if (recdata != null)
                {
                    if (recdata.Length != 0)
                    {
                        var deliveryMethod = new Message.Factory.SnmpMessageFactory();
                        received = deliveryMethod.Create(recdata);
                    }
                }
            }
            catch (System.Exception)
            {

            }

            return received;
        }

        protected async Task<ISnmpMessage> sendUnicastAsync(IPAddress i_target, ISnmpMessage i_message)
        {
            ISnmpMessage received = null;

            try
            {
                byte[] recdata = await new Unicast().SendMessageAsync(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_target, i_message.ToByteArray(), m_snmpParameters.Timeout, 0);

                if (recdata != null)
                {
                    if (recdata.Length != 0)
                    {
                        var deliveryMethod = new SnmpMessageFactory();
                        received = deliveryMethod.Create(recdata);
                    }
                }
            }
            catch (System.Exception)
            {

            }

            return received;
        }

        protected override GetResponse SetTemplate(IPAddress i_target, AbstractPdu io_request, uint[][] i_oids, int[] i_types, byte[][] i_data)
        {
            // The bindings are added once before the loop, so each retry resends the same PDU
            // instead of adding more.
            addVarBind(io_request, i_oids, i_types, i_data);

            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                // Generate Message
                GetResponse response = commandUsing(i_target, io_request, m_snmpParameters);

                if (response != null)
                {
                    return response;
                }
            }
            // Thrown after Retries + 1 failed attempts; there is no alternative credential list to
            // fall back on.
            throw new System.TimeoutException("Socket Timeout Error!!");
        }
    }
}
