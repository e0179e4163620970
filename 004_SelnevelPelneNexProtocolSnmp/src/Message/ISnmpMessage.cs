using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;

namespace Selnevel.PelneNex.Protocol.Snmp.Message
{
    /// <summary>
    /// An SNMP message of any version.
    /// </summary>
    public interface ISnmpMessage
    {
        AbstractPdus Pdu { get; }
        void RegisterPdu(AbstractPdus i_pdu);
        byte[] ToByteArray();
    }
}
