/*
 * Sends SNMPv1 get, get-next, walk and set requests and turns the replies into SnmpGetResponse
 * objects. A single message object, built once with the community name, is shared by every
 * request: each call registers a fresh PDU on it and then hands it to the base class's sendUnicast
 * or sendBroadcast. String-OID overloads convert their OIDs and delegate to the uint[] overloads.
 * Get and get-next both go through two private helpers that clone a template PDU and fill it with
 * Null-valued varbinds. Walk repeats single-OID get-next requests through the unicast helper until
 * the agent leaves the root subtree, reports an error or stops answering.
 */
namespace Selnevel.PelneNex.Protocol.Snmp
{
    using System;
    using System.Collections.Generic;
    using System.Net;    
    using System.Text;
    using Selnevel.PelneNex.Protocol.Snmp.Message;
    using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

    /// <summary>
    /// SNMP V1クラス(基本クラスにメソッドを追加)
    /// </summary>
    public class SnmpV1 : AbstractSnmp
    {
        /// <summary>
        /// SNMPメッセージ
        /// </summary>
        private ISnmpMessage m_snmpMessage = null;        
        
        /// <summary>
        /// インスタンスを初期化します
        /// </summary>
        /// <param name="i_stringEncoding">文字エンコーディング</param>
        /// <param name="i_communityName">コミュニティ名</param>
        public SnmpV1(Encoding i_stringEncoding, string i_communityName)
        {
            // The community string is passed together with the encoding, so the message object
            // itself produces the community bytes.
            this.m_snmpMessage = new SnmpV1Message(i_communityName, i_stringEncoding);
        }

        /// <summary>
        /// インスタンスを初期化します
        /// </summary>
        /// <param name="i_communityName">コミュニティ名</param>
        public SnmpV1(byte[] i_communityName)
        {
            // Takes the community as bytes, for names that should not go through a text encoding.
            this.m_snmpMessage = new SnmpV1Message(i_communityName);
        }

        //-------------------// 
        // getリクエスト送信 //
        //-------------------// 

