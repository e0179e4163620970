/*
 * InformRequest PDU node, tag 0xA6. Parsing builds the child list from the span through
 * m_tlvFactory.CreateList; the parameterless constructor starts with an empty list, so children
 * are appended with Add.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class InformRequestPdu : AbstractConstructorTlv
    {

        public InformRequestPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {

            this.m_DataType = Constants.TagId.INFORMREQUESTPDU;


            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);

        }

        public InformRequestPdu()
        {
            this.m_DataType = Constants.TagId.INFORMREQUESTPDU;

            m_childrenList = new List<ITlvComponent>();
        }

    }
}
