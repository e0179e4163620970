/*
 * SNMP version 1 parameters: they keep a list of community names and create a version 1 requester
 * from themselves and version 1 preferences. Names are only appended, so duplicates stay in the
 * list. Communities hands out a new array copy on each read, which leaves the internal list
 * unchanged by callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// SNMPバージョン1パラメーター。
    /// </summary>
    public class SnmpV1Parameters : SnmpParameters
    {
        /// <summary>
        /// 設定済みのコミュニティからなる配列
        /// </summary>
        public String[] Communities { get => CommunityNames.ToArray(); }

        internal IList<String> CommunityNames { get; private set; }

        /// <summary> Cons. </summary>
        public SnmpV1Parameters()
        {
            CommunityNames = new List<String>();
        }

        /// <summary>
        /// SNMPバージョン1リクエスターを生成します。
        /// </summary>
        /// <param name="i_prefs"><see cref="SnmpV1Preferences"/>。</param>
        /// <returns><see cref="SnmpRequester"/>。</returns>
        public override SnmpRequester CreateRequester(SnmpPreferences i_prefs)
        {
            try
            {
                // A wrong preferences type fails this cast and is reported as ArgumentException;
                // an InvalidCastException thrown inside the SnmpV1Requester constructor is turned
                // into the same exception.
                SnmpV1Preferences prefs = (SnmpV1Preferences)i_prefs;
                return new SnmpV1Requester(this, prefs);
            }
            catch (InvalidCastException)
            {
                throw new ArgumentException("SnmpV1Preferences is required.");
            }
        }

        /// <summary>
        /// 配列で指定したコミュニティを使用可能リストに追加する。
        /// </summary>
        /// <param name="i_names">コミュニティの配列。</param>
        public void AddCommunityNames(params string[] i_names)
        {
            // Names are appended in the given order with no duplicate or null check; an empty call
            // adds nothing.
            foreach (var name in i_names)
            {
                CommunityNames.Add(name);
            }
        }
    }
}
