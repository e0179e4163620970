namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// SNMPバージョン1プリファレンス。
    /// </summary>
    public class SnmpV1Preferences : SnmpPreferences
    {
        /// <summary>
        /// 通信に使用するコミュニティ名。
        /// </summary>
        public string CommunityName { get; set; }
    }
}
