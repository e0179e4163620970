/*
 * Pairs an OID with an unsigned 32-bit gauge value and encodes them as a Sequence of a
 * Tlv.ObjectIdentifier followed by a Tlv.Gauge32.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用Gauge32型クラス
    /// </summary>
    public class Gauge32 : AbstractVarBind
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
        public Gauge32(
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
            Tlv.ObjectIdentifier objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare names here bind to the VarBind classes of
            // the same name. Oid hands over a copy of the stored OID.
            Tlv.Gauge32 gaugeComp = new Tlv.Gauge32( m_value );
            seqComp.Add( objComp );
            seqComp.Add( gaugeComp );
            return seqComp;
        }
    }
}
