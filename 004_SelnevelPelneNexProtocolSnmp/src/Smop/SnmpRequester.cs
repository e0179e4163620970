/*
 * Turns string OIDs into numeric arrays, builds Get, GetNext and Set PDUs, and passes them to
 * abstract template methods that subclasses implement for the exchange with the device. Most
 * public operations come as a blocking and an async pair with the same logic. A walk repeats
 * GetNext for several table columns at once, keeps rows whose columns share the same last OID
 * component, and stops on an error, end of MIB view, or a column leaving its root. WalkThrough
 * first drops columns whose first answer is outside their root. Set values arrive as raw bytes
 * with numeric type codes, which addVarBind turns into typed var binds.
 */
using Selnevel.PelneNex.Protocol.Snmp.Message;
using static Selnevel.PelneNex.Protocol.Snmp.Message.Constants;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// SNMPリクエスターの基底クラス。実際の送受信を担います。
    /// </summary>
    public abstract class SnmpRequester
    {
        /// <summary>
        /// Subclasses send the given PDU for the OIDs and return the response; every caller here
        /// treats a null return as "no response".
        /// </summary>
        protected abstract GetResponse GetTemplate(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids);
        protected abstract Task<GetResponse> GetTemplateAsync(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids);
        /// <summary>
        /// The type codes and data arrays run in parallel with the OIDs; subclasses can use
        /// addVarBind to fill the request.
        /// </summary>
        protected abstract GetResponse SetTemplate(IPAddress i_target, AbstractPdu i_request, uint[][] i_oids, int[] i_types, byte[][] i_data);

        /// <summary>
        /// SNMP GetRequest PDU を送信し、対象デバイスの情報を取得します。
        /// </summary>
        /// <param name="i_target">対象デバイスのIPアドレス。</param>
        /// <param name="i_oids">取得対象となるOID。</param>
        /// <returns>取得結果のバインド毎の配列。取得に失敗した場合は null。</returns>
        public AbstractVarBind[] Get(IPAddress i_target, string[] i_oids)
        {

            GetRequest req = new GetRequest();
            var uOids = StringOidsToUnitOids(i_oids);

            // 取得
            var res = this.GetTemplate(i_target, req, uOids);
            // Any status other than NoError yields null, so callers cannot tell a timeout from an
            // agent error here.
            if (res != null && res.ErrorStatus == ErrorStatus.NoError)
            {
                return res.GetVarBindList();
            }
            return null;
        }

        public async Task<AbstractVarBind[]> GetAsync(IPAddress i_target, string[] i_oids)
        {

            GetRequest req = new GetRequest();
            var uOids = StringOidsToUnitOids(i_oids);

            // 取得
            var res = await GetTemplateAsync(i_target, req, uOids);
            if (res != null && res.ErrorStatus == ErrorStatus.NoError)
            {
                return res.GetVarBindList();
            }
            return null;
        }
        /// <summary>
        /// Unlike Get, this returns a ResponseOid that carries the error status; null only means no
        /// response arrived.
        /// </summary>
        public ResponseOid GetOne(IPAddress i_target, string i_oid, string i_name)
        {
            GetRequest req = new GetRequest();
            var uOids = StringOidsToUnitOids(new string[] { i_oid });

            // 取得
            var res = this.GetTemplate(i_target, req, uOids);
            if (res != null)
            {
                if (res.ErrorStatus == ErrorStatus.NoError)
                {
                    var result = res.GetVarBindList();
                    // Only the first var bind is used, because the request carries a single OID.
                    return new ResponseOid(i_name, result[0]);
                }
                if (ErrorStatus.NoSuchName == res.ErrorStatus)
                {
                    // NoSuchName is marked with -1 in the third argument; every other error status
                    // uses 0 there.
                    return new ResponseOid(i_name, i_oid, -1, null, (SmopResponse.ErrorStatus)res.ErrorStatus);
                }

                return new ResponseOid(i_name, i_oid, 0, null, (SmopResponse.ErrorStatus)res.ErrorStatus);
            }
            return null;
        }
        /// <summary>
        /// Async form of GetOne with the same result rules.
        /// </summary>
        public async Task<ResponseOid> GetOneAsync(IPAddress i_target, string i_oid, string i_name)
        {
            GetRequest req = new GetRequest();
            var uOids = StringOidsToUnitOids(new string[] { i_oid });
            // 取得
            var res = await this.GetTemplateAsync(i_target, req, uOids);
            if (res != null)
            {
                if (res.ErrorStatus == ErrorStatus.NoError)
                {
                    var result = res.GetVarBindList();
                    return new ResponseOid(i_name, result[0]);
                }
                if (ErrorStatus.NoSuchName == res.ErrorStatus)
                {
                    return new ResponseOid(i_name, i_oid, -1, null, (SmopResponse.ErrorStatus)res.ErrorStatus);
                }

                return new ResponseOid(i_name, i_oid, 0, null, (SmopResponse.ErrorStatus)res.ErrorStatus);
            }
            return null;
        }

        /// <summary>
        /// SNMP SetRequest PDU を送信し、対象デバイスの情報を設定します。
        /// </summary>
        /// <param name="i_target">対象デバイスのIPアドレス。</param>
        /// <param name="i_oids">設定対象となるOID。</param>
        /// <returns>設定結果のバインド毎の配列。失敗した場合は null。</returns>
        public AbstractVarBind[] Set(IPAddress i_target, string[] i_oids, string[] i_types, byte[][] i_data, ref SmopResponse o_response)
        {

            SetRequest req = new SetRequest();
            var uOids = StringOidsToUnitOids(i_oids);
            // The type codes arrive as decimal strings; Int32.Parse throws FormatException before
            // anything is sent if one is not numeric.
            var uTypes = Array.ConvertAll<string, int>(i_types, value =>
            {
                return Int32.Parse(value);
            });

            // 取得
            var res = this.SetTemplate(i_target, req, uOids, uTypes, i_data);
            if (res != null)
            {
                // o_response must be non-null when a response arrives, because its Status is
                // written directly.
                o_response.Status = (SmopResponse.ErrorStatus)res.ErrorStatus;
            }
            if (res != null && res.ErrorStatus == ErrorStatus.NoError)
            {
                return res.GetVarBindList();
            }
            return null;
        }

        /// <summary>
        /// Single-OID form of Set that wraps the type and data in one-element arrays and reports
        /// errors inside the returned ResponseOid, not as null.
        /// </summary>
        public ResponseOid SetOne(IPAddress i_target, string i_oid, string i_name, int i_type, byte[] i_data, ref SmopResponse o_response)
        {

            SetRequest req = new SetRequest();
            var uOids = StringOidsToUnitOids(new string[] { i_oid });
            int[] uType = new int[] { i_type };
            byte[][] uData = new byte[][] { i_data };

            // 取得
            var res = this.SetTemplate(i_target, req, uOids, uType, uData);
            if (res != null)
            {
                o_response.Status = (SmopResponse.ErrorStatus)res.ErrorStatus;
                if (res.ErrorStatus == ErrorStatus.NoError)
                {
                    var result = res.GetVarBindList();
                    return new ResponseOid(i_name, result[0]);
                }
                return new ResponseOid(i_name, i_oid, 0, null, (SmopResponse.ErrorStatus)res.ErrorStatus);
            }
            return null;
        }
        /// <summary>
        /// SNMP GetNextRequest PDU を送信し、対象デバイスの情報を取得します。
        /// </summary>
        /// <param name="i_target">対象デバイスのIPアドレス。</param>
        /// <returns>取得結果。取得に失敗した場合には空の配列。</returns>
        public AbstractVarBind[][] Walk(IPAddress i_target, string[] i_oids)
        {
            // Returns an empty array, never null, when the first request already fails.
            uint[][] uOids = StringOidsToUnitOids(i_oids);
            return this.walk(i_target, uOids);
        }

        public async Task<AbstractVarBind[][]> WalkAsync(IPAddress i_target, string[] i_oids)
        {
            uint[][] uOids = StringOidsToUnitOids(i_oids);
            return await this.walkAsync(i_target, uOids);
        }

        private AbstractVarBind[][] walk(IPAddress i_target, uint[][] i_oids)
        {
            return this.walk(i_target, i_oids, null);
        }
        private async Task<AbstractVarBind[][]> walkAsync(IPAddress i_target, uint[][] i_oids)
        {
            return await this.walkAsync(i_target, i_oids, null);
        }

        /// <summary>
        /// i_first, when given, is a row that has already been fetched: it becomes the first result
        /// and its OIDs are the starting point for the next GetNext. The first row is added without
        /// the same-index check. An empty root list gives an empty result without any request.
        /// </summary>
        private AbstractVarBind[][] walk(IPAddress i_target, uint[][] i_root, AbstractVarBind[] i_first)
        {
            var result = new System.Collections.Generic.List<AbstractVarBind[]>();
            if (i_root.Length > 0)
            {
                uint[][] oids = i_root;
                if (i_first != null)
                {
                    oids = VarBindListToOidList(i_first);
                    result.Add(i_first);
                }
                while (true)
                {
                    GetNextRequest req = new GetNextRequest();
                    var res = this.GetTemplate(i_target, req, oids);
                    if (res == null || res.ErrorStatus != ErrorStatus.NoError)
                    {
                        break;
                    }
                    AbstractVarBind[] varbinds = res.GetVarBindList();
                    // Only the first var bind is checked for EndOfMibView.
                    if (varbinds[0] is EndOfMibView)
                    {
                        break;
                    }
                    oids = VarBindListToOidList(varbinds);
                    // The check fails if any column is not strictly under its root, so one
                    // finished column ends the whole walk.
                    if (!IsSubTreeOf(i_root, oids))
                    {
                        break;
                    }
                    // Columns that share the last OID component form one row.
                    if (AreSameIndex(oids))
                    {
                        result.Add(varbinds);
                    }
                    else
                    {
                        // Example: last components 5 and 7 become 6 and 6, so the next GetNext
                        // moves each column to its first entry after 6, which lines the columns up
                        // at 7 or above. The indices differ here, so the maximum is at least 1 and
                        // subtracting 1 cannot wrap.
                        oids = SetIndex(oids, GetMaxIndex(oids) - 1);
                    }
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Async form of the walk above with the same stop rules.
        /// </summary>
        private async Task<AbstractVarBind[][]> walkAsync(IPAddress i_target, uint[][] i_root, AbstractVarBind[] i_first)
        {
            var result = new System.Collections.Generic.List<AbstractVarBind[]>();
            if (i_root.Length > 0)
            {
                uint[][] oids = i_root;
                if (i_first != null)
                {
                    oids = VarBindListToOidList(i_first);
                    result.Add(i_first);
                }
                while (true)
                {
                    GetNextRequest req = new GetNextRequest();
                    var res = await this.GetTemplateAsync(i_target, req, oids);
                    if (res == null || res.ErrorStatus != ErrorStatus.NoError)
                    {
                        break;
                    }
                    AbstractVarBind[] varbinds = res.GetVarBindList();
                    if (varbinds[0] is EndOfMibView)
                    {
                        break;
                    }
                    oids = VarBindListToOidList(varbinds);
                    if (!IsSubTreeOf(i_root, oids))
                    {
                        break;
                    }
                    if (AreSameIndex(oids))
                    {
                        result.Add(varbinds);
                    }
                    else
                    {
                        oids = SetIndex(oids, GetMaxIndex(oids) - 1);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Overwrites the last component of every OID array in place and returns the same outer
        /// array.
        /// </summary>
        private uint[][] SetIndex(uint[][] i_oids, uint i_index)
        {
            foreach (var oid in i_oids)
            {
                oid[oid.Length - 1] = i_index;
            }
            return i_oids;
        }

        /// <summary>
        /// Walks i_oids with a shared index into i_types and i_data, so both need at least as many
        /// elements as there are OIDs. BOOLEAN, NULL and ENDOFMIBVIEW add nothing; break and
        /// continue both move on to the next OID.
        /// </summary>
        protected void addVarBind(AbstractPdu io_request, uint[][] i_oids, int[] i_types, byte[][] i_data)
        {

            int index = 0;

            foreach (var oid in i_oids)
            {
                var data = i_data[index];
                SnmpSetRequest.VarBindType type = (SnmpSetRequest.VarBindType)i_types[index];
                var bytes = data;
                index++;
                switch (type)
                {
                    case SnmpSetRequest.VarBindType.BOOLEAN:
                    case SnmpSetRequest.VarBindType.NULL:
                    case SnmpSetRequest.VarBindType.ENDOFMIBVIEW:
                        continue;
                    case SnmpSetRequest.VarBindType.INTEGER:
                        // BitConverter reads in the machine's byte order and needs at least 4
                        // bytes from offset 0; Counter64 needs 8.
                        io_request.AddVarBind(new Message.VarBind.Integer(oid, BitConverter.ToInt32(bytes, 0)));
                        break;
                    case SnmpSetRequest.VarBindType.OCTETSTRING:
                        io_request.AddVarBind(new Message.VarBind.OctetString(oid, bytes));
                        break;
                    case SnmpSetRequest.VarBindType.OBJECTIDENTIFIRE:
                        // The value is the encoded TLV that RequestOid.SetValue and ResponseOid make.
                        var val = ((Tlv.ObjectIdentifier)new Tlv.Factory.TlvFactory().Create(bytes)).ValueArray;
                        io_request.AddVarBind(new Message.VarBind.ObjectIdentifier(oid, val));
                        continue;
                    case SnmpSetRequest.VarBindType.IPADDRESS:
                        io_request.AddVarBind(new Message.VarBind.IpAddress(oid, bytes));
                        continue;
                    case SnmpSetRequest.VarBindType.COUNTER32:
                        io_request.AddVarBind(new Message.VarBind.Counter32(oid, BitConverter.ToUInt32(bytes, 0)));
                        break;
                    case SnmpSetRequest.VarBindType.GAUGE32:
                        io_request.AddVarBind(new Message.VarBind.Gauge32(oid, BitConverter.ToUInt32(bytes, 0)));
                        break;
                    case SnmpSetRequest.VarBindType.TIMETICKS:
                        io_request.AddVarBind(new Message.VarBind.TimeTicks(oid, BitConverter.ToUInt32(bytes, 0)));
                        break;
                    case SnmpSetRequest.VarBindType.OPAQUE:
                        io_request.AddVarBind(new Message.VarBind.Opaque(oid, bytes));
                        break;
                    case SnmpSetRequest.VarBindType.COUNTER64:
                        io_request.AddVarBind(new Message.VarBind.Counter64(oid, BitConverter.ToUInt64(bytes, 0)));
                        break;
                }
            }
        }

        /// <summary>
        /// SNMP GetNextRequest PDU を送信し、対象デバイスの情報を取得します。
        /// </summary>
        public AbstractVarBind[][] WalkThrough(IPAddress i_target, string[] i_oids)
        {
            // Unlike Walk, columns whose first GetNext answer is outside their root are dropped
            // and the walk goes on with the rest.
            uint[][] uOids = StringOidsToUnitOids(i_oids);

            var result = new System.Collections.Generic.List<AbstractVarBind[]>();
            GetNextRequest req = new GetNextRequest();
            var res = this.GetTemplate(i_target, req, uOids);

            if (res == null || res.ErrorStatus != ErrorStatus.NoError)
            {
                return result.ToArray();
            }
            AbstractVarBind[] resv = res.GetVarBindList();
            var validResp = this.getValidRootAndVarBinds(uOids, resv);
            // The first row is passed as i_first so walk records it and continues from its OIDs.
            return this.walk(i_target, validResp.Key, validResp.Value);
        }

        public async Task<AbstractVarBind[][]> WalkThroughAsync(IPAddress i_target, string[] i_oids)
        {
            uint[][] uOids = StringOidsToUnitOids(i_oids);

            var result = new System.Collections.Generic.List<AbstractVarBind[]>();
            GetNextRequest req = new GetNextRequest();
            var res = await this.GetTemplateAsync(i_target, req, uOids);

            if (res == null || res.ErrorStatus != ErrorStatus.NoError)
            {
                return result.ToArray();
            }
            AbstractVarBind[] resv = res.GetVarBindList();
            var validResp = this.getValidRootAndVarBinds(uOids, resv);
            // The first request is awaited, and the rest of the walk is awaited through
            // walkAsync.
            return await this.walkAsync(i_target, validResp.Key, validResp.Value);
        }

        /// <summary>
        /// Returns only the var binds that fall under their requested root; if the response holds a
        /// different number of var binds than OIDs were asked for, the result is an empty array,
        /// not null.
        /// </summary>
        public AbstractVarBind[] GetNext(IPAddress i_target, string[] i_oids)
        {
            uint[][] uOids = StringOidsToUnitOids(i_oids);
            GetNextRequest req = new GetNextRequest();
            var res = this.GetTemplate(i_target, req, uOids);

            if (res == null || res.ErrorStatus != ErrorStatus.NoError)
            {
                return null;
            }
            AbstractVarBind[] resv = res.GetVarBindList();
            return getValidRootAndVarBinds(uOids, resv).Value;
        }

        public async Task<AbstractVarBind[]> GetNextAsync(IPAddress i_target, string[] i_oids)
        {
            uint[][] uOids = StringOidsToUnitOids(i_oids);
            GetNextRequest req = new GetNextRequest();
            var res = await this.GetTemplateAsync(i_target, req, uOids);

            if (res == null || res.ErrorStatus != ErrorStatus.NoError)
            {
                return null;
            }
            AbstractVarBind[] resv = res.GetVarBindList();
            return getValidRootAndVarBinds(uOids, resv).Value;
        }

        /// <summary>
        /// Pairs each root with the var bind at the same position and keeps a pair only when the
        /// var bind's OID lies strictly under that root. A count mismatch between roots and var
        /// binds gives two empty arrays.
        /// </summary>
        private KeyValuePair<uint[][], AbstractVarBind[]> getValidRootAndVarBinds(uint[][] i_root, AbstractVarBind[] i_first)
        {
            var oids = new System.Collections.Generic.List<uint[]>();
            var vbs = new System.Collections.Generic.List<AbstractVarBind>();
            uint[][] oid1 = VarBindListToOidList(i_first);
            if (i_root.Length != oid1.Length)
            {
                return new KeyValuePair<uint[][], AbstractVarBind[]>(oids.ToArray(), vbs.ToArray());
            }
            for (int i = 0; i < i_root.Length; i++)
            {
                if (IsSubTreeOf(i_root[i], oid1[i]))
                {
                    oids.Add(i_root[i]);
                    vbs.Add(i_first[i]);
                }
            }
            return new KeyValuePair<uint[][], AbstractVarBind[]>(oids.ToArray(), vbs.ToArray());
        }

        internal static uint[][] StringOidsToUnitOids(string[] i_oids)
        {
            // Each string goes through StringOidToUnitOid, so the order of the result matches the
            // input.
            return i_oids.Select(s => StringOidToUnitOid(s)).ToArray();
        }

        internal static uint[] StringOidToUnitOid(string i_oid)
        {
            uint[] result;
            Utility.StringOidToUintArray(i_oid, out result);
            return result;
        }

        internal static uint[][] VarBindListToOidList(AbstractVarBind[] i_varbinds)
        {
            // Collects the Oid of each var bind in order.
            return i_varbinds.Select(v => v.Oid).ToArray();
        }

        internal static bool IsSubTreeOf(uint[][] i_roots, uint[][] i_children)
        {
            // Different counts never match, so the one-to-one pairing below is safe.
            if (i_roots.Length != i_children.Length)
            {
                return false;
            }
            for (int i = 0; i < i_roots.Length; i++)
            {
                if (!IsSubTreeOf(i_roots[i], i_children[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only when the root is a strict prefix of the leaf: root 1.3.6.1.2.1.2.2.1.2 with
        /// leaf 1.3.6.1.2.1.2.2.1.2.5 is true, but an OID equal to the root is false.
        /// </summary>
        internal static bool IsSubTreeOf(uint[] i_root, uint[] i_leaf)
        {
            if (i_leaf.Length <= i_root.Length)
            {
                return false;
            }

            for (int i = 0; i < i_root.Length; i++)
            {
                if (i_root[i] != i_leaf[i])
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool AreSameIndex(uint[][] i_oids)
        {
            // Compares only the last component of each OID; an empty list gives a count of 0 and
            // so false.
            return i_oids.Select(o => o[o.Length - 1]).Distinct().Count() == 1;
        }

        internal static uint GetMaxIndex(uint[][] i_oids)
        {
            // Max throws InvalidOperationException on an empty list; walk calls this only after
            // AreSameIndex returned false, which needs at least two OIDs.
            return i_oids.Select(o => o[o.Length - 1]).Max();
        }
    }
}
