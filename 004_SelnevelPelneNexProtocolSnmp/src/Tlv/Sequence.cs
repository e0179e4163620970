using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// ‘SEQUENCE’
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractConstructorTlv" />
    public class Sequence : AbstractConstructorTlv
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sequence"/> class.
        /// </summary>
        public Sequence()
        {
            // Building with no arguments gives an empty SEQUENCE whose children are added later.
            m_DataType = Tlv.Constants.TagId.SEQUENCE;
            m_childrenList = new System.Collections.Generic.List<ITlvComponent>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sequence"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public Sequence(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.SEQUENCE;
            // The contents are parsed recursively into child TLVs. Malformed contents throw from
            // the factory.
            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }
    }
}
