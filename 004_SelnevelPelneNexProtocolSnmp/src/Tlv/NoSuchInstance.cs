/*
 * Exception value noSuchInstance, which has no content. The message span is ignored, and
 * ToByteArray always returns the fixed bytes 0x81 0x00: the tag and a zero length.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class NoSuchInstance : AbstractPrimitiveTlv
    {
        public NoSuchInstance(Byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.NOSUCHINSTANCE;
        }

        public NoSuchInstance()
        {
            m_DataType = Constants.TagId.NOSUCHINSTANCE;
        }

        public override byte[] ToByteArray()
        {
            byte[] result ={ 0x81, 0x00 };
            return result;
        }
    }
}
