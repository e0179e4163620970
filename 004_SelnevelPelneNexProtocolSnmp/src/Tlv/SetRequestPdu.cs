using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// 'SetRequest-PDU'
    /// 
    /// 4.2.5 SetRequest
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractConstructorTlv" />
    public class SetRequestPdu : AbstractConstructorTlv
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetRequestPdu"/> class.
        /// </summary>
        public SetRequestPdu()
        {
            // Building with no arguments gives an empty SetRequest PDU whose children are added
            // later.
            m_DataType = Tlv.Constants.TagId.SETREQUESTPDU;
            m_childrenList = new System.Collections.Generic.List<ITlvComponent>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetRequestPdu"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public SetRequestPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.SETREQUESTPDU;
            // The child TLVs are parsed from the given range, which must hold only the value
            // bytes.
            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }
    }
}
