/*
 * GetRequest PDU node, tag 0xA0. Its children are either parsed from the message span by
 * m_tlvFactory.CreateList, or added later with Add to an initially empty list.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class GetRequestPdu : AbstractConstructorTlv
    {

        public GetRequestPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {

            this.m_DataType = Constants.TagId.GETREQUESTPDU;

            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }

        public GetRequestPdu()
        {
            this.m_DataType = Constants.TagId.GETREQUESTPDU;

            m_childrenList = new List<ITlvComponent>();
        }
    }
}
