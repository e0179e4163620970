/*
 * Sends SNMPv1 get and set requests to one agent and finds a community name that the agent
 * answers. Each template first adds the variable bindings to the caller's PDU, then tries the
 * community remembered in the preferences, then walks every configured community for Retries + 1
 * passes until a reply arrives. Each attempt wraps a clone of the PDU in a fresh SnmpV1Message and
 * sends it through sendUnicast, which turns any failure into null. The community that wins in that
 * walk is written back into the preferences, so later requests try it first.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Selnevel.PelneNex.Protocol.Snmp.Communication;
using Selnevel.PelneNex.Protocol.Snmp.Message;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    public class SnmpV1Requester : SnmpRequester
    {
        private readonly SnmpV1Parameters m_snmpParameters;
        private readonly SnmpV1Preferences m_snmpPreferences;

        public SnmpV1Requester(SnmpV1Parameters i_params, SnmpV1Preferences i_prefs)
        {
            // A null preferences argument is replaced by a fresh object, so the remembered
            // community then lives only in this requester; an object passed in is changed in place
            // and seen by anyone else holding it.
            m_snmpPreferences = i_prefs ?? new SnmpV1Preferences();
            m_snmpParameters = i_params;
        }

        protected override GetResponse GetTemplate(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids)
        {
            // Set target to pdu
            foreach (uint[] o in i_oids)
            {
                // Each OID becomes a Null-valued binding for the get, and the bindings go onto the
                // caller's PDU object itself.
                i_request.AddVarBind(new Null(o));
            }

            // try with preferences if they are set
            if (m_snmpPreferences.CommunityName != null)
            {
                // The remembered community gets one attempt outside the retry loop; a miss falls
                // through to the full list, which may try the same name again.
                GetResponse response = getUsing(i_target, i_request, m_snmpPreferences.CommunityName);
                if (response != null)
                {
                    return response;
                }
            }

            // The bound is inclusive, so Retries = 2 with three community names gives 2 + 1 = 3
            // passes and up to 9 sends, after the optional preferred attempt.
            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                foreach (string community in m_snmpParameters.CommunityNames)
                {
                    // Generate Message
                    GetResponse response = getUsing(i_target, i_request, community);

                    if (response != null)
                    {
                        // Only a community found in this loop is stored; success on the preferred
                        // name leaves the preferences unchanged.
                        m_snmpPreferences.CommunityName = community;
                        return response;
                    }
                }
            }
            // Reached when no attempt produced a GetResponse, whether from timeouts, send errors,
            // unparsable replies or replies of another PDU type.
            throw new System.TimeoutException("Socket Timeout Error!!");
        }

        protected override async Task<GetResponse> GetTemplateAsync(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids)
        {
            // Set target to pdu
            foreach (uint[] o in i_oids)
            {
                i_request.AddVarBind(new Null(o));
            }

            // try with preferences if they are set
            if (m_snmpPreferences.CommunityName != null)
            {
                GetResponse response = await getUsingAsync(i_target, i_request, m_snmpPreferences.CommunityName);
                if (response != null)
                {
                    return response;
                }
            }

            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                foreach (string community in m_snmpParameters.CommunityNames)
                {
                    // Generate Message
                    GetResponse response = await getUsingAsync(i_target, i_request, community);

                    if (response != null)
                    {
                        m_snmpPreferences.CommunityName = community;
                        return response;
                    }
                }
            }
            throw new System.TimeoutException("Socket Timeout Error!!");
        }

        private GetResponse getUsing(IPAddress i_target, AbstractPdu i_request, string i_community)
        {
            // The community name is always sent as its UTF-8 bytes, and RegisterPdu stores a clone
            // of the request PDU.
            var communityMessage = new SnmpV1Message(i_community, Encoding.UTF8);
            communityMessage.RegisterPdu(i_request);

            ISnmpMessage receivedMsg = sendUnicast(i_target, communityMessage);

            if (receivedMsg != null)
            {
                // A reply whose PDU is not a GetResponse becomes null through the as cast and
                // counts as no reply.
                return receivedMsg.Pdu as GetResponse;
            }

            return null;
        }

        private async Task<GetResponse> getUsingAsync(IPAddress i_target, AbstractPdu i_request, string i_community)
        {
            var communityMessage = new SnmpV1Message(i_community, Encoding.UTF8);
            communityMessage.RegisterPdu(i_request);

            ISnmpMessage receivedMsg = await sendUnicastAsync(i_target, communityMessage);

            if (receivedMsg != null)
            {
                return receivedMsg.Pdu as GetResponse;
            }

            return null;
        }

        protected ISnmpMessage sendUnicast(IPAddress i_target, ISnmpMessage i_message)
        {
            ISnmpMessage received = null;

            try
            {
                // For an SnmpV1Message, ToByteArray throws when the encoding exceeds 484 bytes;
                // that, like any socket or parse error, is swallowed by the catch below and
                // returned as null.
                byte[] recdata = new Unicast().SendMessage(Constants.DEFAULT_SOURCE_PORT, Constants.SNMP_PORT, i_target, i_message.ToByteArray(), m_snmpParameters.Timeout, 0);

                if (recdata != null)
                {
                    // A null or zero-length reply skips parsing and leaves the result null.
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
            // addVarBind comes from the base class and fills the PDU from the oid, type and data
            // arrays before any send.
            addVarBind(io_request, i_oids, i_types, i_data);

            // try with preferences if they are set
            if (m_snmpPreferences.CommunityName != null)
            {
                // Set requests follow the same preferred-then-list order as gets and also expect a
                // GetResponse reply.
                GetResponse response = setUsing(i_target, io_request, m_snmpPreferences.CommunityName);
                if (response != null)
                {
                    return response;
                }
            }

            for (int i = 0; i <= m_snmpParameters.Retries; i++)
            {
                foreach (string community in m_snmpParameters.CommunityNames)
                {
                    // Generate Message
                    GetResponse response = setUsing(i_target, io_request, community);

                    if (response != null)
                    {
                        m_snmpPreferences.CommunityName = community;
                        return response;
                    }
                }
            }
            throw new System.TimeoutException("Socket Timeout Error!!");
        }

        private GetResponse setUsing(IPAddress i_target, AbstractPdu i_request, string i_community)
        {
            var communityMessage = new SnmpV1Message(i_community, Encoding.UTF8);
            communityMessage.RegisterPdu(i_request);
            ISnmpMessage receivedMsg = sendUnicast(i_target, communityMessage);

            if (receivedMsg != null)
            {
                return receivedMsg.Pdu as GetResponse;
            }

            return null;
        }
    }
}
