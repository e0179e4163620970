/*
 * Represents a Get-Bulk PDU. It holds a request ID, a non-repeaters count and a max-repetitions
 * count alongside the var-bind list kept by AbstractPdus, and turns them into a TLV tree for
 * encoding. Unlike the PDUs built on AbstractPdu, it carries no error status or error index; ToTlv
 * puts non-repeaters and max-repetitions in those two slots, after the request ID and before the
 * var-bind sequence. Var-binds come either from the four-argument constructor or from later
 * AddVarBind calls, and Clone rebuilds the PDU with a list of its own.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Message.Pdu
{
    using System;
    using System.Collections.Generic;
    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
    using Selnevel.PelneNex.Protocol.Snmp.Tlv;
    using Integer = Selnevel.PelneNex.Protocol.Snmp.Tlv.Integer;

    /// <summary>
    /// Get-Bulk PDUを表すクラス
    /// </summary>
    public class GetBulk : AbstractPdus
    {
        private Int32 m_requestId;
        /// <summary>
        /// Get-Bulk PDUのリクエストIDプロパティ
        /// </summary>
        public Int32 RequestId
        {
            get { return m_requestId; }
        }

        private Int32 m_nonRepeaters;

        /// <summary>
        /// Get-Bulk PDUの非リピーター数プロパティ
        /// </summary>
        public Int32 NonRepeaters
        {
            get { return m_nonRepeaters; }
        }

        private Int32 m_maxRepititions;

        /// <summary>
        /// Get-Bulk PDUの最大繰り返し数プロパティ
        /// </summary>
        public Int32 MaxRepititions
        {
            get { return m_maxRepititions; }
        }

        /// <summary>
        /// Get-Bulk PDUのコンストラクタ
        /// リクエストIDには任意の乱数分入ります
        /// </summary>
        /// <param name="i_nonRepeaters">Get-Bulk PDUの非リピーター数</param>
        /// <param name="i_maxRepititions">Get-Bulk PDUの最大リピート数</param>
        public GetBulk(Int32 i_nonRepeaters, Int32 i_maxRepititions)
        {
            // The Random is static and shared by every PDU class, and System.Random is not safe
            // for concurrent use, so each draw locks it. Next() yields a value from 0 up to
            // Int32.MaxValue - 1, so a generated ID is never negative.
            lock (s_requestIdRandom)
            {
                this.m_requestId = s_requestIdRandom.Next();
            }
            this.m_nonRepeaters = i_nonRepeaters;
            this.m_maxRepititions = i_maxRepititions;
        }

        /// <summary>
        /// Get-Bulk PDUのコンストラクタ
        /// </summary>
        /// <param name="i_requestId">Get-Bulk PDUのリクエストID</param>
        /// <param name="i_nonRepeaters">Get-Bulk PDUの非リピーター数</param>
        /// <param name="i_maxRepititions">Get-Bulk PDUの最大リピート数</param>
        public GetBulk(Int32 i_requestId, Int32 i_nonRepeaters, Int32 i_maxRepititions)
        {
            this.m_requestId = i_requestId;
            this.m_nonRepeaters = i_nonRepeaters;
            this.m_maxRepititions = i_maxRepititions;
        }

        /// <summary>
        /// Get-Bulk PDUのコンストラクタ
        /// </summary>
        /// <param name="i_requestId">Get-Bulk PDUのリクエストID</param>
        /// <param name="i_nonRepeaters">Get-Bulk PDUの非リピーター数</param>
        /// <param name="i_maxRepititions">Get-Bulk PDUの最大リピート数</param>
        /// <param name="i_varBindList">Get-Bulk PDUのパラメータリスト</param>
        public GetBulk(Int32 i_requestId, Int32 i_nonRepeaters, Int32 i_maxRepititions, IList<AbstractVarBind> i_varBindList)
        {
            this.m_requestId = i_requestId;
            this.m_nonRepeaters = i_nonRepeaters;
            this.m_maxRepititions = i_maxRepititions;
            // The caller's list is kept as is rather than copied. Var-binds later added through
            // AddVarBind therefore also appear in that list, and changes the caller makes show up
            // in this PDU.
            this.m_varBindList = i_varBindList;
        }

        /// <summary>
        /// コピーインターフェースのオーバーライド
        /// </summary>
        /// <returns>コピーされたオブジェクト</returns>
        public override Object Clone()
        {
            // GetVarBindList returns a fresh array, and wrapping it in a new List gives the clone
            // its own list, so adding to one PDU afterwards leaves the other unchanged. Both still
            // refer to the same var-bind objects.
            return new GetBulk(this.m_requestId, this.m_nonRepeaters, this.m_maxRepititions, new List<AbstractVarBind>(GetVarBindList()));
        }

        /// <summary>
        /// TLV型に変換
        /// </summary>
        /// <returns>TLV型に変換した結果</returns>
        public override ITlvComponent ToTlv()
        {
            GetBulkPdu getBulkPdu = new GetBulkPdu();
            Integer requestId = new Integer(RequestId);
            Integer nonRepeaters = new Integer(NonRepeaters);
            Integer maxRepititions = new Integer(MaxRepititions);
            Sequence varBinds = new Sequence();
            AbstractVarBind[] varBindsList = GetVarBindList();
            // The add order fixes the encoded field order: request ID, non-repeaters,
            // max-repetitions, then the var-bind sequence. An empty list still yields an empty
            // sequence as the last element.
            getBulkPdu.Add(requestId);
            getBulkPdu.Add(nonRepeaters);
            getBulkPdu.Add(maxRepititions);
            for (int i = 0; i < varBindsList.Length; i++)
            {
                varBinds.Add(varBindsList[i].ToTlv());
            }
            getBulkPdu.Add(varBinds);
            return getBulkPdu;
        }
    }
}
