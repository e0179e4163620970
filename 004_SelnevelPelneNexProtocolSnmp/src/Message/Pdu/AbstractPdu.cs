namespace Selnevel.PelneNex.Protocol.Snmp.Message.Pdu
{
    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// トラップPDU以外のPDU抽象クラス
    /// <seealso cref="GetRequest"/>
    /// <seealso cref="GetNextRequest"/>
    /// <seealso cref="GetResponse"/>
    /// <seealso cref="SetRequest"/>
    /// <seealso cref="SNMPv2Trap"/>
    /// <seealso cref="Report"/>
    /// <seealso cref="InformRequest"/>
    /// </summary>
    public abstract class AbstractPdu : AbstractPdus
    {
        private Int32 m_requestId;
        /// <summary>
        /// PDUのリクエストIDプロパティ
        /// </summary>
        public Int32 RequestId
        {
            get { return m_requestId; }
        }

        private Constants.ErrorStatus m_errorStatus;
        /// <summary>
        /// PDUのエラーステータスプロパティ
        /// </summary>
        public Constants.ErrorStatus ErrorStatus
        {
            get { return m_errorStatus; }
        }

        private Int32 m_errorIndex;
        /// <summary>
        /// PDUのエラーインデックスプロパティ
        /// </summary>
        public Int32 ErrorIndex
        {
            get { return m_errorIndex; }
        }

        /// <summary>
        /// コンストラクタ(リクエストIDに任意の乱数が設定されます)
        /// </summary>
        public AbstractPdu()
        {
            lock (s_requestIdRandom) { this.m_requestId = s_requestIdRandom.Next(); }
        }

        /// <summary>
        /// コンストラクタ(リクエストIDに引数m_requestIdを設定)
        /// </summary>
        /// <param name="i_requestId">PDUのリクエストID</param>
        public AbstractPdu(Int32 i_requestId)
        {
            this.m_requestId = i_requestId;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_requestId">PDUのリクエストID</param>
        /// <param name="i_errorStatus">PDUのエラーステータス</param>
        /// <param name="i_errorIndex">PDUのエラーインデックス</param>
        /// <param name="i_varBindList">PDUのパラメータリスト</param>
        public AbstractPdu(Int32 i_requestId, Constants.ErrorStatus i_errorStatus, Int32 i_errorIndex, IList<AbstractVarBind> i_varBindList)
        {
            this.m_requestId = i_requestId;
            this.m_errorStatus = i_errorStatus;
            this.m_errorIndex = i_errorIndex;
            // The list is stored by reference, not copied, so later changes by the caller to it
            // appear in this PDU.
            this.m_varBindList = i_varBindList;
        }
    }
}
