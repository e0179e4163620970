namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
    /// <summary>
    /// Builds a message from its received bytes.
    /// </summary>
    public interface ISnmpMessageFactory
    {
        ISnmpMessage Create(byte[] i_snmpMessageByteArray);
    }
}
