/*
 * Carries only an OID and encodes it as a Sequence of the OID and a no-such-instance marker TLV
 * that has no value.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用NoSuchInstance型クラス
    /// </summary>
    public class NoSuchInstance : AbstractVarBind
    {
        /// <summary>
        /// VarBindのリストに渡すData
        /// data in an instance of TlvComponent
        /// </summary>
        public override object ValueObject {
            get {
                // There is no value to return, so each read gives a fresh plain object, and two
                // reads are never the same reference.
                return new object();
            }
        }

        /// <summary>
        /// OIDを設定するコンストラクタ
        /// </summary>
        public NoSuchInstance(
            uint [] i_oid
        ) : base( i_oid )
        {
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        public override ITlvComponent ToTlv()
        {
            Sequence seqComp = new Sequence();
            Tlv.ObjectIdentifier objComp = new Tlv.ObjectIdentifier( Oid );
            // The Tlv. prefix is needed because the bare name NoSuchInstance binds to this class.
            Tlv.NoSuchInstance nullComp = new Tlv.NoSuchInstance();
            seqComp.Add( objComp );
            seqComp.Add( nullComp );
            return seqComp;
        }
    }
}
