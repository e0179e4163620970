/*
 * Holds two OIDs: the inherited Oid names the variable, and the value array is the variable's
 * value. Both are encoded as Tlv.ObjectIdentifier inside one Sequence, name first. Both arrays are
 * copied on the way in and on the way out.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用ObjectIdentifier型クラス
    /// </summary>
    public class ObjectIdentifier : AbstractVarBind
    {
        /// <summary>
        /// 値
        /// </summary>
        private uint [] m_valueArray;

        /// <summary>
        /// 値
        /// </summary>
        public uint [] ValueArray
        {
            get {
                return (uint [])m_valueArray.Clone();
            }
        }

        /// <summary>
        /// VarBindのリストに渡すData
        /// data in an instance of TlvComponent
        /// </summary>
        public override object ValueObject {
            get {
                // Returns a fresh copy typed as object, which readers cast to uint[].
                return m_valueArray.Clone();
            }
        }

        /// <summary>
        /// OIDと偏移値を設定するコンストラクタ
        /// </summary>
        public ObjectIdentifier(
            uint []   i_oid,
            uint [] i_valueArray
        ) : base( i_oid )
        {
            // Copying the array keeps later changes to the caller's array out of this instance; a
            // null array throws NullReferenceException here.
            m_valueArray = (uint [])i_valueArray.Clone();
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier  objComp = new Tlv.ObjectIdentifier( Oid );
            // The value OID is encoded with the same TLV type as the name; only its position after
            // the name sets it apart.
            Tlv.ObjectIdentifier valueObjComp = new Tlv.ObjectIdentifier( m_valueArray );
            seqComp.Add( objComp );
            seqComp.Add( valueObjComp );
            return seqComp;
        }
    }
}
