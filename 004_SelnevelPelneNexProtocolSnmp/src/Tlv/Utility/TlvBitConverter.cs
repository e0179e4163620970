using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility
{
    /// <summary>
    /// Converter of TLV. 
    /// </summary>
    public class TlvBitConverter
    {
        /// <summary>
        /// Converts to integer
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">start</param>
        /// <param name="i_count">count</param>
        /// <returns>integer</returns>
        public int ToInt32(byte[] i_target, uint i_offset, uint i_count)
        {
            // Redundant sign-extension bytes are removed first, so values padded to more than 4
            // bytes are still accepted. For example, 00 00 00 00 7F becomes 7F.
            byte[] cutArray = this.TruncateSignedBytes(i_target, i_offset, i_count);

            byte[] buff = new byte[4];

            // A zero count gives an empty array and throws InvalidDataException.
            if (cutArray.Length < 1)
                throw new System.IO.InvalidDataException();

            if (4 < cutArray.Length)
                throw new System.OverflowException();

            // The high bit of the first remaining byte decides the sign fill. For example, FF 85
            // becomes FF FF FF 85, which is -123.
            byte fill = (byte)(this.IsPositiveValue(cutArray, 0) ? 0x00 : 0xFF);
            for (uint i = 0; i < 4; i++)
                buff[i] = fill;

            for (uint i = 0; i < cutArray.Length; i++)
            {
                // The bytes are right-aligned into the big-endian buffer.
                buff[3 - i] = cutArray[cutArray.Length - 1 - i];
            }

            if (BitConverter.IsLittleEndian)
            {
                // The buffer is reversed on little-endian machines because BitConverter reads in
                // the machine byte order.
                Array.Reverse(buff);
            }

            return BitConverter.ToInt32(buff, 0);
        }

        /// <summary>
        /// Converts to unsigned integer
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">start</param>
        /// <param name="i_count">count</param>
        /// <returns>unsigned integer</returns>
        public uint ToUInt32(byte[] i_target, uint i_offset, uint i_count)
        {
            // A 00 is added in front so that a high first byte still reads as positive. For
            // example, 80 keeps the 00 80 form.
            byte[] cutArray = this.TruncateUnsignedBytes(i_target, i_offset, i_count);

            byte[] buff = new byte[4];

            if (cutArray.Length < 1)
                throw new System.IO.InvalidDataException();

            // Five bytes are allowed only because of the added 00 pad, so a real 5-byte value
            // throws.
            if (5 < cutArray.Length)
                throw new System.OverflowException();

            if (cutArray.Length == 5)
            {
                if (cutArray[0] != 0x00)
                    throw new System.OverflowException();

                for (uint i = 0; i < 4; i++)
                    buff[i] = cutArray[i + 1];
            }
            else
            {
                byte fill = 0x00;
                for (uint i = 0; i < 4; i++)
                    buff[i] = fill;

                for (uint i = 0; i < cutArray.Length; i++)
                {
                    buff[3 - i] = cutArray[cutArray.Length - 1 - i];
                }
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(buff);
            }

            return BitConverter.ToUInt32(buff, 0);
        }

        /// <summary>
        /// Converts to unsigned long (64bit)
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">start</param>
        /// <param name="i_count">count</param>
        /// <returns>unsigned long (64bit)</returns>
        public ulong ToUInt64(byte[] i_target, uint i_offset, uint i_count)
        {
            byte[] cutArray = this.TruncateUnsignedBytes(i_target, i_offset, i_count);

            byte[] buff = new byte[8];

            if (cutArray.Length < 1)
                throw new System.IO.InvalidDataException();

            // Nine bytes are allowed here only for the sign pad in front of a full 8-byte value.
            if (9 < cutArray.Length)
                throw new System.OverflowException();

            if (cutArray.Length == 9)
            {
                if (cutArray[0] != 0x00)
                    throw new System.OverflowException();

                for (uint i = 0; i < 8; i++)
                    buff[i] = cutArray[i + 1];
            }
            else
            {
                byte fill = 0x00;
                for (uint i = 0; i < 8; i++)
                    buff[i] = fill;

                for (uint i = 0; i < cutArray.Length; i++)
                {
                    buff[7 - i] = cutArray[cutArray.Length - 1 - i];
                }
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(buff);
            }

            return BitConverter.ToUInt64(buff, 0);
        }

        /// <summary>
        /// Determines whether the specified value is positive.
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">index</param>
        /// <returns>is the source byte array is positive</returns>
        public bool IsPositiveValue(byte[] i_target, uint i_offset)
        {
            // The value counts as positive when the top bit of the byte at i_offset is clear. For
            // example, 0x7F is positive and 0x80 is not.
            return ((i_target[i_offset] & 0x80) == 0);
        }

        /// <summary>
        /// Truncates the signed bytes.
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">index</param>
        /// <param name="i_count">count</param>
        /// <returns>bytearray</returns>
        public byte[] TruncateSignedBytes(byte[] i_target, uint i_offset, uint i_count)
        {
            byte fillByte;
            bool isPositive;
            // Only a leading 00 or FF can be redundant. Any other first byte means the value is
            // already minimal and is copied as is.
            if (i_target[i_offset] == 0x00)
            {
                fillByte = 0x00;
                isPositive = true;
            }
            else if (i_target[i_offset] == 0xFF)
            {
                fillByte = 0xFF;
                isPositive = false;
            }
            else
            {
                // The input is copied so that callers never get the source array back.
                var result = new byte[i_count];
                for (uint i = 0; i < i_count; i++)
                    result[i] = i_target[i_offset + i];

                return result;
            }

            uint index = 0;
            // At least one byte is always kept. A fill byte is removed only when the next byte
            // still shows the same sign, so FF 80 stays but FF FF 80 becomes FF 80.
            for (uint i = 0; i < (i_count - 1); i++)
            {
                bool cond1 = (i_target[i_offset + i] == fillByte);
                bool cond2 = (IsPositiveValue(i_target, i_offset + i + 1) == isPositive);

                if (cond1 && cond2)
                {
                    index++;
                }
                else
                {
                    break;
                }
            }

            byte[] resultArray = new byte[i_count - index];
            for (uint i = 0; i < (i_count - index); i++)
                resultArray[i] = i_target[i_offset + index + i];
            return resultArray;
        }

        /// <summary>
        /// Truncates the unsigned byte(s).
        /// </summary>
        /// <param name="i_target">source</param>
        /// <param name="i_offset">index</param>
        /// <param name="i_count">count</param>
        /// <returns>bytearray</returns>
        public byte[] TruncateUnsignedBytes(byte[] i_target, uint i_offset, uint i_count)
        {
            // A leading zero is added so the signed routine treats the bytes as non-negative. For
            // example, FF becomes 00 FF, which stays as is, while 00 05 becomes 05.
            byte[] tempArray = new byte[i_count + 1];

            tempArray[0] = 0x00;
            for (int i = 0; i < i_count; i++)
            {
                tempArray[i + 1] = i_target[i_offset + i];
            }

            return TruncateSignedBytes(tempArray, 0, (uint)tempArray.Length);
        }

        /// <summary>
        /// Gets the length of the tag field.
        /// 
        /// (Tag must be in Low Tag format)
        /// </summary>
        /// <param name="i_tagId">The i tag identifier.</param>
        /// <returns>field length in uint</returns>
        private uint GetTagFieldLength(uint i_tagId)
        {
            // Only low-tag-number form is produced, so every tag is one byte.
            return 1;
        }

        /// <summary>
        /// Gets the length of the length field.
        /// 
        /// (Tag Length must be in Short Length format)
        /// </summary>
        /// <param name="i_valueLength">Length of the i value.</param>
        /// <returns>field length in uint</returns>
        private uint GetLengthFieldLength(uint i_valueLength)
        {
            // A length of 0 to 127 uses the short form of a single byte.
            if (i_valueLength <= 127)
            {
                return 1;
            }
            else
            {
                uint octetsCount = 0;

                // The loop counts the significant bytes. For example, 200 needs 1 byte, giving 2
                // bytes in total, and 300 needs 2, giving 3.
                while (0 < i_valueLength)
                {
                    i_valueLength = i_valueLength >> 8;
                    octetsCount++;
                }

                return 1 + octetsCount;
            }
        }

        /// <summary>
        /// Returns tag bytes.
        /// </summary>
        /// <param name="i_tagId">The i tag ID.</param>
        /// <returns>bytearray of tag</returns>
        public byte[] GetBytesFromTagId(uint i_tagId)
        {
            byte[] buff = new byte[GetTagFieldLength(i_tagId)];

            if (buff.Length == 1)
            {
                // A tag above 255 is silently truncated by the byte cast.
                buff[0] = (byte)i_tagId;

                return buff;
            }
            else
            {
                throw new System.IO.InvalidDataException();
            }
        }

        /// <summary>
        /// Returns length bytes.
        /// </summary>
        /// <param name="i_length">The i length.</param>
        /// <returns>bytearray of length</returns>
        public byte[] GetBytesFromLength(uint i_length)
        {
            byte[] buff = new byte[GetLengthFieldLength(i_length)];

            if (buff.Length == 1)
            {
                buff[0] = (byte)i_length;
            }
            else
            {
                // First octet
                buff[0] = (byte)(((byte)(buff.Length - 1)) | 0x80u);

                var lengthByte = BitConverter.GetBytes(i_length);

                if (BitConverter.IsLittleEndian)
                {
                    // Reverses because BigEndian is used at this application.
                    Array.Reverse(lengthByte);
                }

                // The loop copies the low-order big-endian bytes. For example, 300 gives the bytes
                // 82 01 2C.
                for (int i = 0; i < (buff.Length - 1); i++)
                {
                    buff[buff.Length - 1 - i] = lengthByte[lengthByte.Length - 1 - i];
                }
            }

            return buff;
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="i_value">The i value.</param>
        /// <returns>bytearray</returns>
        public byte[] GetBytes(int i_value)
        {
            byte[] byteArray = BitConverter.GetBytes(i_value);

            if (BitConverter.IsLittleEndian)
            {
                // Reverses because BigEndian is used at this application.
                Array.Reverse(byteArray);
            }

            // The output is the minimal two's-complement form. For example, 0 becomes 00 and -1
            // becomes FF.
            return this.TruncateSignedBytes(byteArray, 0, (uint)byteArray.Length);
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="i_value">The i value.</param>
        /// <returns>bytearray</returns>
        public byte[] GetBytes(uint i_value)
        {
            byte[] byteArray = BitConverter.GetBytes(i_value);

            if (BitConverter.IsLittleEndian)
            {
                // Reverses because BigEndian is used at this application.
                Array.Reverse(byteArray);
            }

            // The output is minimal and non-negative. For example, 0xFFFFFFFF becomes 00 FF FF FF
            // FF, which is 5 bytes.
            return this.TruncateUnsignedBytes(byteArray, 0, (uint)byteArray.Length);
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="i_value">The i value.</param>
        /// <returns>bytearray</returns>
        public byte[] GetBytes(ulong i_value)
        {
            byte[] byteArray = BitConverter.GetBytes(i_value);

            if (BitConverter.IsLittleEndian)
            {
                // Reverses because BigEndian is used at this application.
                Array.Reverse(byteArray);
            }

            return this.TruncateUnsignedBytes(byteArray, 0, (uint)byteArray.Length);
        }
    }    
}
