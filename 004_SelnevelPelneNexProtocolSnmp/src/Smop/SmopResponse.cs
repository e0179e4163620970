/*
 * Holds the results of SNMP operations in four lists (gets, walks, next results and sets) and one
 * error status, and can serialize itself to JSON through its data contract. Callers fill the lists
 * and then look entries up by client name; SnmpRequester's Set and SetOne write the status.
 * Lookups return null instead of throwing when no entry matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// Snmp 応答情報クラス
    /// </summary>
    [Serializable, DataContract]
    public class SmopResponse
    {
        #region メンバー

        /// <summary>
        /// Get の応答結果
        /// </summary>
        [DataMember]
        public IList<ResponseOid> Gets { get; set; }
        /// <summary>Walks</summary>
        [DataMember]
        public IList<ResponseWalk> Walks { get; set; }
        /// <summary>
        /// Results of GetNext operations, searched by GetNext.
        /// </summary>
        [DataMember]
        public IList<ResponseNext> Nexts { get; set; }
        /// <summary>
        /// Results of Set operations, searched by SetOid.
        /// </summary>
        [DataMember]
        public IList<ResponseOid> Sets { get; set; }

        /// <summary>
        /// SnmpRequester.Set and SetOne write this only when a response PDU arrived, so it keeps
        /// its previous value (NoError by default) when no answer came back.
        /// </summary>
        [DataMember]
        public ErrorStatus Status { get; set; }

        #endregion

        #region インスタンスメソッド


        /// <summary>
        /// 自分を JSON 形式の文字列に変換する
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            // DataContractJsonSerializer writes UTF-8 by default, which is why the buffer is
            // decoded with UTF8.
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SmopResponse));
            ser.WriteObject(stream, this);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        #endregion

        #region アクセサ

        /// <summary>
        /// 一致するクライアント識別子を持つGetResponseのOidオブジェクトを取得する。
        /// </summary>
        /// <param name="i_name">取得するOidのクライアント識別子。</param>
        /// <returns>クライアント識別子の一致するResponseOid。存在しない場合はnull。</returns>
        public ResponseOid GetOid(string i_name)
        {
            // First throws InvalidOperationException when no element matches, and that case is
            // mapped to null; if several entries share a name, the first one in list order wins.
            try
            {
                return Gets.First(o => o.Name == i_name);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetOid, over Walks.
        /// </summary>
        public ResponseWalk GetWalk(string i_name)
        {
            try
            {
                return Walks.First(o => o.Name == i_name);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetOid, over Nexts.
        /// </summary>
        public ResponseNext GetNext(string i_name)
        {
            try
            {
                return Nexts.First(o => o.Name == i_name);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetOid, over Sets.
        /// </summary>
        public ResponseOid SetOid(string i_name)
        {
            try
            {
                return Sets.First(o => o.Name == i_name);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        #endregion

        /// <summary> Cons. </summary>
        public SmopResponse()
        {
            // The lists start empty so lookups and ToString work on a new instance; the data
            // contract serializer does not run this constructor when it deserializes.
            this.Gets = new List<ResponseOid>();
            this.Walks = new List<ResponseWalk>();
            this.Nexts = new List<ResponseNext>();
            this.Sets = new List<ResponseOid>();
        }

        /// <summary>
        /// Writes one line per entry from Gets, then Walks, then Sets, each followed by
        /// Environment.NewLine; Nexts and Status are not included.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var x in Gets)
            {
                sb.Append(x.ToString()).Append(Environment.NewLine);
            }
            foreach (var x in Walks)
            {
                sb.Append(x.ToString()).Append(Environment.NewLine);
            }
            foreach (var x in Sets)
            {
                sb.Append(x.ToString()).Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        #region エラー列挙

        // See. RFC3416
        /// <summary> Error status. </summary>
        public enum ErrorStatus
        {
            /// <summary>
            /// Members count up from 0 in steps of one; SnmpRequester casts the message-level
            /// status into this enum by its number, so this order has to match.
            /// </summary>
            NoError = 0,
            TooBig,
            NoSuchName,
            BadValue,
            ReadOnly,
            GenErr,
            NoAccess,
            WrongType,
            WrongLength,
            WrongEncoding,
            WrongValue,
            NoCreation,
            InconsistentValue,
            ResourceUnavailable,
            CommitFailed,
            UndoFailed,
            AuthorizationError,
            NotWritable,
            InconsistentName,
        }
        #endregion
    }
}
