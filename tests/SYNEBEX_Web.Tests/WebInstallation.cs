using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SYNEBEX_Web.Tests
{
    /// <summary>
    /// A fresh installation folder (laid out as AppPaths says) with the built Webservice/ in it,
    /// and SYNEBEX_Web started there on 127.0.0.1.
    /// </summary>
    public sealed class WebInstallation : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "synebex-web-" + Guid.NewGuid().ToString("N"));
        public readonly string JwtKey = SyneBex.Core.JwtKey.Generate();
        public readonly HttpClient Client;
        readonly Process _web;

        public string WebIni => Path.Combine(Folder, "Webservice", "SYNEBEX_Web.ini");

        public WebInstallation()
        {
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "SyneBex.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            Copy(Path.Combine(repo, "out", "Webservice"), Path.Combine(Folder, "Webservice"));
            File.Copy(Path.Combine(repo, "install", "SYNEBEX_Empty.db"), Path.Combine(Folder, "SYNEBEX_Empty.db"));
            Directory.CreateDirectory(Path.Combine(Folder, "LCMCommands"));
            File.WriteAllText(Path.Combine(Folder, "LCMCommands", "Default.mlc"), "[SSLWorkflow]\n1=End\n");
            File.WriteAllText(Path.Combine(Folder, "LCMCommands", "Renew.mlc"), "[SSLWorkflow]\n1=End\n");
            File.WriteAllText(Path.Combine(Folder, "TaskScheduler.ini"), "SYNEBEX-Service=sleep 30\n");
            string pl = Globals.PL();
            File.WriteAllText(WebIni, "[Settings]\nEnableEMCAPI=1\nEMCApiLogging=1\n[Credentials]\nAdminUser=admin\nAdminPass=" + Globals.EncryptS("admin-pw", pl)
                + "\nUserUser=user\nUserPass=" + Globals.EncryptS("user-pw", pl) + "\nJWTKey=" + Globals.EncryptS(JwtKey, pl) + "\n");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _web = Process.Start(new ProcessStartInfo("dotnet", "SYNEBEX_Web.dll --urls http://127.0.0.1:" + port)
            { WorkingDirectory = Path.Combine(Folder, "Webservice"), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _web.OutputDataReceived += (s, e) => { };
            _web.ErrorDataReceived += (s, e) => { };
            _web.BeginOutputReadLine();
            _web.BeginErrorReadLine();
            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
            for (int i = 0; i < 100; i++)
            {
                try { Client.GetAsync("").Wait(); return; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("SYNEBEX_Web did not start.");
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public void Dispose()
        {
            _web.Kill();
            _web.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
