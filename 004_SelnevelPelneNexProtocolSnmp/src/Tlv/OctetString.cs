using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// OctetString Tlv
    /// 
    /// 8bit byte array
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractPrimitiveTlv" />
    public class OctetString : AbstractPrimitiveTlv
    {
        /// <summary>
        /// Octet String value
        /// </summary>
        private byte[] m_valueArray;

        /// <summary>
        /// Gets the octet string array.
        /// </summary>
        /// <value>
        /// copy of the octet string value
        /// </value>
        public byte[] ValueArray
        {
            // The getter returns a copy, so callers cannot change the stored bytes.
            get { return (byte[])this.m_valueArray.Clone(); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OctetString"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public OctetString(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.OCTETSTRING;
            // The constructor copies i_messageLength bytes starting at i_messageOffset. The value
            // holds a copy and does not keep a reference to the message buffer.
            m_valueArray = new byte[i_messageLength];

            // A range that runs past the end of i_message throws IndexOutOfRangeException.
            for (uint i = 0; i < i_messageLength; i++)
                m_valueArray[i] = i_message[i_messageOffset + i];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OctetString"/> class.
        /// </summary>
        /// <param name="i_valueArray">The i octet string array.</param>
        public OctetString(byte[] i_valueArray)
        {
            m_DataType = Tlv.Constants.TagId.OCTETSTRING;
            // The array is cloned, so later changes by the caller do not affect this value; a null
            // array throws.
            this.m_valueArray = (byte[])i_valueArray.Clone();
        }

        /// <summary>
        /// Converts to bytearray.
        /// </summary>
        /// <returns>bytearray</returns>
        public override byte[] ToByteArray()
        {
            TlvBitConverter converter = new TlvBitConverter();

            // Reading through the property clones the array once more, and that clone is the one
            // written out.
            byte[] valueBytes = this.ValueArray;
            // The length bytes follow the short or long form. For example, 200 value bytes give
            // the length bytes 81 C8.
            byte[] lengthBytes = converter.GetBytesFromLength((uint)valueBytes.Length);
            byte[] tagBytes = converter.GetBytesFromTagId((uint)this.m_DataType);

            // The output layout is the tag, then the length, then the value, with no padding.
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
