/*
 * Pairs an OID with an unsigned 32-bit counter and encodes them as a Sequence of a
 * Tlv.ObjectIdentifier followed by a Tlv.Counter32.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用Counter32型クラス
    /// </summary>
    public class Counter32 : AbstractVarBind
    {
        /// <summary>
        /// 値
        /// </summary>
        private uint m_value;

        /// <summary>
        /// 値
        /// </summary>
        public uint Value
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
                // The uint is boxed, so it must be unboxed as uint; a direct cast to int throws
                // InvalidCastException.
                return m_value;
            }
        }

        /// <summary>
        /// OIDと値を設定するコンストラクタ
        /// </summary>
        public Counter32(
            uint [] i_oid,
            uint    i_value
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
            // The Tlv. prefix is needed because inside this namespace the bare type names bind to
            // the VarBind classes. Oid hands over a copy of the stored OID.
            Tlv.ObjectIdentifier objComp = new Tlv.ObjectIdentifier( Oid );
            Tlv.Counter32 cntrComp = new Tlv.Counter32( m_value );
            seqComp.Add( objComp );
            seqComp.Add( cntrComp );
            return seqComp;
        }
    }
}
