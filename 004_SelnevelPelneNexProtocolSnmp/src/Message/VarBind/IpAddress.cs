/*
 * Pairs an OID with raw address bytes and encodes them as a Sequence of a Tlv.ObjectIdentifier
 * followed by a Tlv.IpAddress. The byte array is copied on construction and on every read, so
 * callers never share it.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用IpAddress型クラス
    /// </summary>
    public class IpAddress : AbstractVarBind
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
        /// OIDと偏移値を設定するコンストラクタ
        /// </summary>
        public IpAddress(
            uint []   i_oid,
            byte [] i_valueArray
        ) : base( i_oid )
        {
            // The array is accepted at whatever length it has. A null array fails at Clone with
            // NullReferenceException.
            m_valueArray = (byte [])i_valueArray.Clone();
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier  objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare name IpAddress binds to this VarBind
            // class.
            Tlv.IpAddress addrComp = new Tlv.IpAddress( m_valueArray );
            seqComp.Add( objComp );
            seqComp.Add( addrComp );
            return seqComp;
        }
    }
}
