/*
 * GetBulkRequest PDU node, tag 0xA5. The decoding constructor passes the message span to
 * TlvFactory.CreateList to build the children; the empty constructor starts with no children,
 * ready for Add.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class GetBulkPdu : AbstractConstructorTlv
    {

        public GetBulkPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            this.m_DataType = Constants.TagId.GETBULKREQUESTPDU;

            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);

        }

        public GetBulkPdu()
        {
            this.m_DataType = Constants.TagId.GETBULKREQUESTPDU;

            m_childrenList = new List<ITlvComponent>();
        }
    }
}
