// Stand-in for the SnmpSharpNet package (not served here), with the members NorsaFen's
// SNMPfunctions calls. The SNMP work is handed on to the project's own SNMP library
// (Selnevel.PelneNex.Protocol.Snmp): SNMPv1 GET/SET through SnmpV1, SNMPv3 through SnmpV3Usm.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lib = Selnevel.PelneNex.Protocol.Snmp;

namespace SnmpSharpNet
{
    public enum SnmpVersion { Ver1 = 0 }

    public enum PduType { Get = 0xA0, Response = 0xA2, Set = 0xA3, Report = 0xA8 }

    public enum AuthenticationDigests { SHA1 }

    public enum PrivacyProtocols { AES128 }

    public abstract class AsnType
    {
        internal abstract Lib.SnmpSetRequest ToSet(string oid);

        internal static AsnType From(Lib.SnmpVarBind varBind)
        {
            byte[] bytes;
            int number;
            if (varBind.TryParseOctetStringToByteArray(out bytes)) return new OctetString(bytes);
            if (varBind.TryParseIntegerToInt(out number)) return new Integer32(number);
            return new Text(varBind.ToString());
        }

        sealed class Text : AsnType
        {
            readonly string _text;
            public Text(string text) { _text = text; }
            internal override Lib.SnmpSetRequest ToSet(string oid) { throw new NotSupportedException(); }
            public override string ToString() { return _text; }
        }
    }

    public sealed class Oid
    {
        readonly string _text;
        public Oid(string oid) { _text = oid.TrimStart('.'); }
        public override string ToString() { return _text; }
        public override bool Equals(object obj) { return obj is Oid && ((Oid)obj)._text == _text; }
        public override int GetHashCode() { return _text.GetHashCode(); }
    }

    public sealed class OctetString : AsnType
    {
        readonly byte[] _value;
        public OctetString(string value) : this(Encoding.UTF8.GetBytes(value)) { }
        public OctetString(byte[] value) { _value = value; }
        internal override Lib.SnmpSetRequest ToSet(string oid) { return new Lib.SnmpSetRequest(oid, Lib.SnmpSetRequest.VarBindType.OCTETSTRING, _value); }
        public override string ToString() { return Encoding.UTF8.GetString(_value); }
    }

    public sealed class Integer32 : AsnType
    {
        readonly int _value;
        public Integer32(string value) : this(int.Parse(value)) { }
        public Integer32(int value) { _value = value; }
        internal override Lib.SnmpSetRequest ToSet(string oid) { return new Lib.SnmpSetRequest(oid, Lib.SnmpSetRequest.VarBindType.INTEGER, _value); }
        public override string ToString() { return _value.ToString(); }
    }

    public sealed class IpAddress
    {
        readonly System.Net.IPAddress _address;
        public IpAddress(string address) { _address = System.Net.IPAddress.Parse(address); }
        public static explicit operator System.Net.IPAddress(IpAddress address) { return address._address; }
    }

    public sealed class Vb
    {
        public Vb(Oid oid, AsnType value) { Oid = oid; Value = value; }
        public Oid Oid { get; }
        public AsnType Value { get; }
    }

    public sealed class VbCollection : List<Vb>
    {
        public void Add(Oid oid) { Add(new Vb(oid, null)); }
        public void Add(Oid oid, AsnType value) { Add(new Vb(oid, value)); }
    }

    public class Pdu
    {
        public PduType Type { get; set; }
        public int ErrorStatus { get; set; }
        public VbCollection VbList { get; } = new VbCollection();
    }

    public class SimpleSnmp
    {
        const int Timeout = 2000, Retries = 1;
        readonly System.Net.IPAddress _host;
        readonly string _community;

        public SimpleSnmp(string host, string community)
        {
            _host = System.Net.IPAddress.Parse(host);
            _community = community;
        }

        /// <summary>The values read, or null when no agent answered or it answered with an error.</summary>
        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oids)
        {
            Lib.SnmpGetResponse response;
            if (!new Lib.SnmpV1(Encoding.UTF8, _community).GetRequest(_host, oids.ToList(), Timeout, Retries, out response)
                || response.ErrorStatus != Lib.Constants.SnmpErrorStatus.NoError)
                return null;
            return response.VarBindList.ToDictionary(v => new Oid(v.OidString), AsnType.From);
        }

