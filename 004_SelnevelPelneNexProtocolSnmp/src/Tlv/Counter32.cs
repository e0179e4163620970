/*
 * Leaf for an unsigned 32-bit counter, tag 0x41. It is built either by decoding i_messageLength
 * bytes at i_messageOffset of a received message through TlvBitConverter.ToUInt32, or from a ready
 * value. ToByteArray writes the tag, length and value bytes back out in that order.
 */
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class Counter32 : AbstractPrimitiveTlv
    {
        private uint m_value;
        public uint Value
        {
            get { return m_value; }
        }

        //外部から呼ばれる時は、このコンストラクタ
        public Counter32(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            this.m_DataType = Constants.TagId.COUNTER32;
            this.m_value = this.m_tlvBitConverter.ToUInt32(i_message, i_messageOffset, i_messageLength);
        }

        public Counter32(uint i_value)
        {
            m_DataType = Constants.TagId.COUNTER32;
            m_value = i_value;
        }

        public override byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

            // beta is made first because alpha is computed from beta's length; gamma holds the tag
            // bytes.
            byte[] beta = bitConverter.GetBytes(m_value);
            byte[] alpha = bitConverter.GetBytesFromLength((uint)beta.Length);
            byte[] gamma = bitConverter.GetBytesFromTagId((uint)this.m_DataType);

            byte[] result = new byte[gamma.Length + alpha.Length + beta.Length];
            {
                for (int i = 0; i < gamma.Length; i++)
                {
                    result[i] = gamma[i];
                }
                for (int i = 0; i < alpha.Length; i++)
                {
                    result[gamma.Length + i] = alpha[i];
                }
                for (int i = 0; i < beta.Length; i++)
                {
                    result[gamma.Length + alpha.Length + i] = beta[i];
                }
            }

            return result;
        }
    }
}
