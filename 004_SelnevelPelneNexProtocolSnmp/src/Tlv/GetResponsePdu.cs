/*
 * Response PDU node, tag 0xA2. The decoding constructor takes its children from
 * TlvFactory.CreateList over the given span; the other constructor leaves an empty list to fill
 * with Add.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class GetResponsePdu : AbstractConstructorTlv
    {

        public GetResponsePdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {

            this.m_DataType = Constants.TagId.GETRESPONSEPDU;

            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);

        }

        public GetResponsePdu()
        {
            this.m_DataType = Constants.TagId.GETRESPONSEPDU;

            m_childrenList = new List<ITlvComponent>();
        }

    }
}
