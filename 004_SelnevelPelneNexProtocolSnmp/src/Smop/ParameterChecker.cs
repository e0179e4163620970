using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// Parameter Checker of SNMP GET/SET availablity
    /// </summary>
    public static class ParameterChecker
    {
        /// <summary>
        /// Check SNMP SET availablity.
        /// </summary>
        /// <param name="target">target device's IPAddress</param>
        /// <param name="oid">target OID</param>
        /// <param name="parameter">SNMP Settings</param>
        /// <returns>true - if SET command is successfully done</returns>
        public static bool CanWrite(IPAddress target, string oid, SnmpParameters parameter)
        {
            // The requester is built outside the try, so a parameter that is neither SNMPv1 nor
            // SNMPv3 throws ArgumentException to the caller instead of returning false.
            SnmpRequester requester = CreateRequester(parameter);

            try
            {
                Task<ResponseOid> task;

                // The current value is read first so the SET below can write the same type and
                // data back, which tests write access without changing the setting.
                task = requester.GetOneAsync(target, oid, "");
                task.Wait();

                var responseOid = task.Result;

                if (responseOid.Status == SmopResponse.ErrorStatus.NoError)
                {
                    var response = new SmopResponse();

                    // The value is written back exactly as it was read, so a successful check
                    // leaves the device setting as it was.
                    responseOid = requester.SetOne(target, oid, "", responseOid.Type, responseOid.Data, ref response);

                    return responseOid.Status == SmopResponse.ErrorStatus.NoError;
                }
                // A failed GET means the OID cannot be read, so write access is not tried.
                return false;
            }
            catch (Exception)
            {
                // Timeouts, transport errors and exceptions wrapped by Wait all count as "cannot
                // write" here.
                return false;
            }
        }

        /// <summary>
        /// Check SNMP GET availablity.
        /// </summary>
        /// <param name="target">target device's IPAddress</param>
        /// <param name="oid">target OID</param>
        /// <param name="parameter">SNMP Settings</param>
        /// <returns>true - if GET command is successfully done</returns>
        public static bool CanRead(IPAddress target, string oid, SnmpParameters parameter)
        {
            SnmpRequester requester = CreateRequester(parameter);

            try
            {
                Task<ResponseOid> task;

                task = requester.GetOneAsync(target, oid, "");
                // Wait blocks the calling thread until the GET completes or throws.
                task.Wait();
                var responseOid = task.Result;

                return responseOid.Status == SmopResponse.ErrorStatus.NoError;
            }
            catch (Exception)
            {
                // Any failure, including an AggregateException from Wait, counts as "cannot read".
                return false;
            }
        }

        /// <summary>
        /// Get the first SNMP parameter by which SNMP SET is available
        /// </summary>
        /// <param name="target">target device's IPAddress</param>
        /// <param name="oid">target OID</param>
        /// <param name="parameters">candidate of parameters</param>
        /// <returns>first SNMP parameter by which SNMP SET is available</returns>
        public static SnmpParameters WhoCanWrite(IPAddress target, string oid, ICollection<SnmpParameters> parameters)
        {
            // Candidates are tried in collection order, so the order of the stored credential sets
            // decides which one is returned when several work.
            return
                WhoCanDo(parameters,
                    p =>
                    {
                        return
                            CanWrite(target, oid, p);
                    });
        }

        /// <summary>
        /// Get the first SNMP parameter by which SNMP GET is available
        /// </summary>
        /// <param name="target">target device's IPAddress</param>
        /// <param name="oid">target OID</param>
        /// <param name="parameters">candidate of parameters</param>
        /// <returns>first SNMP parameter by which SNMP GET is available</returns>
        public static SnmpParameters WhoCanRead(IPAddress target, string oid, ICollection<SnmpParameters> parameters)
        {
            return
                WhoCanDo(parameters,
                    p =>
                    {
                        return
                            CanRead(target, oid, p);
                    });
        }

        private static SnmpParameters WhoCanDo(ICollection<SnmpParameters> parameters, Func<SnmpParameters, bool> checker)
        {
            // Each candidate can cost a full request round trip, and a failing set only moves on
            // after its error or timeout.
            foreach (var parameter in parameters)
            {
                try
                {
                    if (checker(parameter))
                    {
                        return parameter;
                    }
                }
                catch (Exception)
                {
                    // A checker exception, such as an unsupported parameter type, skips that
                    // candidate instead of ending the search.
                    continue;
                }
            }
            // Null means no candidate worked, and an empty collection also gives null.
            return null;
        }

        private static SnmpRequester CreateRequester(SnmpParameters parameter)
        {
            // Only SNMPv1 and SNMPv3 parameter types are accepted, and any other type falls
            // through to the throw.
            if (parameter is SnmpV1Parameters)
            {
                return
                    new SnmpV1Requester(
                        parameter as SnmpV1Parameters,
                        null
                    );
            }
            else if (parameter is SnmpV3Parameters)
            {
                return
                    new SnmpV3Requester(
                        parameter as SnmpV3Parameters,
                        null
                    );
            }

            throw new ArgumentException("parameter is not a snmpv1 or snmpv3 parameters.");
        }
    }

}
