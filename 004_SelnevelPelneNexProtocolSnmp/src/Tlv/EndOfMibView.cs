/*
 * Exception value endOfMibView, which has no content. The message arguments are ignored, and
 * ToByteArray always returns the fixed pair 0x82 0x00: the tag and a zero length.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class EndOfMibView : AbstractPrimitiveTlv
    {
        public EndOfMibView(Byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.ENDOFMIBVIEW;
        }

        public EndOfMibView()
        {
            m_DataType = Constants.TagId.ENDOFMIBVIEW;
        }

        public override byte[] ToByteArray()
        {
            byte[] result = { 0x82, 0x00 };
            return result;
        }
    }
}
