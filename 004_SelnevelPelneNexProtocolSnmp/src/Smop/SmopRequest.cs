using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// Request OID
    /// </summary>
    [DataContract]
    public class RequestOid
    {
        /// <summary>
        /// RegEx for reference check
        /// </summary>
        private static readonly Regex RegexMatchRefs;

        /// <summary>
        /// RegEx for value check
        /// </summary>
        private static readonly Regex RegexCheckValue;

        /// <summary>
        /// Both patterns are compiled once per process and shared by all instances.
        /// </summary>
        static RequestOid()
        {
            // The pattern captures each bracketed name in the OID. For example,
            // ".1.3.[ifIndex].2.[port]" gives the captures "ifIndex" and "port".
            RegexMatchRefs = new Regex("(?:[^\\[]*\\[([^\\]]+)\\])+", RegexOptions.Compiled);
            // Accepts digits optionally followed by more digit groups. The "." is unescaped, so
            // any character between groups passes, and a leading dot fails.
            RegexCheckValue = new Regex("^((\\d+)(.(\\d+))*)$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Name of this request OID.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// OID. It is like ".1.3.6.1.2.1.1.1.0"
        /// </summary>
        [DataMember]
        public string Oid { get; set; }

        /// <summary>
        /// Type of the data. (valid only in SET requests)
        /// </summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// Data update value. (valid only in SET requests)
        /// </summary>
        [DataMember]
        public byte[] Data { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RequestOid()
        {
        }

        /// <summary>
        /// Constructor.
        /// It makes an instance of <see cref="RequestOid"/>.
        /// </summary>
        /// <param name="i_name">Name of this request OID.</param>
        /// <param name="i_oid">OID.</param>
        /// <param name="i_type">Type of the data. (valid only in SET requests)</param>
        /// <param name="i_data">Data update value. (valid only in SET requests)</param>
        public RequestOid(string i_name, string i_oid, string i_type = null, object i_data = null)
        {
            this.Name = i_name;
            this.Oid = i_oid;
            this.Type = i_type;
            // Type must be set before this call, because SetValue picks the encoding from Type.
            this.Data = this.SetValue(i_data);
        }

        /// <summary>
        /// Convert the <paramref name="i_data">data</paramref> to hex byte array.
        /// </summary>
        /// <param name="i_data">data</param>
        /// <returns>byte array, or null if <see cref="Type"/> is not a supported data type</returns>
        public byte[] SetValue(object i_data)
        {
            // Type is compared against the SmopRequest constants by string value, so a Type that
            // matches none of them gives null data.
            if (this.Type == SmopRequest.INTEGER)
                return BitConverter.GetBytes((int)i_data);
            if (this.Type == SmopRequest.OCTETSTRING)
                return Encoding.UTF8.GetBytes((string)i_data);
            // OID data is stored as its full encoded TLV, tag and length included, unlike the raw
            // values produced by the other branches.
            if (this.Type == SmopRequest.OBJECTIDENTIFIRE)
                return new Tlv.ObjectIdentifier((uint[])i_data).ToByteArray();
            if ((this.Type == SmopRequest.COUNTER32) || (this.Type == SmopRequest.GAUGE32) || (this.Type == SmopRequest.TIMETICKS))
                return BitConverter.GetBytes((uint)i_data);
            if (this.Type == SmopRequest.COUNTER64)
                return BitConverter.GetBytes((ulong)i_data);
            if (this.Type == SmopRequest.IPADDRESS)
                return ((System.Net.IPAddress)i_data).GetAddressBytes();
            if (this.Type == SmopRequest.OPAQUE)
                return (byte[])i_data;

            // A null or unknown Type leaves Data null. This is the normal case for GET requests.
            return null;
        }

        /// <summary>
        /// Get all references in the <see cref="Oid">Oid.</see>
        /// </summary>
        /// <returns>list of references.</returns>
        internal List<string> GetReferences()
        {
            var refList = new List<string>();

            Match match = RegexMatchRefs.Match(this.Oid);
            if (match.Success)
            {
                var groups = match.Groups;

                // Group 0 is the whole match and is skipped. The repeated group holds every
                // reference through its Captures, not only the last one.
                for (int i = 1; i < groups.Count; i++)
                {
                    var captures = groups[i].Captures;

                    for (int j = 0; j < captures.Count; j++)
                    {
                        refList.Add(captures[j].Value);
                    }
                }
            }

            // References are returned in order, and duplicates are kept. RequestWalk removes
            // duplicates.
            return refList;
        }

        /// <summary>
        /// Check whether the <see cref="Oid">Oid</see> has reference or not.
        /// </summary>
        /// <returns><c>true</c> if the <see cref="Oid">Oid.</see> has reference; otherwise <c>false</c></returns>
        internal bool HasReference()
        {
            // A null Oid throws here, as it does in GetReferences.
            return RegexMatchRefs.IsMatch(this.Oid);
        }

        /// <summary>
        /// Replace the specified reference with the target value.
        /// </summary>
        /// <param name="i_ref">target reference</param>
        /// <param name="i_val">target value</param>
        internal void SetRefValue(string i_ref, string i_val)
        {
            // Only numeric index values are substituted, which keeps a non-numeric value out of
            // the OID text.
            if (!CheckValue(i_val))
                throw new ArgumentException();

            // Every occurrence of the bracketed reference is replaced. For example, "[idx]" → "5"
            // turns ".1.[idx].[idx]" into ".1.5.5".
            this.Oid = this.Oid.Replace("[" + i_ref + "]", i_val);
        }

        /// <summary>
        /// Check whether the <paramref name="i_val">target value</paramref> can be used as index or not.
        /// </summary>
        /// <param name="i_val">target value</param>
        /// <returns><c>true</c> if the <paramref name="i_val">target value</paramref> can be used as index; otherwise <c>false</c></returns>
        internal static bool CheckValue(string i_val)
        {
            return RegexCheckValue.IsMatch(i_val);
        }

        /// <summary>
        /// Convert an instance of <see cref="RequestOid"/> to <see cref="string"/>.
        /// </summary>
        /// <returns>converted result</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append(this.Name).Append(":").Append(this.Oid);

            return builder.ToString();
        }
    }

    /// <summary>
    /// Request walk
    /// </summary>
    [DataContract]
    public class RequestWalk
    {
        /// <summary>
        /// Name of this request walk
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// List of RequestOid
        /// </summary>
        [DataMember]
        public IList<RequestOid> Oids { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RequestWalk()
        {
        }

        /// <summary>
        /// Constructor.
        /// It makes an instance of <see cref="RequestWalk"/>.
        /// </summary>
        /// <param name="i_name">Name of this request walk.</param>
        public RequestWalk(string i_name)
        {
            this.Name = i_name;
            this.Oids = new List<RequestOid>();
        }

        /// <summary>
        /// Get the references, contained in this <see cref="RequestWalk">request walk</see>, list.
        /// </summary>
        /// <returns>list of references</returns>
        internal List<string> GetReferences()
        {
            var refList = new List<string>();

            foreach (var oid in this.Oids)
            {
                foreach (var request in oid.GetReferences())
                {
                    refList.Add(request);
                }
            }
            
            // Distinct keeps the first occurrence of each name, so the order follows the first
            // appearance across the OIDs.
            return refList.Distinct().ToList();
        }

        /// <summary>
        /// Set the value the specified reference has.
        /// </summary>
        /// <param name="i_ref">Target reference</param>
        /// <param name="i_val">Target value</param>
        internal void SetRefValue(string i_ref, string i_val)
        {
            // Each OID checks the value on its own, so a bad value throws on the first OID before
            // any OID is changed.
            foreach (var item in this.Oids)
                item.SetRefValue(i_ref, i_val);
        }

        /// <summary>
        /// Convert an instance of <see cref="RequestWalk"/> to <see cref="string"/>.
        /// </summary>
        /// <returns>converted result</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append(this.Name).Append(":").Append(System.Environment.NewLine);

            builder.Append("[");
            foreach (var o in this.Oids)
            {
                // Each OID goes on its own line inside the brackets, written as "Name:Oid".
                builder.Append(" ").Append(o.ToString()).Append(System.Environment.NewLine);
            }
            builder.Append("]");

            return builder.ToString();
        }
    }

    /// <summary>
    /// GET result
    /// </summary>
    [Serializable]
    [DataContract]
    public class ResponseNext
    {
        /// <summary>
        /// Name of the request
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        
        /// <summary>
        /// Result of the GET request.
        /// </summary>
        [DataMember]
        public ResponseOid[] Next { get; set; }

        /// <summary>
        /// Find the response that has the specified <paramref name="i_string">name</paramref>.
        /// </summary>
        /// <param name="i_oids">target array</param>
        /// <param name="i_string">name</param>
        /// <returns>found response</returns>
        public static ResponseOid Find(ResponseOid[] i_oids, string i_string)
        {
            // First throws InvalidOperationException when no element matches, and that case is
            // turned into null. A null array throws ArgumentNullException instead and is not
            // caught.
            try
            {
                // When names repeat, the first matching response in array order wins.
                return
                    (
                        from o in i_oids
                        where
                            o.Name == i_string
                        select
                            o
                    ).First();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ResponseNext()
        {
        }

        /// <summary>
        /// Convert an instance of <see cref="ResponseNext"/> to <see cref="string"/>.
        /// </summary>
        /// <returns>converted result</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append(this.Name).Append(":").Append(System.Environment.NewLine);
            
            // Next must be set; a null array throws here.
            foreach (var o in this.Next)
            {
                builder.Append(" ").Append(o.ToString()).Append(System.Environment.NewLine);
            }

            return builder.ToString();
        }
    }
}
