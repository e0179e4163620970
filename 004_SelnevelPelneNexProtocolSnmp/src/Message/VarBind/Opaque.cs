/*
 * Pairs an OID with opaque bytes and encodes them as a Sequence of a Tlv.ObjectIdentifier followed
 * by a Tlv.Opaque. The byte array is copied on construction and on every read.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用Opaque型クラス
    /// </summary>
    public class Opaque : AbstractVarBind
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
        public Opaque(
            uint []   i_oid,
            byte [] i_valueArray
        ) : base( i_oid )
        {
            // Copying keeps later changes to the caller's array out of this instance; a null array
            // throws NullReferenceException here.
            m_valueArray = (byte [])i_valueArray.Clone();
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier  objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare name Opaque binds to this VarBind class.
            Tlv.Opaque oqueComp = new Tlv.Opaque( m_valueArray );
            seqComp.Add( objComp );
            seqComp.Add( oqueComp );
            return seqComp;
        }
    }
}
