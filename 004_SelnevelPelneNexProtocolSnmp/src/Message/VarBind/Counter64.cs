/*
 * Pairs an OID with an unsigned 64-bit counter and encodes them as a Sequence of a
 * Tlv.ObjectIdentifier followed by a Tlv.Counter64.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用Counter64型クラス
    /// </summary>
    public class Counter64 : AbstractVarBind
    {
        /// <summary>
        /// 値
        /// </summary>
        private ulong m_value;

        /// <summary>
        /// 値
        /// </summary>
        public ulong Value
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
                // The ulong is boxed, so it must be unboxed as ulong; a direct cast to long throws
                // InvalidCastException.
                return m_value;
            }
        }

        /// <summary>
        /// OIDと値を設定するコンストラクタ
        /// </summary>
        public Counter64(
            uint [] i_oid,
            ulong   i_value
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
            // The Tlv. prefix is needed because the bare names here would bind to the VarBind
            // classes of the same name. Oid hands over a copy of the stored OID.
            Tlv.ObjectIdentifier objComp = new Tlv.ObjectIdentifier( Oid );
            Tlv.Counter64 cntrComp = new Tlv.Counter64( m_value );
            seqComp.Add( objComp );
            seqComp.Add( cntrComp );
            return seqComp;
        }
    }
}
