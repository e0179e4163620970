namespace Selnevel.PelneNex.Protocol.Snmp.Message.Pdu
{
    using System;
    using System.Collections.Generic;
    using Tlv;
    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

    /// <summary>
    /// PDUのスーパークラス
    /// </summary>
    public abstract class AbstractPdus : ITlvConvertable, ICloneable
    {
        /// <summary>
        /// VarBindのリスト
        /// </summary>
        protected IList<AbstractVarBind> m_varBindList = new List<AbstractVarBind>();

        /// <summary>
        /// Every PDU type draws its request ID from this one generator, so PDUs made in quick
        /// succession get distinct IDs.
        /// </summary>
        protected static readonly Random s_requestIdRandom = new Random();

        /// <summary>
        /// TLV型に変換
        /// </summary>
        /// <returns>TLV型に変換した結果</returns>
        public abstract ITlvComponent ToTlv();

        /// <summary>
        /// PDUコピー用のインターフェース
        /// <seealso cref="object.MemberwiseClone"/>
        /// </summary>
        /// <returns>コピーされたオブジェクト</returns>
        public abstract Object Clone();

        /// <summary>
        /// VarBindリストを配列に変換
        /// </summary>
        /// <returns>変換された結果</returns>
        public AbstractVarBind[] GetVarBindList()
        {
            // Returns a copy of the list, so callers can modify the array without touching this
            // PDU; the VarBind objects themselves are shared.
            AbstractVarBind[] varBinds = new AbstractVarBind[m_varBindList.Count];
            m_varBindList.CopyTo(varBinds, 0);
            return varBinds;
        }

        /// <summary>
        /// TLV型の長さ(byte)を計算するメソッド
        /// </summary>
        /// <returns>TLV型の長さ(byte)</returns>
        public Int32 GetLentghInByteArray()
        {
            // Builds the entire TLV tree on every call just to measure its length.
            return ToTlv().GetLentghInByteArray();
        }

        /// <summary>
        /// VarBindを追加する
        /// </summary>
        /// <param name="i_varBind">追加するVarBind</param>
        public void AddVarBind(AbstractVarBind i_varBind)
        {
            // Appends to the current list; with a constructor-supplied list this also changes the
            // caller's list, and fails if that list is read-only.
            this.m_varBindList.Add(i_varBind);
        }
    }
}
