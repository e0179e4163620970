using System;
using System.Data.SQLite;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SYNEBEX_Web.Tests
{
    public class WebTests : IClassFixture<WebInstallation>
    {
        readonly WebInstallation _web;

        public WebTests(WebInstallation web) { _web = web; }

        HttpResponseMessage Send(HttpMethod method, string url, object body = null, string token = null, HttpClient client = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (client ?? _web.Client).SendAsync(request).Result;
        }

        static string Text(HttpResponseMessage response) { return response.Content.ReadAsStringAsync().Result; }

        // The folder's order is the file system's: compared sorted.
        static string[] Names(HttpResponseMessage response)
        {
            string[] names = JToken.Parse(Text(response)).ToString().Split(',');
            Array.Sort(names);
            return names;
        }

        string Login(string user, string password)
        {
            var response = Send(HttpMethod.Post, "api/Login", new { User = user, Password = password });
            return response.IsSuccessStatusCode ? (string)JObject.Parse(Text(response))["Token"] : null;
        }

        string Emc(string taskType, string taskId = "T1", HttpClient client = null)
        {
            var response = Send(HttpMethod.Post, "api/EMC", new { Task = new[] { new { TaskType = taskType, TaskID = taskId, CommandFile = "Default" } } }, client: client);
            return response.StatusCode == HttpStatusCode.OK ? Text(response) : response.StatusCode.ToString();
        }

        [Fact]
        public void Login_GivesRoleTokens_AndTheApiChecksThem()
        {
            string admin = Login("admin", "admin-pw");
            Assert.NotNull(admin);
            Assert.NotNull(Login("user", "user-pw"));
            Assert.Null(Login("admin", "wrong"));
            Assert.Null(Login("user", "admin-pw"));

            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/CommandFiles").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/CommandFiles", token: admin).StatusCode);

            var guest = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("jalnolio.local", "jalnolio.local",
                new[] { new Claim(ClaimTypes.Role, "guest") }, null, DateTime.UtcNow.AddMinutes(5),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_web.JwtKey)), SecurityAlgorithms.HmacSha256)));
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, "api/CommandFiles", token: guest).StatusCode);
        }

        [Fact]
        public void CommandFiles_ListsTheWorkflows()
        {
            Assert.Equal(new[] { "Default", "Renew" }, Names(Send(HttpMethod.Get, "api/CommandFiles", token: Login("user", "user-pw"))));
        }

        [Fact]
        public void Service_ReportsTheTaskState()
        {
            string token = Login("user", "user-pw");
            Assert.Equal("\"ready\"", Text(Send(HttpMethod.Put, "api/Service", new { Command = "getstate" }, token)));
            Assert.Equal("\"unknown\"", Text(Send(HttpMethod.Put, "api/Service", new { Command = "start" }, token)));
        }

        [Fact]
        public void Emc_StatusDeleteAndUnknownFromLoopback()
        {
            string db = Path.Combine(_web.Folder, "T7.db");
            File.Copy(Path.Combine(_web.Folder, "SYNEBEX_Empty.db"), db);
            using (var connection = new SQLiteConnection("Data Source=" + db))
            {
                connection.Open();
                new SQLiteCommand("INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, Status, CertNameTLS) VALUES ('h1', 'cn1', 'S1', 2, 'tls')", connection).ExecuteNonQuery();
            }

            JObject status = JObject.Parse(Emc("Status", "T7"));
            Assert.Equal("ready", (string)status["Task"]["Status"]);
            Assert.Equal("cn1", (string)status["Devices"][0]["CommonName"]);
            Assert.Equal(2, (int)status["Devices"][0]["Status"]);
            Assert.Equal("Error. Task ID not found.", (string)JObject.Parse(Emc("Status", "T8"))["Message"]);
            Assert.Equal(new[] { "Default", "Renew" }, Names(Send(HttpMethod.Get, "api/EMC")));
            Assert.Equal("\"Error. Unknown Command.\"", Emc("Dance", "T7"));
            Assert.Equal("\"Error. Invalid call.\"", Emc("Status", "../../etc/x"));
            Assert.Equal("\"OK. Task DB deleted.\"", Emc("Delete", "T7"));
            Assert.False(File.Exists(db));

            string log = Path.Combine(_web.Folder, "Logs", "EMC_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("[IN]", File.ReadAllText(log));
        }

        [Fact]
        public void Emc_RefusesOtherAddressesAndTheSwitchedOffApi()
        {
            var fromOtherAddress = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (context, cancel) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    await socket.ConnectAsync(context.DnsEndPoint, cancel);
                    return new NetworkStream(socket, true);
                }
            }) { BaseAddress = _web.Client.BaseAddress };
            Assert.Equal("Unauthorized", Emc("Status", client: fromOtherAddress));

            string ini = File.ReadAllText(_web.WebIni);
            File.WriteAllText(_web.WebIni, ini.Replace("EnableEMCAPI=1", "EnableEMCAPI=0"));
            try
            {
                Assert.Equal("Unauthorized", Emc("Status"));
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/EMC").StatusCode);
            }
            finally { File.WriteAllText(_web.WebIni, ini); }
        }

        [Fact]
        public void Emc_Run_OnAFreshInstallationStartsTheTrialAndIsRefused()
        {
            var response = Send(HttpMethod.Post, "api/EMC", new
            {
                Task = new[] { new { TaskType = "Normal", TaskID = "Run1", CommandFile = "Default" } },
                Devices = new[] { new { HostName = "h", CommonName = "cn", SerialNumber = "s" } }
            });
            Assert.Equal("Error. No active License.", (string)JObject.Parse(Text(response))["Message"]);
            Assert.Contains("TrialStarted=20", File.ReadAllText(Path.Combine(_web.Folder, "SYNEBEX.ini")));
            Assert.False(File.Exists(Path.Combine(_web.Folder, "Run1.db")));
            Assert.False(File.Exists(Path.Combine(_web.Folder, "SYNEBEX_Service.ini")));
            Assert.False(File.Exists(Path.Combine(_web.Folder, "WS2.ini")));
        }

        [Fact]
        public void Ui_IsServedAtTheRoot()
        {
            var response = Send(HttpMethod.Get, "");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
        }
    }
}
