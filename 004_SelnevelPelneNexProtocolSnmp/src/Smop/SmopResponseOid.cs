using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// The SMOP type names of a request: the decimal BER tag numbers that <see cref="SnmpRequester"/>
    /// parses with Int32.Parse.
    /// </summary>
    public static class SmopRequest
    {
        public const string INTEGER = "2";
        public const string OCTETSTRING = "4";
        public const string OBJECTIDENTIFIRE = "6";
        public const string IPADDRESS = "64";
        public const string COUNTER32 = "65";
        public const string GAUGE32 = "66";
        public const string TIMETICKS = "67";
        public const string OPAQUE = "68";
        public const string COUNTER64 = "70";
    }

    /// <summary>
    /// Result of one GET or SET: Type is the BER tag number (-1 noSuchName, 0 another error) and
    /// Data the value as <see cref="RequestOid.SetValue"/> encodes it, so both can be set again.
    /// </summary>
    [DataContract]
    public class ResponseOid
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Oid { get; set; }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public byte[] Data { get; set; }

        [DataMember]
        public SmopResponse.ErrorStatus Status { get; set; }

        public ResponseOid(string i_name, string i_oid, int i_type, byte[] i_data, SmopResponse.ErrorStatus i_status)
        {
            Name = i_name;
            Oid = i_oid;
            Type = i_type;
            Data = i_data;
            Status = i_status;
        }

        public ResponseOid(string i_name, AbstractVarBind i_varBind)
            : this(i_name, String.Join(".", i_varBind.Oid), i_varBind.ToTlv().GetChildrenList()[1].GetDataType(), null, SmopResponse.ErrorStatus.NoError)
        {
            if (i_varBind is Integer) Data = BitConverter.GetBytes(((Integer)i_varBind).Value);
            else if (i_varBind is Counter32) Data = BitConverter.GetBytes(((Counter32)i_varBind).Value);
            else if (i_varBind is Gauge32) Data = BitConverter.GetBytes(((Gauge32)i_varBind).Value);
            else if (i_varBind is TimeTicks) Data = BitConverter.GetBytes(((TimeTicks)i_varBind).Value);
            else if (i_varBind is Counter64) Data = BitConverter.GetBytes(((Counter64)i_varBind).Value);
            else if (i_varBind is OctetString) Data = ((OctetString)i_varBind).ValueArray;
            else if (i_varBind is IpAddress) Data = ((IpAddress)i_varBind).ValueArray;
            else if (i_varBind is Opaque) Data = ((Opaque)i_varBind).ValueArray;
            else if (i_varBind is ObjectIdentifier) Data = new Tlv.ObjectIdentifier(((ObjectIdentifier)i_varBind).ValueArray).ToByteArray();
        }

        public override string ToString()
        {
            string data = Data == null ? "" : String.Join(" ", Data.Select(b => b.ToString("X2")));
            return new StringBuilder().Append(Name).Append(": ").Append(Oid).Append(" (").Append(Type).Append(") ")
                .Append(data).Append(" ").Append(Status).ToString();
        }
    }

    /// <summary>
    /// Result of one walk: the rows found under the requested OID.
    /// </summary>
    [DataContract]
    public class ResponseWalk
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ResponseOid[] Walk { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder().Append(Name).Append(":").Append(Environment.NewLine);
            foreach (var o in Walk ?? new ResponseOid[0])
                builder.Append(" ").Append(o.ToString()).Append(Environment.NewLine);
            return builder.ToString();
        }
    }
}