        public Dictionary<Oid, AsnType> Set(SnmpVersion version, Pdu pdu)
        {
            Lib.SnmpGetResponse response;
            var requests = pdu.VbList.Select(vb => vb.Value.ToSet(vb.Oid.ToString())).ToList();
            if (!new Lib.SnmpV1(Encoding.UTF8, _community).SetRequest_Unicast(_host, requests, Timeout, Retries, out response)
                || response.ErrorStatus != Lib.Constants.SnmpErrorStatus.NoError)
                return null;
            return response.VarBindList.ToDictionary(v => new Oid(v.OidString), AsnType.From);
        }
    }

    public class SecureAgentParameters
    {
        internal string User, AuthPassword, PrivPassword;
        internal Lib.SnmpV3UsmCommonParameters Engine;

        public void authPriv(string user, AuthenticationDigests digest, string authPassword, PrivacyProtocols privacy, string privPassword)
        {
            User = user;
            AuthPassword = authPassword;
            PrivPassword = privPassword;
        }
    }

    public class SnmpV3Packet
    {
        public sealed class Flags { public bool Authentication { get; internal set; } }

        public Flags MsgFlags { get; } = new Flags();
        public Pdu ScopedPdu { get; } = new Pdu();
    }

    public class UdpTarget
    {
        const int Timeout = 2000, Retries = 1;
        readonly System.Net.IPAddress _address;

        public UdpTarget(System.Net.IPAddress address) { _address = address; }

        /// <summary>Finds the agent's engine and its boots and time.</summary>
        public bool Discovery(SecureAgentParameters parameters)
        {
            Lib.SnmpV3UsmCommonParameters discovered;
            return Lib.SnmpV3Usm.EngineIdDiscovery_Unicast(_address, Timeout, Retries, out discovered)
                && Lib.SnmpV3Usm.Synchronization(_address, discovered.EngineId, Timeout, Retries, out parameters.Engine);
        }

        public SnmpV3Packet Request(Pdu pdu, SecureAgentParameters parameters)
        {
            var usm = new Lib.SnmpV3Usm(484, Lib.Constants.MsgFlags.ReportableAuthPriv, Encoding.UTF8.GetBytes(parameters.User),
                Lib.Constants.AuthenticationHashAlgorithm.SHA1, Encoding.UTF8.GetBytes(parameters.AuthPassword), Lib.Constants.PrivacyAlgorithm.AES128,
                Encoding.UTF8.GetBytes(parameters.PrivPassword), new byte[0]);
            Lib.SnmpGetResponse response;
            bool answered = pdu.Type == PduType.Set
                ? usm.SetRequest_Unicast_CheckReportOID(_address, parameters.Engine, pdu.VbList.Select(vb => vb.Value.ToSet(vb.Oid.ToString())).ToList(), Timeout, Retries, out response)
                : usm.GetRequest_CheckReportOID(_address, parameters.Engine, pdu.VbList.Select(vb => vb.Oid.ToString()).ToList(), Timeout, Retries, out response);
            if (!answered) throw new TimeoutException("No SNMPv3 answer from " + _address + ".");
            var packet = new SnmpV3Packet();
            // The library maps a report's counter OIDs to the statuses from 19 on; an agent sends a report unauthenticated,
            // except usmStatsNotInTimeWindows (RFC 3414, 3.2), and answers an authPriv request authenticated.
            bool report = (int)response.ErrorStatus >= (int)Lib.Constants.SnmpErrorStatus.usmStatsUnsupportedSecLevels;
            packet.MsgFlags.Authentication = !report || response.ErrorStatus == Lib.Constants.SnmpErrorStatus.usmStatsNotInTimeWindows;
            packet.ScopedPdu.Type = report ? PduType.Report : PduType.Response;
            packet.ScopedPdu.ErrorStatus = (int)response.ErrorStatus;
            foreach (var varBind in response.VarBindList) packet.ScopedPdu.VbList.Add(new Oid(varBind.OidString), AsnType.From(varBind));
            return packet;
        }

        public void Close() { }
    }
}
