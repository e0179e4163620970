/*
 * Leaf for a four-byte IP address, tag 0x40. Both constructors require exactly
 * Constants.IpAddressBytes bytes and throw InvalidDataException otherwise. The stored array is
 * always a private copy, so later changes to the caller's array do not reach it, and ValueArray
 * returns a new copy on each read.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class IpAddress : AbstractPrimitiveTlv
    {
        byte[] m_valueArray;
        /// <summary>
        /// ArrayをCloneして取得する
        /// </summary>
        public byte[] ValueArray
        {
            get { return (byte[])m_valueArray.Clone(); }
        }

        //外部から呼ばれる時は、このコンストラクタ
        public IpAddress(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            // A 16-byte value is also rejected, so only IPv4 addresses fit this type.
            if (i_messageLength != Constants.IpAddressBytes)
            {
                // 4Byteでなければエラー
                throw new System.IO.InvalidDataException();
            }
            // The sum is taken in ulong so offset plus length cannot wrap. In uint, offset
            // 0xFFFFFFFE plus 4 would wrap to 2 and pass this check.
            if ((ulong)i_messageOffset + i_messageLength > (ulong)i_message.Length)
            {
                // メッセージの範囲外を指す長さはエラー
                throw new System.IO.InvalidDataException();
            }

            this.m_DataType = Constants.TagId.IPADDRESS;

            /* Valueのデコード */
            m_valueArray = new byte[i_messageLength];
            for (uint i = 0; i < i_messageLength; i++)
            {
                m_valueArray[i] = i_message[i_messageOffset + i];
            }
        }

        public IpAddress(byte[] i_valueArray)
        {
            if (i_valueArray.Length != Constants.IpAddressBytes)
            {
                // 4Byteでなければエラー
                throw new System.IO.InvalidDataException();
            }

            this.m_DataType = Constants.TagId.IPADDRESS;

            /* Valueのセット */
            m_valueArray = (byte[])i_valueArray.Clone();
        }

        public override byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

            // Uses the copy from ValueArray, so the four stored bytes are written out unchanged as
            // the value.
            byte[] beta = this.ValueArray; // Clone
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
