/*
 * Pairs an OID with a signed 32-bit integer and encodes them as a Sequence of a
 * Tlv.ObjectIdentifier followed by a Tlv.Integer.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用Integer型クラス
    /// </summary>
    public class Integer : AbstractVarBind
    {
        /// <summary>
        /// 値
        /// </summary>
        private int m_value;

        /// <summary>
        /// 値
        /// </summary>
        public int Value
        {
            get {
                return m_value;
            }
        }

        /// <summary>
        /// VarBindのリストに渡すData
        /// data in an instance of TlvComponent
        /// </summary>
        public override object ValueObject {
            get {
                // The int is boxed, so readers have to unbox it as int; unboxing it as uint or
                // long throws InvalidCastException.
                return m_value;
            }
        }

        /// <summary>
        /// OIDと値を設定するコンストラクタ
        /// </summary>
        public Integer(
            uint [] i_oid,
            int     i_value
        ) : base( i_oid )
        {
            m_value = i_value;
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare name Integer means this VarBind class
            // inside its own namespace.
            Tlv.Integer intComp = new Tlv.Integer( m_value );
            seqComp.Add( objComp );
            seqComp.Add( intComp );
            return seqComp;
        }
    }
}
