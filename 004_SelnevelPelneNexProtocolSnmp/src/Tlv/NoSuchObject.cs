/*
 * Exception value noSuchObject, with no content. Decoding ignores its arguments, and encoding
 * always gives 0x80 followed by a zero length byte.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class NoSuchObject : AbstractPrimitiveTlv
    {
        public NoSuchObject(Byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.NOSUCHOBJECT;
        }

        public NoSuchObject()
        {
            m_DataType = Constants.TagId.NOSUCHOBJECT;
        }

        public override byte[] ToByteArray()
        {
            byte[] result ={ 0x80, 0x00 };
            return result;
        }
    }
}
