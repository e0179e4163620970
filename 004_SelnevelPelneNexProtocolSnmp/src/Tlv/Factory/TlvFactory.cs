using static Selnevel.PelneNex.Protocol.Snmp.Tlv.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory
{
    /// <summary>
    /// Factory for creating TLV object
    /// </summary>
    public class TlvFactory
    {
        /// <summary>
        /// The TLV bit converter
        /// </summary>
        private TlvBitConverter tlvBitConverter = new TlvBitConverter();

        /// <summary>
        /// Creates the TLV object
        /// </summary>
        /// <param name="i_message">message</param>
        /// <returns>Instance of Tlv object</returns>
        public ITlvComponent Create(byte[] i_message)
        {
            UInt32 tagLength;
            UInt32 valueLength;

            // The first tag byte is read before any length check, so an empty message throws
            // IndexOutOfRangeException.
            TagIdToUInt32(i_message, 0, out tagLength);

            if (i_message.Length < tagLength)
            {
                throw new System.IndexOutOfRangeException();
            }

            UInt32 lengthFieldTotalLength;
            valueLength = LengthToUInt32(i_message, tagLength, out lengthFieldTotalLength);

            // The total is the size of the first element only. Any trailing bytes after it are
            // ignored.
            UInt32 message_length = tagLength + lengthFieldTotalLength + valueLength;
            if (i_message.Length < message_length)
            {
                throw new System.IndexOutOfRangeException();
            }

            var list = this.CreateList(i_message, 0, message_length);

            // A first element that parses into zero or several TLVs is rejected as malformed.
            if (list.Count != 1)
                throw new System.IO.InvalidDataException();

            return list[0];
        }

        /// <summary>
        /// Convert tag id field bytes to uint
        /// </summary>
        /// <param name="i_target">The i target.</param>
        /// <param name="i_offset">The i offset.</param>
        /// <param name="o_tagLength">Length of the o tag field.</param>
        /// <returns>converted uint of tag id</returns>
        /// <exception cref="System.IO.InvalidDataException">if the i_target's offset start is not valid for TagId</exception>
        public UInt32 TagIdToUInt32(byte[] i_target, uint i_offset, out uint o_tagLength)
        {
            // The tag is taken as one byte. The high-tag-number form, with all five low bits set,
            // is rejected.
            if ((i_target[i_offset] & 0x1Fu) != 0x1Fu)
            {
                o_tagLength = 1;

                return this.tlvBitConverter.ToUInt32(
                    i_target,
                    i_offset,
                    1);
            }
            else
            {
                throw new System.IO.InvalidDataException();
            }
        }

        /// <summary>
        /// Convert length field bytes to uint
        /// </summary>
        /// <param name="i_target">The i target.</param>
        /// <param name="i_offset">The i offset.</param>
        /// <param name="o_lengthFieldTotalLength">Total length of the o length field (including this length first field).</param>
        /// <returns>converted uint of length</returns>
        /// <exception cref="System.IO.InvalidDataException">if the i_target's offset start is not valid for Value Length</exception>
        public UInt32 LengthToUInt32(byte[] i_target, uint i_offset, out uint o_lengthFieldTotalLength)
        {
            // A clear top bit means the short form, where the byte itself is the length.
            if (this.tlvBitConverter.IsPositiveValue(i_target, i_offset))   // Determine if it's Short Length format
            {
                o_lengthFieldTotalLength = 1;

                return this.tlvBitConverter.ToUInt32(
                    i_target,
                    i_offset,
                    1);
            }
            else
            {
                // In the long form, the low 7 bits give the number of length bytes that follow.
                // For example, 82 01 2C means 300 with a length field of 3 bytes.
                byte[] firstOctetBytes = new byte[] { (byte)(i_target[i_offset] & 0x7F) };

                uint subLengthFieldLength = tlvBitConverter.ToUInt32(firstOctetBytes, 0, 1);
                o_lengthFieldTotalLength = subLengthFieldLength + 1;

                // A long-form byte count of 0 (0x80, the indefinite form) makes ToUInt32 throw
                // InvalidDataException. More than 5 bytes overflow.
                return this.tlvBitConverter.ToUInt32(
                    i_target,
                    i_offset + 1,
                    subLengthFieldLength);
            }
        }



        /// <summary>
        /// Creates the list.
        /// </summary>
        /// <param name="i_message">The i_message.</param>
        /// <param name="i_messageOffset">The i_message_offset.</param>
        /// <param name="i_messageLength">Length of the i_message.</param>
        /// <returns>list of the TLV objects in the message</returns>
        /// <exception cref="System.IndexOutOfRangeException">
        /// if a field runs past the end of the message
        /// </exception>
        /// <exception cref="System.IO.InvalidDataException">i_message is not valid SNMP message</exception>
        internal IList<ITlvComponent> CreateList(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            UInt32 tagLength;
            UInt32 lengthFieldTotalLength;
            UInt32 tempMessageOffset;
            UInt32 valueLength;

            try
            {
                // Deeply nested input gives InvalidDataException instead of a stack overflow,
                // because each constructed type calls back into this method.
                RuntimeHelpers.EnsureSufficientExecutionStack();
            }
            catch (InsufficientExecutionStackException)
            {
                throw new System.IO.InvalidDataException();
            }

            var result = new List<ITlvComponent>();

            // The tag and length sizes are added inside the loop body and valueLength in the
            // increment. So each pass lands on the next TLV.
            for (tempMessageOffset = 0; tempMessageOffset < i_messageLength; tempMessageOffset += valueLength)
            {
                // First: Analyze Tag field
                TagId tagId = (TagId)this.TagIdToUInt32(i_message, i_messageOffset + tempMessageOffset, out tagLength);

                tempMessageOffset += tagLength;

                // A tag at the very end of the range fails here before its length is read.
                if (i_messageLength < tempMessageOffset)
                {
                    throw new System.IndexOutOfRangeException();
                }

                // Second: Analyze Length field
                valueLength = this.LengthToUInt32(i_message, i_messageOffset + tempMessageOffset, out lengthFieldTotalLength);

                tempMessageOffset += lengthFieldTotalLength;

                if (i_messageLength < tempMessageOffset)
                {
                    throw new System.IndexOutOfRangeException();
                }

                // The value is checked by subtraction, so offset plus length cannot wrap around
                // uint.
                if (i_messageLength - tempMessageOffset < valueLength)
                {
                    throw new System.IndexOutOfRangeException();
                }

                // Last: Create the subordinate instance of Tlv
                switch (tagId)
                {
                    case TagId.INTEGER:
                        // INTEGER (AUniversal 4bytes integer)
                        result.Add(new Integer(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.OCTETSTRING:
                        // OCTET (AUniversal4 string)
                        result.Add(new OctetString(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.NULL:
                        // NULL (AUniversal5bytes NULL)
                        result.Add(new Null(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.OBJECTIDENTIFIRE:
                        // OBJECTIDENTIFIER (AUniversal6bytes ObjectIdentifier)
                        result.Add(new ObjectIdentifier(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.IPADDRESS:
                        // IPADDRESS (AApplication0 IPAddress)
                        result.Add(new IpAddress(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.COUNTER32:
                        // Counter32 (AApplication1 Counter32)
                        result.Add(new Counter32(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.GAUGE32:
                        // Gauge32 (AApplication2 Gauge32)
                        result.Add(new Gauge32(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.TIMETICKS:
                        // Time Ticks (AApplication3 Unsigned32based)
                        result.Add(new TimeTicks(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.OPAQUE:
                        // Opaque (AApplication4) Same as OCTETSTRING
                        result.Add(new Opaque(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.COUNTER64:
                        // Counter64 (AApplication6 Counter64)
                        result.Add(new Counter64(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.SEQUENCE:
                        // SEQUENCE
                        result.Add(new Sequence(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.GETREQUESTPDU:
                        // GetRequest-PDU
                        result.Add(new GetRequestPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.GETNEXTREQUESTPDU:
                        // GetNextRequest-PDU
                        result.Add(new GetNextRequestPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.GETRESPONSEPDU:
                        // GetResponse-PDU
                        result.Add(new GetResponsePdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.SETREQUESTPDU:
                        // SetRequest-PDU
                        result.Add(new SetRequestPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.TRAPPDU:
                        // Trap-PDU (DEPRACATED(4.2 structure of the snmpv2)) (Abandoned in SNMPv2, retained for SNMPv1 for compatibility)
                        result.Add(new TrapPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.GETBULKREQUESTPDU:
                        // GetBulkRequest-PDU(A-1613)
                        result.Add(new GetBulkPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.INFORMREQUESTPDU:
                        // InformRequest-PDU(A-164)
                        result.Add(new InformRequestPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.SNMPV2TRAPPDU:
                        // SNMPv2-Trap-PDU(A-162)
                        result.Add(new SNMPv2TrapPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.REPORTPDU:
                        // Report-PDU(A-163)
                        result.Add(new ReportPdu(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.NOSUCHOBJECT:
                        // noSuchObject(AContext80) Exception
                        result.Add(new NoSuchObject(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.NOSUCHINSTANCE:
                        // noSuchInstance(AContext81) Excetpion
                        result.Add(new NoSuchInstance(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    case TagId.ENDOFMIBVIEW:
                        // endOfMibView(AContext82) Excception
                        result.Add(new EndOfMibView(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;

                    default:
                        // Unknown tags are kept as NotSupported elements, so one unexpected type
                        // does not make the whole message fail.
                        result.Add(new NotSupported(i_message, i_messageOffset + tempMessageOffset, valueLength));
                        break;
                }
            }

            return result;
        }
    }
}
