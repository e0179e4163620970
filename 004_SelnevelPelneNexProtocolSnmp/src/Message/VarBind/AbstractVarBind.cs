using System;

using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.VarBind
{
    /// <summary>
    /// VarBind用抽象クラス
    /// </summary>
    public abstract class AbstractVarBind : ITlvConvertable
    {
        /// <summary>
        /// OID
        /// </summary>
        private uint [] m_oid;

        /// <summary>
        /// VarBindのリストに渡すData
        /// data in an instance of TlvComponent
        /// </summary>
        abstract public object ValueObject { get; }

        /// <summary>
        /// OID
        /// </summary>
        public uint [] Oid
        {
            get {
                // A copy is returned, so subclasses that encode Oid always work on a fresh array.
                return (uint [])m_oid.Clone();
            }
        }

        /// <summary>
        /// OID を設定するコンストラクタ
        /// </summary>
        public AbstractVarBind( uint [] i_oid )
        {
            // A null OID causes a NullReferenceException here, not an ArgumentNullException.
            m_oid = (uint [])i_oid.Clone();
        }

        /// <summary>
        /// バイト列の長さを返す
        /// </summary>
        public Int32 GetLentghInByteArray()
        {
            // The TLV is rebuilt on every call.
            return ToTlv().GetLentghInByteArray();
        }

        /// <summary>
        /// TLV要素に変換する
        /// </summary>
        abstract public ITlvComponent ToTlv();
    }
}
