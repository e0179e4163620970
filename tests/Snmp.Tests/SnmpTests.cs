using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selnevel.PelneNex.Protocol.Snmp;
using Selnevel.PelneNex.Protocol.Snmp.Message;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.Security.Digest;
using Selnevel.PelneNex.Protocol.Snmp.Smop;
using Constants = Selnevel.PelneNex.Protocol.Snmp.Constants;
using Xunit;

namespace Snmp.Tests
{
    [Collection("snmpd")]
    public class SnmpTests
    {
        static readonly IPAddress Agent = IPAddress.Loopback;
        const string Serial = "1.3.6.1.4.1.1602.1.2.1.4.0";
        const string Writable = "1.3.6.1.4.1.1602.1.2.2.1.0";

        static string Text(SnmpGetResponse response, int index = 0)
        {
            string value;
            Assert.True(response.VarBindList[index].TryParseOctetStringToString(Encoding.UTF8, out value));
            return value;
        }

        [Fact]
        public void V1_GetGetNextWalkAndSet()
        {
            var snmp = new SnmpV1(Encoding.ASCII, "public");
            SnmpGetResponse response;
            Assert.True(snmp.GetRequest(Agent, new List<string> { Serial, "1.3.6.1.2.1.1.5.0" }, 2000, 1, out response));
            Assert.Equal("SN0001", Text(response));
            Assert.Equal("testprinter", Text(response, 1));

            Assert.True(snmp.GetNextRequest(Agent, new List<string> { "1.3.6.1.4.1.1602.1.2.1.4" }, 2000, 1, out response));
            Assert.Equal(Serial, response.VarBindList[0].OidString);

            // The walk stays in its subtree: ...1.2.1.40.0 follows ...1.2.1.4.0 but lies outside it.
            snmp.Walk(Agent, "1.3.6.1.4.1.1602.1.2.1.4", 2000, 1, out response);
            Assert.Equal(new[] { Serial }, response.VarBindList.Select(v => v.OidString));
            snmp.Walk(Agent, "1.3.6.1.2.1.1", 2000, 1, out response);
            Assert.Contains(response.VarBindList, v => v.OidString == "1.3.6.1.2.1.1.5.0");
            Assert.All(response.VarBindList, v => Assert.StartsWith("1.3.6.1.2.1.1.", v.OidString));

            var writer = new SnmpV1(Encoding.ASCII, "private");
            Assert.True(writer.SetRequest_Unicast(Agent, new List<SnmpSetRequest> { new SnmpSetRequest(Writable, Encoding.ASCII, "v1-set") }, 2000, 1, out response));
            Assert.True(snmp.GetRequest(Agent, new List<string> { Writable }, 2000, 1, out response));
            Assert.Equal("v1-set", Text(response));
        }

        [Fact]
        public void V1_Requester_TriesCommunitiesAndSetsWhatItRead()
        {
            var parameters = new SnmpV1Parameters { Timeout = 500 };
            parameters.AddCommunityNames("wrong", "private");
            var requester = new SnmpV1Requester(parameters, new SnmpV1Preferences());
            ResponseOid serial = requester.GetOne(Agent, Serial, "serial");
            Assert.Equal(SmopResponse.ErrorStatus.NoError, serial.Status);
            Assert.Equal("SN0001", Encoding.ASCII.GetString(serial.Data));
            Assert.Equal(int.Parse(SmopRequest.OCTETSTRING), serial.Type);

            var response = new SmopResponse();
            requester.Set(Agent, new[] { Writable }, new[] { SmopRequest.OCTETSTRING }, new[] { Encoding.ASCII.GetBytes("smop") }, ref response);
            Assert.Equal("smop", Encoding.ASCII.GetString(requester.GetOne(Agent, Writable, "w").Data));
            Assert.True(ParameterChecker.CanWrite(Agent, Writable, parameters));

            var rows = requester.Walk(Agent, new[] { "1.3.6.1.4.1.1602.1.2.1" });
            Assert.Equal(2, rows.Length);
            Assert.Equal(SmopResponse.ErrorStatus.NoSuchName, requester.GetOne(Agent, "1.3.6.1.4.1.9999.1.0", "none").Status);
        }

