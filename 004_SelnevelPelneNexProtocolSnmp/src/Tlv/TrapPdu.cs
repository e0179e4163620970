using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// 'Trap-PDU'
    /// 
    /// DEPRACATED
    /// 
    /// Abandoned in SNMPv2, retained for SNMPv1 for compatibility
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractConstructorTlv" />
    public class TrapPdu : AbstractConstructorTlv
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TrapPdu"/> class.
        /// </summary>
        public TrapPdu()
        {
            // Building with no arguments gives an empty Trap PDU whose children are added later.
            m_DataType = Constants.TagId.TRAPPDU;
            m_childrenList = new System.Collections.Generic.List<ITlvComponent>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrapPdu"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public TrapPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.TRAPPDU;
            // The child TLVs are parsed from the value range, so nested constructed types are
            // parsed recursively.
            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }
    }
}
