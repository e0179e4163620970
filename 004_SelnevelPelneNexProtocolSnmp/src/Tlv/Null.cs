/*
 * ASN.1 NULL leaf, tag 0x05, with no content. Decoding reads nothing, and ToByteArray always
 * returns 0x05 0x00.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class Null : AbstractPrimitiveTlv
    {
        public Null(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.NULL;
        }

        public Null()
        {
            m_DataType = Constants.TagId.NULL;
        }

        public override byte[] ToByteArray()
        {
            byte[] result = { 0x05, 0x00 };
            return result;
        }
    }
}
