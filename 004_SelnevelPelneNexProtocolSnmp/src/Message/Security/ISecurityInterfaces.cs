using System;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security
{
    /// <summary>
    /// The scoped PDU of an SNMPv3 message, plain or encrypted.
    /// </summary>
    public interface IScopedPduData : ICloneable
    {
        ITlvComponent ToTlv();
    }

    /// <summary>
    /// A security model of SNMPv3.
    /// </summary>
    public interface ISnmpV3SecurityModel
    {
    }
}

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest
{
    /// <summary>
    /// An authentication digest of the user-based security model.
    /// </summary>
    public interface IDigest
    {
        int HmacDigestSize { get; }
        byte[] HmacDigest(byte[] i_key, byte[] i_destination);
        byte[] PasswordToKey(byte[] i_password, byte[] i_engineId);
    }
}

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security.Cryptography
{
    /// <summary>
    /// A privacy protocol of the user-based security model.
    /// </summary>
    public interface ICryptography
    {
        byte[] CreateSalt();
        byte[] Encrypt(byte[] i_source, byte[] i_localPrivacyPassword, int i_engineBoots, int i_engineTime, byte[] i_salt);
        byte[] Decrypt(byte[] i_source, byte[] i_localPrivacyPassword, int i_engineBoots, int i_engineTime, byte[] i_salt);
    }
}
