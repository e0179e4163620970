/*
 * Reads one OID from an SNMPv3 agent and returns an SnmpResult holding a success flag, a text
 * value and an error code. getSnmpV3 resolves the address and copies an SnmpConfig into
 * SnmpV3Parameters. It then discovers the agent's engine ID by unicast and stores it in
 * SnmpV3Preferences. Only after that does it run the Get through SnmpV3Requester. Values are
 * turned into text according to their type name. Failures are sorted into "no-response",
 * "auth-failed" or "error", depending on whether discovery had already finished.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selnevel.PelneNex.Protocol.Snmp.Message;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using Selnevel.PelneNex.Protocol.Snmp;
using System.Net.NetworkInformation;
using Selnevel.PelneNex.Protocol.Snmp.Smop;

namespace ZennoNia
{
    /// <summary>
    /// OID strings held in assignable static fields rather than constants.
    /// </summary>
    class MyOids
    {
        //SNMPv1 / v2 / v3:
        public static string Model = "1.3.6.1.2.1.1.1.0";
        public static string Serial = "1.3.6.1.4.1.1602.1.2.1.4.0";
        public static string Firmware = "1.3.6.1.4.1.1602.1.1.1.4.0";
        public static string Hostname = "1.3.6.1.4.1.1602.1.3.3.1.1.5.1.2.1";
        public static string Domain = "1.3.6.1.4.1.1602.1.3.3.1.12.3.1.3.1";
        public static string IP = "1.3.6.1.4.1.1602.1.3.3.1.2.1.1.2.1";
        public static string Subnetmask = "1.3.6.1.4.1.1602.1.3.3.1.2.1.1.3.1";
        public static string Gateway = "1.3.6.1.2.1.4.21.1.7.0.0.0.0";
        public static string DNS1 = "1.3.6.1.4.1.1602.1.3.3.1.12.2.1.3.1";
        public static string DNS2 = "1.3.6.1.4.1.1602.1.3.3.1.12.2.1.3.2";
        public static string DHCP = "1.3.6.1.4.1.1602.1.3.3.1.10.1.1.1.1";
        public static string AutoIP = "1.3.6.1.4.1.1602.1.3.3.1.17.1.1.10.1";

        public static string SysMgrName = "1.3.6.1.4.1.1602.1.2.2.1.0";
    }
    /// <summary>
    /// The two-argument constructor leaves value null.
    /// </summary>
    public class SnmpRequest
    {
        public SnmpRequest(string oid, string community, string value)
        {
            this.oid = oid;
            this.community = community;
            this.value = value;
        }
        public SnmpRequest(string oid, string community)
        {
            this.oid = oid;
            this.community = community;
        }
        public string oid { get; set; }
        public string community { get; set; }
        public string value { get; set; }

    }
    /// <summary>
    /// The SNMPv3 settings that getSnmpV3 copies into SnmpV3Parameters. getSnmpV3 does not read
    /// Version or Community.
    /// </summary>
    public class SnmpConfig
    {
        // Settings
        public int Version { get; set; }
        public string Community { get; set; }
        public string User { get; set; }

        public string AuthenticationSecretPW;
        public Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.AuthenticationHashAlgorithm AuthenticationAlgo { get; set; }
        public string PrivacySecretPW;

        public Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.PrivacyAlgorithm PrivacyAlgo { get; set; }


    }

    public class Snmp
    {
        public Snmp()
        {
            
        }

        /// <summary>
        /// success is true only on the typed-value paths, where errorCode and errorDetail are empty
        /// strings. Every failure sets value to "Error". getSnmpV3 leaves snmpVersion unset.
        /// </summary>
        public class SnmpResult
        {
            public bool success;
            public string value;
            public string snmpVersion;
            public string errorDetail;
            public string errorCode;

        }

        /// <summary>
        /// Returns on the first varbind whose OID is a security report or whose type the switch
        /// handles. If no varbind qualifies, it falls through to the final result.
        /// </summary>
        public SnmpResult getSnmpV3(string address, string oid, SnmpConfig snmpConfig)
        {
            IPAddress ipaddr;
            bool discoveryCompleted = false;

            try

            {
                // A name that is not an address literal is resolved through DNS, and the first
                // address returned is used. A failed lookup ends in the general catch with
                // discoveryCompleted still false.
                if (!IPAddress.TryParse(address, out ipaddr))
                {
                    ipaddr = Dns.GetHostEntry(address).AddressList[0];
                }


                SnmpV3Parameters parameters = new SnmpV3Parameters();
                SnmpV3Preferences preferences = new SnmpV3Preferences();


                parameters.SetPrivacyAlgorithm(snmpConfig.PrivacyAlgo);
                parameters.SetAuthenticationHashAlgorithm(snmpConfig.AuthenticationAlgo);
                parameters.SetUserName(snmpConfig.User);
                parameters.SetAuthenticalPassword(snmpConfig.AuthenticationSecretPW);
                parameters.SetPrivacyPassword(snmpConfig.PrivacySecretPW);
                parameters.Timeout = 3000;
                parameters.SetContextName("");

                SnmpV3UsmCommonParameters discPara;
                // Discovery has to succeed first, because its engine ID goes into the preferences
                // the requester is built from. A false return gives "no-response" without trying
                // the Get.
                bool ret = SnmpV3Usm.EngineIdDiscovery_Unicast(ipaddr, 3000, 0, out discPara);
                if (!ret)
                {
                    return new SnmpResult
                    {
                        success = false,
                        value = "Error",
                        errorCode = "no-response",
                        errorDetail = $"{address}: SNMPv3 discovery failed (no response)."
                    };
                }

                // From here on, a timeout or a socket-related failure is classed as "auth-failed"
                // rather than "no-response", because the agent has already answered discovery.
                discoveryCompleted = true;

                preferences.EngineID = discPara.EngineId;

                var snmpV3Requester = new SnmpV3Requester(parameters, preferences);
                var getRequestOids = new string[] { oid };

                foreach (var vb in snmpV3Requester.Get(ipaddr, getRequestOids))
                {
                    // The runtime type name of the varbind selects the conversion below. A type
                    // with any other name falls to the final result.
                    var type = vb.GetType().Name;
                    Console.WriteLine(type + " / " + String.Join(".", vb.Oid.Select(p => p.ToString()).ToArray()));

                    string oidText = String.Join(".", vb.Oid.Select(p => p.ToString()).ToArray());
                    // This prefix is shared by the USM statistic OIDs in Constants. A match means
                    // the agent sent a security report instead of the value, so the result is
                    // "auth-failed".
                    if (oidText.StartsWith("1.3.6.1.6.3.15.1.1.", StringComparison.Ordinal))
                    {
                        return new SnmpResult
                        {
                            success = false,
                            value = "Error",
                            errorCode = "auth-failed",
                            errorDetail = $"SNMPv3 security report OID {oidText}"
                        };
                    }

                    switch (type)
                    {
                        case "OctetString":
                            // Bytes are decoded as UTF-8. For the MAC address OID they become
                            // uppercase hex pairs with no separator, so bytes 0x00 0x1A 0x2B give
                            // "001A2B".
                            string ret1 = System.Text.Encoding.UTF8.GetString((byte[])vb.ValueObject);
                            //MAC address
                            if (oid == "1.3.6.1.2.1.2.2.1.6.1")
                            {
                                ret1 = string.Concat(Array.ConvertAll((byte[])vb.ValueObject, x => x.ToString("X2")));
                            }
                            return new SnmpResult { success = true, value = ret1, errorCode = string.Empty, errorDetail = string.Empty };

                        case "IpAddress":
                            // Four bytes give dotted IPv4 text and sixteen bytes give IPv6 text.
                            // Any other length throws and ends in the general catch.
                            var a = new IPAddress((byte[])vb.ValueObject);
                            Console.WriteLine(a.ToString());
                            return new SnmpResult { success = true, value = a.ToString(), errorCode = string.Empty, errorDetail = string.Empty };

                        case "TimeTicks":
                            uint c = (uint)vb.ValueObject;
                            // TimeTicks count hundredths of a second, so c / 100 gives whole
                            // seconds. For example, 123456 ticks becomes 1234 s, which prints as
                            // 00:20:34.
                            TimeSpan b = new TimeSpan(0, 0, (int)(c / 100));
                            Console.WriteLine(new TimeSpan(0, 0, (int)(c / 100)));
                            return new SnmpResult { success = true, value = b.ToString(), errorCode = string.Empty, errorDetail = string.Empty };

                        case "Counter32":
                        case "Counter64":
                        case "Integer":
                        case "Gauge32":
                        case "EndOfMibView":
                            // These types use their own ToString. A type not listed leaves the
                            // switch, and the loop moves on to the next varbind.
                            string ret2 = vb.ValueObject.ToString();
                            return new SnmpResult { success = true, value = ret2, errorCode = string.Empty, errorDetail = string.Empty };
                    }
                }
            }
            catch (TimeoutException ex)
            {
                string code = discoveryCompleted ? "auth-failed" : "no-response";
                string cause = discoveryCompleted ? "request timeout after discovery (likely auth/privacy/security mismatch)" : "timeout";
                return new SnmpResult
                {
                    success = false,
                    value = "Error",
                    errorCode = code,
                    errorDetail = $"SNMPv3 {cause}: {ex.Message}"
                };
            }
            catch (Exception ex)
            {
                var message = ex.Message ?? string.Empty;
                string code = "error";
                // The code is chosen from words in the message. "timeout" or "socket" follow the
                // discovery rule above, and "auth", "digest" or "privacy" give "auth-failed". A
                // message that contains both "socket" and "auth" is classed by the first test.
                if (message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("socket", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    code = discoveryCompleted ? "auth-failed" : "no-response";
                }
                else if (message.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         message.IndexOf("digest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         message.IndexOf("privacy", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    code = "auth-failed";
                }

                return new SnmpResult
                {
                    success = false,
                    value = "Error",
                    errorCode = code,
                    errorDetail = $"{address}: SNMPv3 failed. {message}"
                };
            }

            // Reached when the Get returns no varbinds, or only varbinds whose types the switch
            // does not handle.
            return new SnmpResult
            {
                success = false,
                value = "Error",
                errorCode = "error",
                errorDetail = $"{address}: SNMPv3 failed without response payload."
            };
        }
    }

}
