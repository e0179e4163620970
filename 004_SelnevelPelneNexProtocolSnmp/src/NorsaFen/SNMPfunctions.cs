/*
 * Wraps SnmpSharpNet calls into helpers that read or write one OID, either in version 1 with a
 * community string or in version 3 with a user and a password. Each call builds its own target and
 * keeps no state between calls. Failures come back as sentinel strings, mostly "error", or as
 * false, instead of being thrown. V1read is the one method with no catch of its own.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using SnmpSharpNet;

namespace NorsaFen
{
    public class SNMPfunctions
    {
        public SNMPfunctions() { }

        /// <summary>
        /// Sends one version 1 Get for the OID. A null reply gives "error". Otherwise the value of
        /// the last entry in the dictionary is returned, and an empty dictionary leaves the empty
        /// string. Exceptions from the request reach the caller.
        /// </summary>
        public string V1read(string IP, string community, string OID)
        {
            String result = "";

            SimpleSnmp snmp = new SimpleSnmp(IP, community);

            Dictionary<Oid, AsnType> snmpData = snmp.Get(SnmpVersion.Ver1, new string[] { OID });

            if (snmpData == null)
            {
                return "error";
            }
            else
            {
                foreach (KeyValuePair<Oid, AsnType> kvp in snmpData)
                {
                    result = kvp.Value.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// The value is always sent as an octet string, so "42" is written as text and not as an
        /// integer, unlike V3Write. Returns the last varbind value of the reply, or "error" on a
        /// null reply or on any exception.
        /// </summary>
        public string V1write(string MyValue, string IP, string community, string OID)
        {
            String result = "";
            try
            {
                Pdu pdu = new Pdu();
                Oid o = new Oid(OID);
                OctetString v = new OctetString(MyValue);
                pdu.VbList.Add(o, v);
                pdu.Type = PduType.Set;
                SimpleSnmp snmp = new SimpleSnmp(IP, community);

                Dictionary<Oid, AsnType> snmpData = snmp.Set(SnmpVersion.Ver1, pdu);
                if (snmpData == null)
                {
                    return "error";
                }
                else
                {
                    foreach (KeyValuePair<Oid, AsnType> kvp in snmpData)
                    {
                        result = kvp.Value.ToString();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return "error";
            }
        }

        /// <summary>
        /// Returns true only when a Response arrives with error status 0. A failed discovery, a
        /// thrown request, a Report PDU or a non-zero error status all give false.
        /// </summary>
        public bool V3Write(String MyValue, String IP, String User, String Password, String oid)
        {
            try
            {
                UdpTarget target = new UdpTarget((System.Net.IPAddress)new IpAddress(IP));

                SecureAgentParameters aparams = new SecureAgentParameters();

                // Discovery runs on the parameters before any credentials are set. authPriv is
                // applied to the same object afterwards, just before the request.
                bool discovered = target.Discovery(aparams);
                if (!discovered)
                {
                    target.Close();
                    return false;
                }
                Pdu pdu = new Pdu();
                pdu.Type = PduType.Set;

                Oid newOid = new Oid(oid);
                int val;
                // A value that parses as an int, such as "42", is sent as Integer32. Anything
                // else, such as "abc" or "4.2", is sent as ASCII bytes in an OctetString.
                if (int.TryParse(MyValue, out val))
                {
                    Integer32 newMyValue = new Integer32(MyValue);
                    pdu.VbList.Add(newOid, newMyValue);
                }
                else
                {
                    ASCIIEncoding ascii = new ASCIIEncoding();
                    OctetString newMyValue = new OctetString(ascii.GetBytes(MyValue));
                    pdu.VbList.Add(newOid, newMyValue);
                }

                // The same password is passed as both the authentication secret and the privacy
                // secret, with SHA1 and AES128 fixed.
                aparams.authPriv(User, AuthenticationDigests.SHA1, Password, PrivacyProtocols.AES128, Password);

                SnmpV3Packet result;
                try
                {
                    result = (SnmpV3Packet)target.Request(pdu, aparams);
                }
                catch (Exception)
                {
                    result = null;
                }
                target.Close();
                return result != null && result.ScopedPdu.Type == PduType.Response && result.ScopedPdu.ErrorStatus == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Returns the last varbind value as text. It returns "auth-error" when no reply comes or
        /// the reply is not authenticated. It returns "error" on a discovery failure, a non-zero
        /// error status, a no-such-instance value or any exception. A Report PDU leaves the empty
        /// string.
        /// </summary>
        public string V3Read(string IP, string User, string Password, string oid)
        {
            try
            {
                string MyValue = "";

                UdpTarget target = new UdpTarget((System.Net.IPAddress)new IpAddress(IP));

                SecureAgentParameters aparams = new SecureAgentParameters();

                bool discovered = target.Discovery(aparams);
                if (!discovered)
                {
                    target.Close();
                    return "error";
                }
                Pdu pdu = new Pdu();
                pdu.Type = PduType.Get;

                Oid newOid = new Oid(oid);
                pdu.VbList.Add(newOid);

                aparams.authPriv(User, AuthenticationDigests.SHA1, Password, PrivacyProtocols.AES128, Password);

                SnmpV3Packet result;
                try
                {
                    result = (SnmpV3Packet)target.Request(pdu, aparams);
                }
                catch (Exception)
                {
                    // A thrown request is handled like no reply, so further down it is reported as
                    // "auth-error" and not as "error".
                    result = null;
                }

                if (result != null)
                {
                    // MsgFlag is generally written as a binary 3 bit number, "000"
                    // The 3 bits in order:
                    //     Reportable bit; generally 0 for reply and 1 for request.
                    //     Encrypted bit; set to 1 for encryption
                    //     Authenticated bit; set to 1 for authentication
                    if (!result.MsgFlags.Authentication)
                    {
                        // An unauthenticated reply is not read any further.
                        MyValue = "auth-error";
                    }
                    // A Report PDU carries no requested data, so it is skipped.
                    else if (result.ScopedPdu.Type != PduType.Report)
                    {
                        // Check for varbind error.
                        if (result.ScopedPdu.ErrorStatus == 0)
                        {
                            // With several varbinds, only the last value is kept.
                            foreach (Vb v in result.ScopedPdu.VbList)
                            {
                                MyValue = v.Value.ToString();
                            }
                        }
                        else
                        {
                            MyValue = "error";
                        }
                    }
                }
                else
                {
                    MyValue = "auth-error";
                }
                target.Close();

                // The library's text for a missing instance is mapped to "error", the same
                // sentinel used for the other failures.
                if (MyValue == "SNMP No-Such-Instance")
                {
                    MyValue = "error";
                }
                return MyValue;
            }
            catch (Exception e )
            {
                return "error";
            }
        }



    }

}
