/*
 * Base for the version-specific parameter classes: it holds the retry count and timeout that every
 * version shares and sets them to the unicast defaults from Constants. A subclass creates the
 * matching SnmpRequester from itself and a preferences object. SnmpPreferences has no members;
 * callers pass a subclass, and CreateRequester casts it to the type it needs.
 */
using Selnevel.PelneNex.Protocol.Snmp.Message;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using Selnevel.PelneNex.Protocol.Snmp.Smop;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// SNMPパラメーター基底クラス。
    /// </summary>
    public abstract class SnmpParameters
    {
        /// <summary>
        /// パラメーター値からSNMPリクエスターを生成します。
        /// </summary>
        /// <param name="i_prefs">リクエスターの設定情報。</param>
        /// <returns>生成したリクエスター。</returns>
        public abstract SnmpRequester CreateRequester(SnmpPreferences i_prefs);

        /// <summary>
        /// リトライ回数を取得または設定します。0を指定した場合は初回リクエストのみで、リトライを行いません。
        /// デフォルトは3回です。
        /// </summary>
        public int Retries { get; set; }

        /// <summary>
        /// タイムアウトを取得または設定します。0を指定した場合は、タイムアウトを行いません。
        /// デフォルトは3秒(3000ms)です。
        /// </summary>
        public int Timeout { get; set; }

        /// <summary> Cons. </summary>
        public SnmpParameters()
        {
            // Both values come from the unicast defaults in Constants; callers change them through
            // the setters after construction.
            this.Timeout = Constants.DEFAULT_TIMEOUT_MILLISEC_UNICAST;
            this.Retries = Constants.DEFAULT_RETRY_COUNT_UNICAST;
        }
    }

    /// <summary>
    /// SNMPパラメーターのプリファレンス基本クラス。
    /// サブクラスのSnmpPreferencesへキャストして使用します。
    /// </summary>
    public class SnmpPreferences
    {
    }
}
