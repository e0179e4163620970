/*
 * OBJECT IDENTIFIER leaf that stores the OID as a list of uint arcs. Decoding splits the first
 * content byte into the first two arcs. It then reads each remaining arc as a base-128 number
 * whose bytes have bit 0x80 set while more bytes follow. ValueToByteArray reverses both steps for
 * ToByteArray, and ValueArray returns a new array copied from the list on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class ObjectIdentifier : AbstractPrimitiveTlv
    {
        public uint[] ValueArray
        {
            get
            {
                uint[] result = new uint[m_list.Count];
                m_list.CopyTo(result, 0);
                return result;
            }
        }
        public int Length
        {
            get { return m_list.Count; }
        }

        IList<uint> m_list = new List<uint>();

        //外部から呼ばれる時は、このコンストラクタ
        public ObjectIdentifier(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            this.m_DataType = Constants.TagId.OBJECTIDENTIFIRE;

            if ((ulong)i_messageOffset + i_messageLength > (ulong)i_message.Length)
            {
                // メッセージの範囲外を指す長さはエラー
                throw new System.IO.InvalidDataException();
            }

            // The first byte holds two arcs as first*40 + second; for example, 0x2B = 43 gives
            // 43/40 = 1 and 43%40 = 3, that is "1.3". Both helpers read the byte at
            // i_messageOffset, so the span must hold at least one content byte.
            this.m_list.Add(DecodeFirstSubObjectIdentifire(i_message, i_messageOffset, i_messageLength));
            this.m_list.Add(DecodeSecondSubObjectIdentifire(i_message, i_messageOffset, i_messageLength));
            // Starts at 1 to skip the combined byte. Each pass moves ahead by the number of bytes
            // the arc used; for example, 0x81 0x48 is one 2-byte arc.
            for (uint offset = 1; offset < i_messageLength;)
            {
                uint subOidLength;
                this.m_list.Add(DecodeSubObjectIdentifire(i_message, i_messageOffset + offset, i_messageLength - offset, out subOidLength));
                offset += subOidLength;
                if (i_messageLength < offset)
                {
                    throw new IndexOutOfRangeException();
                }
            }
        }

        public ObjectIdentifier(uint[] i_valueArray)
        {
            this.m_DataType = Constants.TagId.OBJECTIDENTIFIRE;
            for (int i = 0; i < i_valueArray.Length; i++)
            {
                m_list.Add(i_valueArray[i]);
            }
        }

        public override byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

            byte[] beta = this.ValueToByteArray();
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

        private uint DecodeFirstSubObjectIdentifire(byte[] i_target, uint i_offset, uint i_count)
        {
            return (uint)i_target[i_offset] / 40;
        }

        private uint DecodeSecondSubObjectIdentifire(byte[] i_target, uint i_offset, uint i_count)
        {
            return (uint)i_target[i_offset] % 40;
        }

        private uint DecodeSubObjectIdentifire(byte[] i_target, uint i_offset, uint i_count, out uint o_subOidLength)
        {
            uint decodeSubOid = 0;
            o_subOidLength = 0;
            for (uint i = 0; i < i_count; i++)
            {
                o_subOidLength++;
                // 0x01FFFFFF is the largest value that can be shifted left by 7 without losing
                // bits. 0x01FFFFFF << 7 is 0xFFFFFF80, and adding at most 0x7F gives 0xFFFFFFFF.
                // Anything larger throws OverflowException.
                if (decodeSubOid <= 0x01FFFFFF)
                {
                    decodeSubOid <<= 7;
                    decodeSubOid += (UInt32)(i_target[i_offset + i] & 0x7F);
                    // A byte without bit 0x80 ends the arc. If no such byte appears before i_count
                    // runs out, the bytes read so far form the arc.
                    if ((i_target[i_offset + i] & 0x80) == 0x00)
                    {
                        break;
                    }
                }
                else
                {
                    throw new OverflowException();
                }
            }
            return decodeSubOid;
        }
        private byte[] ValueToByteArray()
        {
            uint[] valueArray = this.ValueArray;
            List<byte> encodedByteList = new List<byte>();
            // Needs at least two arcs, since valueArray[0] and [1] are always read; for example, 1
            // and 3 give 1*40+3 = 43.
            encodedByteList.Add((byte)((valueArray[0] * 40) + valueArray[1]));
            List<byte> singleSubOidList = new List<byte>();
            for (int i = 2; i < valueArray.Length; i++)
            {
                singleSubOidList.Clear();
                uint subOid = valueArray[i];
                // A do-while, so an arc of 0 still produces one byte, 0x00.
                do
                {
                    // Bytes come out least significant group first, and every byte after the first
                    // gets 0x80; reversing the list then puts the unmarked byte last. For example,
                    // 200 gives 200 & 0x7F = 0x48, then 1 | 0x80 = 0x81, which is reversed to 0x81
                    // 0x48.
                    byte encodedByte = (byte)(subOid & 0x7F);
                    if (0 < singleSubOidList.Count)
                    {
                        encodedByte |= 0x80;
                    }
                    singleSubOidList.Add(encodedByte);
                    subOid >>= 7;
                } while (0 < subOid);
                singleSubOidList.Reverse();
                encodedByteList.AddRange(singleSubOidList);
            }
            byte[] beta = new byte[encodedByteList.Count];
            encodedByteList.CopyTo(beta, 0);
            return beta;
        }
    }
}