        [Theory]
        [InlineData("md5user", Constants.AuthenticationHashAlgorithm.MD5, "md5password", Constants.PrivacyAlgorithm.DES, "despassword")]
        [InlineData("sha512user", Constants.AuthenticationHashAlgorithm.SHA512, "sha512password", Constants.PrivacyAlgorithm.AES128, "aespassword")]
        public void V3_DiscoverySyncGetWalkAndSet(string user, Constants.AuthenticationHashAlgorithm auth, string authPassword, Constants.PrivacyAlgorithm priv, string privPassword)
        {
            SnmpV3UsmCommonParameters discovered, synced;
            Assert.True(SnmpV3Usm.EngineIdDiscovery_Unicast(Agent, 2000, 1, out discovered));
            Assert.NotEmpty(discovered.EngineId);
            Assert.True(SnmpV3Usm.Synchronization(Agent, discovered.EngineId, 2000, 1, out synced));
            Assert.True(synced.EngineTime > 0 || synced.EngineBoots > 0);

            var snmp = new SnmpV3Usm(484, Constants.MsgFlags.ReportableAuthPriv, Encoding.ASCII.GetBytes(user), auth, Encoding.ASCII.GetBytes(authPassword), priv, Encoding.ASCII.GetBytes(privPassword), new byte[0]);
            SnmpGetResponse response;
            Assert.True(snmp.GetRequest(Agent, synced, new List<string> { "1.3.6.1.4.1.1602.1.3.3.1.1.5.1.2.1" }, 2000, 1, out response));
            Assert.Equal("printer-host", Text(response));
            snmp.Walk(Agent, synced, "1.3.6.1.4.1.1602.1.2.1", 2000, 1, out response);
            Assert.Equal(2, response.VarBindList.Count);
            Assert.True(snmp.SetRequest_Unicast(Agent, synced, new List<SnmpSetRequest> { new SnmpSetRequest(Writable, Encoding.ASCII, user) }, 2000, 1, out response));
            Assert.True(snmp.GetRequest(Agent, synced, new List<string> { Writable }, 2000, 1, out response));
            Assert.Equal(user, Text(response));

            var wrong = new SnmpV3Usm(484, Constants.MsgFlags.ReportableAuthPriv, Encoding.ASCII.GetBytes(user), auth, Encoding.ASCII.GetBytes("wrongpassword"), priv, Encoding.ASCII.GetBytes(privPassword), new byte[0]);
            Assert.False(wrong.GetRequest(Agent, synced, new List<string> { Writable }, 1000, 0, out response) && response.ErrorStatus == Constants.SnmpErrorStatus.NoError && response.VarBindList.Count == 1 && response.VarBindList[0].OidString == Writable);
        }

        static SnmpV3Requester ZennoNiaRequester(string user, SnmpV3Parameters.AuthenticationHashAlgorithm auth, string authPassword)
        {
            var parameters = new SnmpV3Parameters();
            parameters.SetPrivacyAlgorithm(SnmpV3Parameters.PrivacyAlgorithm.AES128);
            parameters.SetAuthenticationHashAlgorithm(auth);
            parameters.SetUserName(user);
            parameters.SetAuthenticalPassword(authPassword);
            parameters.SetPrivacyPassword("aespassword");
            parameters.Timeout = 3000;
            parameters.SetContextName("");
            SnmpV3UsmCommonParameters discovered;
            Assert.True(SnmpV3Usm.EngineIdDiscovery_Unicast(Agent, 3000, 0, out discovered));
            return new SnmpV3Requester(parameters, new SnmpV3Preferences { EngineID = discovered.EngineId });
        }

        [Fact]
        public void V3_Requester_AsZennoNiaSetsItUp()
        {
            var requester = ZennoNiaRequester("sha256user", SnmpV3Parameters.AuthenticationHashAlgorithm.SHA256, "sha256password");
            var values = requester.Get(Agent, new[] { Serial, "1.3.6.1.2.1.1.1.0" });
            Assert.Equal("SN0001", Encoding.ASCII.GetString((byte[])values[0].ValueObject));
            Assert.StartsWith("Selnevel", Encoding.ASCII.GetString((byte[])values[1].ValueObject));
            var response = new SmopResponse();
            requester.Set(Agent, new[] { Writable }, new[] { SmopRequest.OCTETSTRING }, new[] { Encoding.ASCII.GetBytes("v3-smop") }, ref response);
            Assert.Equal("v3-smop", Encoding.ASCII.GetString(requester.GetOne(Agent, Writable, "w").Data));

            // A wrong password gets the agent's USM report instead of the value.
            var wrong = ZennoNiaRequester("shauser", SnmpV3Parameters.AuthenticationHashAlgorithm.SHA1, "notthepassword");
            string answered;
            try { answered = string.Join(".", wrong.Get(Agent, new[] { Serial })[0].Oid); }
            catch (Exception) { answered = "error"; }
            Assert.NotEqual(Serial, answered);
        }

