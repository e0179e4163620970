/*
 * Pairs an OID with an octet string and encodes them as a Sequence of a Tlv.ObjectIdentifier
 * followed by a Tlv.OctetString. The bytes can be given directly or produced from text with a
 * caller-chosen Encoding. GetString decodes them again, so text survives the round trip only when
 * the same encoding is used both ways.
 */
using System;

using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用OctetString型クラス
    /// </summary>
    public class OctetString : AbstractVarBind
    {
        /// <summary>
        /// 値
        /// </summary>
        private byte [] m_valueArray;

        /// <summary>
        /// 値
        /// </summary>
        public byte [] ValueArray
        {
            get {
                return (byte [])m_valueArray.Clone();
            }
        }

        /// <summary>
        /// VarBindのリストに渡すData
        /// data in an instance of TlvComponent
        /// </summary>
        public override object ValueObject {
            get {
                // Returns a fresh copy typed as object, which readers cast to byte[].
                return m_valueArray.Clone();
            }
        }

        /// <summary>
        /// OIDと値を設定するコンストラクタ
        /// </summary>
        public OctetString(
            uint []   i_oid,
            byte [] i_valueArray
        ) : base( i_oid )
        {
            // The array is copied so that later changes to the caller's array do not reach this
            // instance.
            m_valueArray = (byte [])i_valueArray.Clone();
        }

        /// <summary>
        /// OIDと値を設定するコンストラクタ
        /// </summary>
        public OctetString(
            uint []            i_oid        ,
            String             i_valueString,
            System.Text.Encoding i_encoding
        ) : base( i_oid )
        {
            // GetBytes already returns a new array, so no copy is needed. For example, "abc" in
            // ASCII gives the 3 bytes 0x61 0x62 0x63, while UTF-16 would give 6 bytes.
            m_valueArray = i_encoding.GetBytes( i_valueString );
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier   objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare name OctetString binds to this VarBind
            // class.
            Tlv.OctetString strComp = new Tlv.OctetString( m_valueArray );
            seqComp.Add( objComp );
            seqComp.Add( strComp );
            return seqComp;
        }

        /// <summary>
        /// 文字列を返す
        /// </summary>
        public String GetString( System.Text.Encoding i_encoding )
        {
            // The result depends on the encoding passed in; decoding with a different encoding
            // than the one used to build the bytes gives different text.
            return i_encoding.GetString( m_valueArray );
        }
    }
}
