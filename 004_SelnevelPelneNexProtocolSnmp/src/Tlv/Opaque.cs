using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// Opaque Tlv
    /// 
    /// DEPRECATED
    /// 
    /// 8bit byte array
    /// </summary>
    /// <seealso cref="Selnevel.PelneNex.Protocol.Snmp.Tlv.AbstractPrimitiveTlv" />
    public class Opaque : AbstractPrimitiveTlv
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
            // The getter returns a copy, so the stored value cannot be changed from outside.
            get { return (byte[])this.m_valueArray.Clone(); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Opaque"/> class.
        /// </summary>
        /// <param name="i_message">The i message.</param>
        /// <param name="i_messageOffset">The i message offset.</param>
        /// <param name="i_messageLength">Length of the i message.</param>
        public Opaque(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            m_DataType = Tlv.Constants.TagId.OPAQUE;
            // The constructor copies the value bytes out of the message, so the instance does not
            // share the message buffer.
            m_valueArray = new byte[i_messageLength];

            for (int i = 0; i < i_messageLength; i++)
                m_valueArray[i] = i_message[i_messageOffset + i];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Opaque"/> class.
        /// </summary>
        /// <param name="i_valueArray">The i octet string array.</param>
        public Opaque(byte[] i_valueArray)
        {
            m_DataType = Tlv.Constants.TagId.OPAQUE;
            // The array is cloned on the way in; a null argument throws.
            this.m_valueArray = (byte[])i_valueArray.Clone();
        }

        /// <summary>
        /// Converts to bytearray.
        /// </summary>
        /// <returns>bytearray</returns>
        public override byte[] ToByteArray()
        {
            TlvBitConverter converter = new TlvBitConverter();

            // The value is encoded the same way as OctetString, and only the tag differs.
            byte[] valueBytes = this.ValueArray;
            // A length of 127 or less takes one byte. Longer values use 0x80 plus a byte count
            // followed by the length bytes.
            byte[] lengthBytes = converter.GetBytesFromLength((uint)valueBytes.Length);
            byte[] tagBytes = converter.GetBytesFromTagId((uint)this.m_DataType);

            // The output is the tag, then the length, then the value, back to back.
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