        [Fact]
        public void Broadcast_CollectsEveryAgentReached()
        {
            // snmpd answers no datagram sent to 127.255.255.255 (it replies from the broadcast
            // address, which the kernel refuses), so the broadcast goes to the agent's own address.
            List<SnmpGetResponse> answers;
            new SnmpV1(Encoding.ASCII, "public").GetRequest_Broadcast(Agent, new List<string> { Serial }, 1500, out answers);
            Assert.Single(answers);
            Assert.Equal(Agent, answers[0].ResponseSource);
            Assert.Equal("SN0001", Text(answers[0]));
        }

        [Fact]
        public void Trap_FromSnmptrapIsParsed()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16162)))
            {
                listener.Client.ReceiveTimeout = 5000;
                SnmpdFixture.Run("snmptrap", "-v 1 -c public 127.0.0.1:16162 1.3.6.1.4.1.1602 127.0.0.1 6 17 1234 1.3.6.1.2.1.1.5.0 s trapped");
                IPEndPoint from = null;
                ISnmpMessage message = new SnmpMessageFactory().Create(listener.Receive(ref from));
                var trap = Assert.IsType<Trap>(message.Pdu);
                Assert.Equal(new uint[] { 1, 3, 6, 1, 4, 1, 1602 }, trap.Enterprise);
                Assert.Equal(17, trap.SpecificTrap);
                Assert.Equal(1234u, trap.TimeStamp);
                Assert.Equal("public", ((SnmpV1Message)message).GetCommunityName(Encoding.ASCII));
            }
        }

        [Fact]
        public void Ber_RoundTripAndUsmKeysOfRfc3414()
        {
            var message = new SnmpV1Message("public", Encoding.ASCII);
            var request = new GetRequest(4711);
            request.AddVarBind(new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Integer(new uint[] { 1, 3, 6, 1, 2, 1, 1, 7, 0 }, -300));
            request.AddVarBind(new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.OctetString(new uint[] { 1, 3, 6, 1, 2, 1, 1, 5, 300 }, new byte[200]));
            message.RegisterPdu(request);
            byte[] bytes = message.ToByteArray();
            var parsed = new SnmpMessageFactory().Create(bytes);
            Assert.Equal(bytes, parsed.ToByteArray());
            var varBinds = ((AbstractPdu)parsed.Pdu).GetVarBindList();
            Assert.Equal(-300, varBinds[0].ValueObject);
            Assert.Equal(new uint[] { 1, 3, 6, 1, 2, 1, 1, 5, 300 }, varBinds[1].Oid);

            byte[] engineId = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2 };
            byte[] password = Encoding.ASCII.GetBytes("maplesyrup");
            Assert.Equal("526f5eed9fcce26f8964c2930787d82b", Hex(new Md5().PasswordToKey(password, engineId)));
            Assert.Equal("6695febc9288e36282235fc7151f128497b38f3f", Hex(new Sha1().PasswordToKey(password, engineId)));
        }

        static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

        [Fact]
        public void Rules_ArgumentsErrorStatusAndTimeouts()
        {
            var snmp = new SnmpV1(Encoding.ASCII, "public");
            SnmpGetResponse response;
            Assert.Throws<ArgumentNullException>(() => snmp.GetRequest(null, new List<string> { Serial }, 100, 0, out response));

            // A read-only object refuses SET with an error status.
            Assert.False(new SnmpV1(Encoding.ASCII, "private").SetRequest_Unicast(Agent, new List<SnmpSetRequest> { new SnmpSetRequest(Serial, Encoding.ASCII, "x") }, 2000, 0, out response)
                && response.ErrorStatus == Constants.SnmpErrorStatus.NoError);

            // No agent answers on ::1.
            var nobody = IPAddress.IPv6Loopback;
            Assert.False(snmp.GetRequest(nobody, new List<string> { Serial }, 300, 1, out response));
            SnmpV3UsmCommonParameters discovered;
            Assert.False(SnmpV3Usm.EngineIdDiscovery_Unicast(nobody, 300, 0, out discovered));
            var parameters = new SnmpV1Parameters { Timeout = 300 };
            parameters.AddCommunityNames("public");
            Assert.Throws<TimeoutException>(() => new SnmpV1Requester(parameters, null).Get(nobody, new[] { Serial }));
            Assert.False(ParameterChecker.CanRead(nobody, Serial, parameters));
        }
    }
}
