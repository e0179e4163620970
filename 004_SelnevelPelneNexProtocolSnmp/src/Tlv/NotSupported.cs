/*
 * Keeps the raw value bytes of a type with no dedicated class. m_DataType is never set, so
 * GetDataType returns the enum default 0. It cannot be encoded: ToByteArray throws
 * NotSupportedException, and so do GetLentghInByteArray and any parent's ToByteArray that reaches
 * this node.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// 未サポートデータobject
    /// </summary>
    /// <remarks>
    /// SNMPのフォーマットに定義されている全てのデータフォーマットのサポートしていないので、
    /// 例外的にサポートされていないデータフォーマットのデコードを可能とする
    /// </remarks>
    public class NotSupported : AbstractPrimitiveTlv
    {
        byte[] m_valueArray;

        /// <summary>
        /// Array
        /// </summary>
        /// <remarks>
        /// ArrayをCloneして取得する
        /// </remarks>
        public byte[] ValueArray
        {
            get { return (byte[])m_valueArray.Clone(); }
        }


        //外部から呼ばれる時は、このコンストラクタ
        public NotSupported(byte[] i_message, uint i_messageOffset, uint i_messageLength)
        {
            // Checked in ulong so that offset plus length cannot wrap around and slip past the end
            // of the array.
            if ((ulong)i_messageOffset + i_messageLength > (ulong)i_message.Length)
            {
                // メッセージの範囲外を指す長さはエラー
                throw new System.IO.InvalidDataException();
            }

            /* Valueのデコード */
            m_valueArray = new byte[i_messageLength];
            for (int i = 0; i < i_messageLength; i++)
            {
                m_valueArray[i] = i_message[i_messageOffset + i];
            }
        }

        public override byte[] ToByteArray()
        {
            throw new NotSupportedException();
        }

    }
}
