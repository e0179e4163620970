/*
 * Leaf for an unsigned 64-bit counter, tag 0x46. It is decoded from a span of a message through
 * TlvBitConverter.ToUInt64, or built from a ulong. ToByteArray writes tag, length and value. The
 * length comes from however many bytes GetBytes returns, so the length field always matches the
 * value.
 */
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class Counter64 : AbstractPrimitiveTlv
    {
        private ulong m_value;
        public ulong Value
        {
            get { return m_value; }
        }

        //外部から呼ばれる時は、このコンストラクタ
        public Counter64(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Constants.TagId.COUNTER64;

            // This constructor does no range check of its own on the offset and length it passes
            // on.
            m_value = m_tlvBitConverter.ToUInt64(i_message, i_messageOffset, i_messageLength);
        }

        public Counter64(ulong i_value)
        {
            m_DataType = Constants.TagId.COUNTER64;
            m_value = i_value;
        }

        public override byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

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
