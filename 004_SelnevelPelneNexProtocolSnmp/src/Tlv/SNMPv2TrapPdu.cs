using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// ‘SNMPv2-Trap-PDU’
    /// 
    ///
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractConstructorTlv" />
    public class SNMPv2TrapPdu : AbstractConstructorTlv
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SNMPv2TrapPdu"/> class.
        /// </summary>
        public SNMPv2TrapPdu()
        {
            // Building with no arguments gives an empty SNMPv2-Trap PDU whose children are added
            // later.
            m_DataType = Tlv.Constants.TagId.SNMPV2TRAPPDU;
            m_childrenList = new System.Collections.Generic.List<ITlvComponent>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SNMPv2TrapPdu"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public SNMPv2TrapPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.SNMPV2TRAPPDU;
            // The value bytes are parsed into child TLVs. The range must lie inside i_message.
            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }
    }
}
