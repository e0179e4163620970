/*
 * Tag bytes and size limits shared by the TLV classes. The TagId values are BER identifier bytes
 * as used by SNMP. They cover the universal types, the application SMI types 0x40–0x46, the
 * context-specific PDU tags 0xA0–0xA8 and the exception values 0x80–0x82.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public class Constants
    {
        public enum TagId
        {
            /* common data types */
            INTEGER = 0x02,              // int32
            OCTETSTRING = 0x04,
            NULL = 0x05,
            OBJECTIDENTIFIRE = 0x06,

            /* SMI data types */
            IPADDRESS = 0x40,
            COUNTER32 = 0x41,
            GAUGE32 = 0x42,
            TIMETICKS = 0x43,
            OPAQUE = 0x44,
            COUNTER64 = 0x46,

            /* PDU data types */
            SEQUENCE = 0x30,
            GETREQUESTPDU = 0xA0,
            GETNEXTREQUESTPDU = 0xA1,
            GETRESPONSEPDU = 0xA2,
            SETREQUESTPDU = 0xA3,
            TRAPPDU = 0xA4,
            GETBULKREQUESTPDU = 0xA5,
            INFORMREQUESTPDU = 0xA6,
            SNMPV2TRAPPDU = 0xA7,
            REPORTPDU = 0xA8,
            NOSUCHOBJECT = 0x80,
            NOSUCHINSTANCE = 0x81,
            ENDOFMIBVIEW = 0x82
        }
        /// <summary>
        /// The exact value length that IpAddress requires, both when decoding and when building
        /// from an array.
        /// </summary>
        public const uint IpAddressBytes = 4;
        public const uint OneByteLengthThreshold = 0x7F;
    }
}
