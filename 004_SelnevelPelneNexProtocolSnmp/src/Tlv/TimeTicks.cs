using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// TimeTicks Tlv
    /// 
    /// (0 .. 4,294,967,295)
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractPrimitiveTlv" />
    public class TimeTicks : AbstractPrimitiveTlv
    {
        /// <summary>
        /// An unsigned value covering the full 32-bit range, 0 to 4294967295.
        /// </summary>
        private uint m_value;

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public uint Value
        {
            get { return this.m_value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeTicks"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public TimeTicks(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.TIMETICKS;
            // Leading zero bytes are allowed. Up to 5 bytes are accepted only when the first byte
            // is 00.
            m_value = m_tlvBitConverter.ToUInt32(i_message, i_messageOffset, i_messageLength);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeTicks"/> class.
        /// </summary>
        /// <param name="i_value">The i value.</param>
        public TimeTicks(uint i_value)
        {
            m_DataType = Tlv.Constants.TagId.TIMETICKS;
            m_value = i_value;
        }

        /// <summary>
        /// Converts to bytearray.
        /// </summary>
        /// <returns>bytearray</returns>
        public override byte[] ToByteArray()
        {
            TlvBitConverter converter = new TlvBitConverter();

            // The value is written as minimal big-endian bytes with a leading 00 when the top bit
            // is set. For example, 0x80 becomes 00 80 and 0 becomes 00.
            byte[] valueBytes = converter.GetBytes(m_value);
            byte[] lengthBytes = converter.GetBytesFromLength((uint)valueBytes.Length);
            // The tag is always one byte.
            byte[] tagBytes = converter.GetBytesFromTagId((uint)m_DataType);

            byte[] result = new byte[tagBytes.Length + lengthBytes.Length + valueBytes.Length];

            for (int i = 0; i < tagBytes.Length; i++)
            {
                result[i] = tagBytes[i];
            }
            for (int i = 0; i < lengthBytes.Length; i++)
            {
                result[tagBytes.Length + i] = lengthBytes[i];
            }
            for (int i = 0; i < valueBytes.Length; i++)
            {
                result[tagBytes.Length + lengthBytes.Length + i] = valueBytes[i];
            }

            return result;
        }
    }
}
