using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// 'Report-PDU'
    /// 
    ///
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractConstructorTlv" />
    public class ReportPdu : AbstractConstructorTlv
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportPdu"/> class.
        /// </summary>
        public ReportPdu()
        {
            // Building with no arguments gives an empty Report PDU whose children are added later.
            m_DataType = Constants.TagId.REPORTPDU;
            m_childrenList = new System.Collections.Generic.List<ITlvComponent>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportPdu"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public ReportPdu(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.REPORTPDU;
            // The contents are parsed recursively into children. An empty range gives an empty
            // child list.
            m_childrenList = m_tlvFactory.CreateList(i_message, i_messageOffset, i_messageLength);
        }
    }
}
