/*
 * Leaf for a signed 32-bit INTEGER, tag 0x02. One constructor decodes the value from a span of a
 * received message through TlvBitConverter.ToInt32, and the other takes an Int32. ToByteArray
 * encodes the value again as tag, length and value bytes.
 */
using System;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class Integer : AbstractPrimitiveTlv
    {

        private int m_value;

        public int Value
        {
            get
            {
                return this.m_value;
            }
        }

        //外部から呼ばれる時は、このコンストラクタ
        public Integer(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            this.m_DataType = Constants.TagId.INTEGER;

            // The span is passed on unchanged, so ToInt32 alone decides how the bytes, including
            // the sign, become Value.
            this.m_value = m_tlvBitConverter.ToInt32(i_message, i_messageOffset, i_messageLength);
        }

        public Integer(Int32 i_value)
        {
            this.m_DataType = Constants.TagId.INTEGER;

            this.m_value = i_value;
        }

        public override byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

            // The value bytes come from GetBytes(int), and the length field is set from how many
            // bytes it returns.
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
