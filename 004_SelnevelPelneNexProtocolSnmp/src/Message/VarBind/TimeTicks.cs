/*
 * Pairs an OID with an unsigned 32-bit tick count and encodes them as a Sequence of a
 * Tlv.ObjectIdentifier followed by a Tlv.TimeTicks.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用TimeTicks型クラス
    /// </summary>
    public class TimeTicks : AbstractVarBind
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
        public TimeTicks(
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
            Tlv.TimeTicks ticksComp = new Tlv.TimeTicks( m_value );
            seqComp.Add( objComp );
            seqComp.Add( ticksComp );
            return seqComp;
        }
    }
}