        /// <summary>
        /// SNMP getリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP get応答)</param>
        /// <returns>処理結果(true:成功 false:失敗)</returns>
        public bool GetRequest(IPAddress i_target, List<string> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse)
        {
            // OID strings the converter rejects are skipped rather than reported. If every string
            // is rejected, an empty list is sent on, giving a request with no varbinds. Each
            // accepted array is cloned so the list does not share the converter's output.
            List<uint[]> objectIdentifiers = new List<uint[]>();
            foreach (string str in i_objectIdentifierList){
                uint[] oids;
                if (Utility.StringOidToUintArray(str, out oids)){
                    objectIdentifiers.Add((uint[])oids.Clone());
                }
            }

            // Delegates to the uint[] overload, which supplies the GetRequest PDU type.
            return GetRequest(i_target, objectIdentifiers, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        /// <summary>
        /// SNMP getリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP get応答)</param>
        /// <returns>処理結果(true:成功 false:失敗)</returns>
        public bool GetRequest(IPAddress i_target, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse)
        {
            // The new PDU serves only as a template; the helper clones it before adding varbinds.
            AbstractPdu pdu = new GetRequest();
            return this.getAndGetNextRequest_unicast(i_target, pdu, i_objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }       

        /// <summary>
        /// SNMP getリクエストを送信(ブロードキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="o_snmpResponseList">返答(SNMP get応答)</param>
        public void GetRequest_Broadcast(IPAddress i_target, List<string> i_objectIdentifierList, int i_timeoutMillisec, out List<SnmpGetResponse> o_snmpResponseList)
        {
            // Same skipping rule as the unicast overload: an unparsable OID string is dropped
            // silently.
            List<uint[]> objectIdentifiers = new List<uint[]>();
            foreach (string str in i_objectIdentifierList)
            {
                uint[] oids;
                if (Utility.StringOidToUintArray(str, out oids))
                {
                    objectIdentifiers.Add((uint[])oids.Clone());
                }
            }

            this.GetRequest_Broadcast(i_target, objectIdentifiers, i_timeoutMillisec, out o_snmpResponseList);
        }

        /// <summary>
        /// SNMP getリクエストを送信(ブロードキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="o_snmpResponseList">返答(SNMP get応答)</param>
        public void GetRequest_Broadcast(IPAddress i_target, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, out List<SnmpGetResponse> o_snmpResponseList)
        {
            AbstractPdu pdu = new GetRequest();
            // The helper always assigns a new list, so the caller gets an empty list, not null,
            // when no usable replies arrive.
            this.getAndGetNextRequest_broadcast(i_target, pdu, i_objectIdentifierList, i_timeoutMillisec, out o_snmpResponseList);
        }

        //-------------------------// 
        // getNextリクエスト送信   //
        //-------------------------// 

        /// <summary>
        /// SNMP getNextリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP get応答)</param>
        /// <returns>処理結果(true:成功 false:失敗)</returns>
        public bool GetNextRequest(IPAddress i_target, List<string> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse)
        {
            // Rejected OID strings are dropped here too, before the request is sent.
            List<uint[]> objectIdentifiers = new List<uint[]>();
            foreach (string str in i_objectIdentifierList)
            {
                uint[] oids;
                if (Utility.StringOidToUintArray(str, out oids))
                {
                    objectIdentifiers.Add((uint[])oids.Clone());
                }
            }

            return this.GetNextRequest(i_target, objectIdentifiers, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        /// <summary>
        /// SNMP getNextリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP get応答)</param>
        /// <returns>処理結果(true:成功 false:失敗)</returns>
        public bool GetNextRequest(IPAddress i_target, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse)
        {
            // Differs from GetRequest only in the PDU type used as the template.
            AbstractPdu pdu = new GetNextRequest();
            return this.getAndGetNextRequest_unicast(i_target, pdu, i_objectIdentifierList, i_timeoutMillisec, i_maxRetry, out o_snmpResponse);
        }

        /// <summary>
        /// SNMP getnextリクエストを送信(ブロードキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="o_snmpResponseList">返答(SNMP get応答)</param>
        public void GetNextRequest_Broadcast(IPAddress i_target, List<string> i_objectIdentifierList, int i_timeoutMillisec, out List<SnmpGetResponse> o_snmpResponseList)
        {
            List<uint[]> objectIdentifiers = new List<uint[]>();
            foreach (string str in i_objectIdentifierList)
            {
                uint[] oids;
                // Strings the converter rejects are left out of the broadcast request.
                if (Utility.StringOidToUintArray(str, out oids))
                {
                    objectIdentifiers.Add((uint[])oids.Clone());
                }
            }

            this.GetNextRequest_Broadcast(i_target, objectIdentifiers, i_timeoutMillisec, out o_snmpResponseList);
        }

        /// <summary>
        /// SNMP getnextリクエストを送信(ブロードキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="o_snmpResponseList">返答(SNMP get応答)</param>
        public void GetNextRequest_Broadcast(IPAddress i_target, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, out List<SnmpGetResponse> o_snmpResponseList)
        {
            AbstractPdu pdu = new GetNextRequest();
            // Replies are collected per responder, as in GetRequest_Broadcast.
            this.getAndGetNextRequest_broadcast(i_target, pdu, i_objectIdentifierList, i_timeoutMillisec, out o_snmpResponseList);
        }

        //-----------------//
        // walkリクエスト  //
        //-----------------//

        /// <summary>
        /// SNMP walkリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_rootObjectIdentifier">ルートOID</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_walkResult">walk結果</param>        
        public void Walk(IPAddress i_target, string i_rootObjectIdentifier, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_walkResult)
        {
            uint[] oids;
            // Unlike the get overloads, an unparsable root OID throws ArgumentException instead of
            // being skipped, because a walk has no meaning without its root.
            if (!Utility.StringOidToUintArray(i_rootObjectIdentifier, out oids))
            {
                throw new ArgumentException();
            }

            this.Walk(i_target, oids, i_timeoutMillisec, i_maxRetry, out o_walkResult);
        }

        /// <summary>
        /// SNMP walkリクエストを送信(ユニキャストで)
        /// </summary>
        /// <remarks>Blocking</remarks>
        /// <param name="i_target">送信先</param>
        /// <param name="i_rootObjectIdentifier">ルートOID</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_walkResult">walk結果</param>        
        public void Walk(IPAddress i_target, uint[] i_rootObjectIdentifier, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_walkResult)
        {
            if (i_target == null)
            {
                throw new ArgumentNullException();
            }

            if (i_rootObjectIdentifier == null)
            {
                throw new ArgumentNullException();
            }

            // ツリー抜けを判定するために、rootのobject identifierを文字列化
            string rootOidString;
            // The root is turned back into a dotted string so each reply can be tested as a
            // textual prefix. A clone is passed so the converter cannot touch the caller's array.
            if (!Utility.UintArrayToOidString((uint[])i_rootObjectIdentifier.Clone(), out rootOidString))
            {
                throw new ArgumentException();
            }

            // walk開始
            AbstractPdu pdu = new GetNextRequest();
            // The walk begins at the root itself. Each round replaces this with the OID the agent
            // returned, so the next get-next asks for what follows it.
            uint[] targetOids = (uint[])i_rootObjectIdentifier.Clone();
            List<SnmpVarBind> walkResult = new List<SnmpVarBind>();
            // GenErr is overwritten only when a varbind is kept, so a walk that collects nothing
            // reports GenErr with an empty list. Once anything is kept, the status is NoError,
            // because any other status ends the loop first.
            Constants.SnmpErrorStatus resultErrStat = Constants.SnmpErrorStatus.GenErr;
            int resultErrIndex = 0;
            // Reused every round: it is cleared and refilled with exactly one OID.
            List<uint[]> targetOidList = new List<uint[]>();
            // The loop ends only through a break: no usable reply, a non-NoError status, or a
            // returned OID outside the root subtree.
            while(true)
            {
                // 処理対象OIDの準備(1個ずつ処理)
                targetOidList.Clear();
                targetOidList.Add(targetOids);

                // 単一要求・単一応答
                SnmpGetResponse singleResult;
                // The same empty template is passed each round; the helper clones it, so exactly
                // one Null varbind goes into each request.
                if(this.getAndGetNextRequest_unicast(i_target, pdu, targetOidList, i_timeoutMillisec, i_maxRetry, out singleResult))
                {
                    // An error status, such as the one an SNMPv1 agent returns when no next object
                    // exists, ends the walk without adding that reply.
                    if (singleResult.ErrorStatus != Constants.SnmpErrorStatus.NoError)
                    {
                        break;
                    }
                }
                else
                {
                    // A false return covers no reply, a non-GetResponse PDU and an empty varbind
                    // list; the results collected so far are still returned.
                    break;
                }
                
                // walkでのツリー抜けを判定するためのOID
                string str = singleResult.VarBindList[0].OidString;
                // Only the first varbind matters because one OID was sent. Its OID is cloned so
                // the next round starts from it without sharing the reply's array.
                targetOids = (uint[])singleResult.VarBindList[0].OidUIntArray.Clone();
                // The walk stays inside the root by comparing whole sub-identifiers. With root
                // 1.3.6.1.2.1.1, a reply of 1.3.6.1.2.1.1.5.0 is kept and the next round asks from
                // it, while a reply of 1.3.6.1.2.1.2.1.0 ends the walk without being added.
                if (!(str + ".").StartsWith(rootOidString + ".", StringComparison.Ordinal))
                {
                    break;
                }
                
                // A reply is kept only after it passes the subtree test; the reply that leaves the
                // subtree is discarded.
                walkResult.Add(singleResult.VarBindList[0]);
                resultErrStat = singleResult.ErrorStatus;
                resultErrIndex = singleResult.ErrorIndex;
            }

            // The response carries the walked target address and every kept varbind, in the order
            // the agent returned them.
            o_walkResult = new SnmpGetResponse(i_target, resultErrStat, resultErrIndex, walkResult);
        }

        /// <summary>
        /// SNMP SETリクエストを送信(ユニキャストで)
        /// </summary>
        /// <param name="i_target">送信先</param>
        /// <param name="i_setRequestList">SETリクエスト</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP GET応答)</param>
        /// <returns>処理結果</returns>
        public bool SetRequest_Unicast(IPAddress i_target, List<SnmpSetRequest> i_setRequestList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse)
        {
            // Both null checks run before the PDU is built, so nothing is registered on the shared
            // message when they fail.
            if (i_target == null)
            {
                throw new ArgumentNullException();
            }

            if (i_setRequestList == null)
            {
                throw new ArgumentNullException();
            }

            // set用pduを作成とパラメータを追加
            AbstractPdu pdu = new SetRequest();
            
            // 指定された値を設定
            foreach (SnmpSetRequest req in i_setRequestList)
            {
                // Null requests, and requests without a varbind, are skipped. A list holding only
                // such entries still sends a SET with no varbinds.
                if (req != null)
                {
                    if (req.VarBind != null)
                    {
                        pdu.AddVarBind(req.VarBind);
                    }
                }
            }

            // SNMPメッセージにpduをセット
            this.m_snmpMessage.RegisterPdu(pdu);

            // SNMPメッセージを送信
            ISnmpMessage rcvMessage;
            this.m_snmpMessage.ToByteArray();
            // sendUnicast applies the timeout and retry count and returns null when no reply
            // arrives.
            rcvMessage = this.sendUnicast(i_target, this.m_snmpMessage, i_timeoutMillisec, i_maxRetry);

            // 返答なし
            if (rcvMessage == null)
            {
                // No reply yields false with a null response, the same as the other failure cases
                // below.
                o_snmpResponse = null;
                return false;
            }

            // pudにキャスト
            GetResponse resPdu = rcvMessage.Pdu as GetResponse;
            // The agent's reply to a SET is expected as a GetResponse PDU; any other PDU type
            // counts as failure.
            if (resPdu == null)
            {
                o_snmpResponse = null;
                return false;
            }

            // 結果を取得
            AbstractVarBind[] resVarBindList = resPdu.GetVarBindList();

            // 返答が無効
            if (resVarBindList == null)
            {
                o_snmpResponse = null;
                return false;
            }

            // 返答が無効
            if (resVarBindList.Length == 0)
            {
                // A reply with zero varbinds is treated as invalid, just like a missing list.
                o_snmpResponse = null;
                return false;
            }

            // SnmpVarBindに変換してo_snmpResponseに格納
            List<SnmpVarBind> snmpvarBindList = new List<SnmpVarBind>();
            foreach (AbstractVarBind variable in resVarBindList)
            {
                if (variable != null)
                {
                    // Null varbind entries are left out; the others keep their order.
                    snmpvarBindList.Add(new SnmpVarBind(variable));
                }
            }

            // True means only that a usable reply arrived. An agent error such as a rejected value
            // still returns true, so callers must read ErrorStatus and ErrorIndex.
            o_snmpResponse = new SnmpGetResponse(i_target, (Constants.SnmpErrorStatus)resPdu.ErrorStatus, resPdu.ErrorIndex, snmpvarBindList);
            return true;
        }

        //-----------------------------------//
        // {get|getNext}リクエスト送信処理まとめ //
        //-----------------------------------//   
            
        /// <summary>
        /// SNMPリクエスト送信処理(ユニキャスト用)
        /// </summary>
        /// <param name="i_target">送信先</param>
        /// <param name="i_pdu">Pdu(Get|GetNext)</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="i_maxRetry">最大リトライ数</param>
        /// <param name="o_snmpResponse">返答(SNMP get応答)</param>
        /// <returns>処理結果(true:成功 false:失敗)</returns>
        private bool getAndGetNextRequest_unicast(IPAddress i_target, AbstractPdu i_pdu, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, int i_maxRetry, out SnmpGetResponse o_snmpResponse){
            // This unicast helper is shared by Get, GetNext and Walk. It expects a PDU template
            // and the OID list, and it throws ArgumentNullException for any null argument before
            // touching the shared message.
            if (i_target == null){
                throw new ArgumentNullException();
            }

            if (i_pdu == null){
                throw new ArgumentNullException();
            }

            if (i_objectIdentifierList == null){
                throw new ArgumentNullException();
            }

            // get用pduを作成
            AbstractPdu pdu = (AbstractPdu)i_pdu.Clone();
           
            // パラメータ(手動設定されたもの)を追加
            foreach (uint[] objectIdentifier in i_objectIdentifierList)
            {
                // Get-style requests carry no values, so each OID is sent with a Null varbind. An
                // empty OID list produces a PDU with no varbinds.
                Null nullVarBind = new Null(objectIdentifier); //Nullで登録
                pdu.AddVarBind(nullVarBind);
            }

            // SNMPメッセージにpduをセット
            this.m_snmpMessage.RegisterPdu(pdu);
            
            // SNMPメッセージを送信
            ISnmpMessage rcvMessage = this.sendUnicast(i_target, this.m_snmpMessage, i_timeoutMillisec, i_maxRetry);            

            // 返答なし
            if (rcvMessage == null){
                // Each early return sets o_snmpResponse to null, so callers can rely on a null
                // response whenever the result is false.
                o_snmpResponse = null;
                return false;
            }

            // pudにキャスト
            GetResponse resPdu = rcvMessage.Pdu as GetResponse;
            // Only GetResponse PDUs are accepted as replies.
            if (resPdu == null)
            {
                o_snmpResponse = null;
                return false;
            }

            // 結果を取得
            AbstractVarBind[] resVarBindList = resPdu.GetVarBindList();
            // 返答が無効
            if (resVarBindList == null)
            {
                // A missing varbind list makes the whole reply unusable.
                o_snmpResponse = null;
                return false;
            }
            // 返答が無効
            if (resVarBindList.Length == 0)
            {
                // Zero varbinds are rejected as well, which the walk relies on before it reads the
                // first entry.
                o_snmpResponse = null;
                return false;
            }
            // SnmpVarBindに変換してo_snmpResponseに格納
            List<SnmpVarBind> snmpvarBindList = new List<SnmpVarBind>();
            // Null entries are dropped while the order of the remaining ones is kept, so index
            // positions can shift from the agent's list when any entry is null.
            foreach (AbstractVarBind variable in resVarBindList){
                if (variable != null){
                    snmpvarBindList.Add(new SnmpVarBind(variable));
                }
            }            

            o_snmpResponse = null;
            // The agent's error status is cast into SnmpErrorStatus and passed along; a reply
            // carrying an error still returns true.
            o_snmpResponse = new SnmpGetResponse(i_target, (Constants.SnmpErrorStatus)resPdu.ErrorStatus, resPdu.ErrorIndex, snmpvarBindList);
            return true;
        }        

        /// <summary>
        /// SNMPリクエスト送信処理(ブロードキャスト用)
        /// </summary>
        /// <param name="i_target">送信先</param>
        /// <param name="i_pdu">Pdu(Get|GetNext)</param>
        /// <param name="i_objectIdentifierList">OID(単一または複数可)</param>
        /// <param name="i_timeoutMillisec">タイムアウト時間(ミリ秒)</param>
        /// <param name="o_snmpResponseList">返答(SNMP get応答)</param>
        private void getAndGetNextRequest_broadcast(IPAddress i_target, AbstractPdu i_pdu, List<uint[]> i_objectIdentifierList, int i_timeoutMillisec, out List<SnmpGetResponse> o_snmpResponseList)
        {
            // The broadcast helper has the same argument rules as the unicast one but takes no
            // retry count; every responder's reply is handled separately.
            if (i_target == null)
            {
                throw new ArgumentNullException();
            }

            if (i_pdu == null)
            {
                throw new ArgumentNullException();
            }

            if (i_objectIdentifierList == null)
            {
                throw new ArgumentNullException();
            }

            // get用pduを作成
            AbstractPdu pdu = (AbstractPdu)i_pdu.Clone();

            // パラメータ(手動設定されたもの)を追加
            foreach (uint[] objectIdentifier in i_objectIdentifierList)
            {
                // Same Null varbind filling as in the unicast helper, so both send the same PDU
                // for the same OIDs.
                Null nullVarBind = new Null(objectIdentifier); //Nullで登録
                pdu.AddVarBind(nullVarBind);
            }

            // SNMPメッセージにpduをセット
            this.m_snmpMessage.RegisterPdu(pdu);

            // SNMPメッセージを送信
            List<KeyValuePair<IPAddress, ISnmpMessage>> rcvMessage = this.sendBroadcast(i_target, this.m_snmpMessage, i_timeoutMillisec);

            // 各応答を格納
            o_snmpResponseList = new List<SnmpGetResponse>();
            // sendBroadcast returns one pair per reply, keyed by the responder's address.
            foreach(KeyValuePair<IPAddress, ISnmpMessage> rcvMsg in rcvMessage)
            {
                // Entries with no message, a non-GetResponse PDU or no varbinds are skipped
                // silently, so a bad reply from one host does not drop the others. Each result
                // records the responder's address from the pair, not the broadcast target.
                if(rcvMsg.Value != null)
                {
                    // pudにキャスト
                    GetResponse resPdu = rcvMsg.Value.Pdu as GetResponse;
                    if (resPdu == null)
                    {
                        continue;
                    }

                    // 結果を取得
                    AbstractVarBind[] resVarBindList = resPdu.GetVarBindList();
                    
                    // 返答が無効
                    if (resVarBindList == null)
                    {
                        continue;
                    }
                    // 返答が無効
                    if (resVarBindList.Length == 0)
                    {
                        continue;
                    }

                    // SnmpVarBindに変換
                    List<SnmpVarBind> snmpvarBindList = new List<SnmpVarBind>();
                    foreach (AbstractVarBind variable in resVarBindList)
                    {
                        if (variable != null)
                        {
                            // Null varbinds are left out, as in the unicast helper.
                            snmpvarBindList.Add(new SnmpVarBind(variable));
                        }
                    }

                    // 各応答に対して追加
                    o_snmpResponseList.Add(new SnmpGetResponse(rcvMsg.Key, (Constants.SnmpErrorStatus)resPdu.ErrorStatus, resPdu.ErrorIndex, snmpvarBindList));                    
                }                
            }
        }
    }
}
