/*
 * GetNextRequest PDU node, tag 0xA1. Decoding replaces the child list with the one
 * TlvFactory.CreateList builds from the span; the parameterless form starts empty so children can
 * be added with Add.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class GetNextRequestPdu : AbstractConstructorTlv
    {

        public GetNextRequestPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            this.m_DataType = Constants.TagId.GETNEXTREQUESTPDU;

            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }

        public GetNextRequestPdu()
        {
            this.m_DataType = Constants.TagId.GETNEXTREQUESTPDU;

            m_childrenList = new List<ITlvComponent>();
        }

    }
}
