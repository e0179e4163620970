/*
 * Caches the discovered agent engine ID for reuse across requests.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    public class SnmpV3Preferences : SnmpPreferences
    {
        public byte[] EngineID { get; set; }
    }
}
