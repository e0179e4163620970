/*
 * Represents a Get-Request PDU. Request ID, error status, error index and var-binds live in
 * AbstractPdu, and this class only supplies the copy and the encoding. ToTlv wraps three integers
 * and a sequence of var-bind TLVs in a GetRequestPdu, and Clone builds a new GetRequest from the
 * same values with a separate list.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Message.Pdu
{
    using System;
    using System.Collections.Generic;

    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
    using Selnevel.PelneNex.Protocol.Snmp.Tlv;
    using Constants = Selnevel.PelneNex.Protocol.Snmp.Message.Constants;
    using Integer = Selnevel.PelneNex.Protocol.Snmp.Tlv.Integer;

    /// <summary>
    /// GetPDUを表すクラス
    /// </summary>
    public class GetRequest : AbstractPdu
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public GetRequest() : base() { }

        /// <summary>
        /// コンストラクタ(リクエストIDに引数m_requestIdを設定)
        /// </summary>
        /// <param name="i_requestId">PDUのリクエストID</param>
        public GetRequest(Int32 i_requestId) : base(i_requestId) { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_requestId">PDUのリクエストID</param>
        /// <param name="i_errorStatus">PDUのエラーステータス</param>
        /// <param name="i_errorIndex">PDUのエラーインデックス</param>
        /// <param name="i_varBindList">PDUのパラメータリスト</param>
        public GetRequest(Int32 i_requestId, Constants.ErrorStatus i_errorStatus, Int32 i_errorIndex, IList<AbstractVarBind> i_varBindList) 
            : base(i_requestId, i_errorStatus, i_errorIndex, i_varBindList) { }

        /// <summary>
        /// コピーインターフェースのオーバーライド
        /// </summary>
        /// <returns>コピーされたオブジェクト</returns>
        public override Object Clone()
        {
            // The list passed in is built from a fresh array, so the clone and the source can gain
            // var-binds independently, while the existing var-bind objects are shared between
            // them.
            return new GetRequest(RequestId, ErrorStatus, ErrorIndex, new List<AbstractVarBind>(GetVarBindList()));
        }

        /// <summary>
        /// TLV型に変換
        /// </summary>
        /// <returns>TLV型に変換した結果</returns>
        public override ITlvComponent ToTlv()
        {
            GetRequestPdu getReqPdu = new GetRequestPdu();
            Integer requestIdTlv = new Integer(RequestId);
            // ErrorStatus is cast to its underlying Int32 so it can be encoded as a plain integer
            // TLV.
            Integer errorStatusTlv = new Integer((Int32)ErrorStatus);
            Integer errorIndexTlv = new Integer(ErrorIndex);
            Sequence varBindsSeqTlv = new Sequence();
            AbstractVarBind[] varBinds = GetVarBindList();

            // Request ID, error status and error index are added first, in that order, and the
            // var-bind sequence is added last. The sequence is present even when the list is
            // empty.
            getReqPdu.Add(requestIdTlv);
            getReqPdu.Add(errorStatusTlv);
            getReqPdu.Add(errorIndexTlv);
            for (int i = 0; i < varBinds.Length; i++)
            {
                varBindsSeqTlv.Add(varBinds[i].ToTlv());
            }
            getReqPdu.Add(varBindsSeqTlv);
            return getReqPdu;
        }
    }
}
