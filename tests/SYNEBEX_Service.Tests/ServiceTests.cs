using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyneBex.Core.Abstractions;
using SyneBex.Core.Licensing;
using SyneBex.Core.Licensing.Adapters;
using Xunit;

namespace SYNEBEX_Service.Tests
{
    public class ServiceTests
    {
        /// <summary>SYNEBEX.ini's [Licence] section, written whole.</summary>
        sealed class LicenceIni : IIniFile
        {
            readonly string _path;
            readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            public LicenceIni(string path) { _path = path; }
            public string Read(string section, string key, string defaultValue) { string v; return _values.TryGetValue(key, out v) ? v : defaultValue; }
            public void Write(string section, string key, string value)
            {
                _values[key] = value;
                File.WriteAllText(_path, "[Licence]\n" + string.Concat(_values.Select(e => e.Key + "=" + e.Value + "\n")));
            }
        }

        static void WriteTrial(ServiceInstallation installation, DateTime started)
        {
            var settings = new IniLicenceSettings(new LicenceIni(Path.Combine(installation.Folder, "SYNEBEX.ini")));
            string id = InstallationId.Derive(MachineIdentity.Resolve(settings), LicenceSalts.MachineSalt());
            new LicenceStore(settings).Save(id, new LicenceRecord { TrialStarted = started });
        }

        const string Device = "INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto, Status, LastContact) VALUES ";

        [Fact]
        public void Start_FreshInstallation_StartsTheTrial_DeletesDuplicates_AndEnds()
        {
            using (var installation = new ServiceInstallation())
            {
                installation.Sql(Device + "('h1', 'cn1', 'S1', '', 1, 0, datetime('now', 'localtime')), ('h1b', 'cn1', 'S1', '', 1, 0, datetime('now', 'localtime'))");
                Assert.Equal(0, installation.Run());
                Assert.Contains("TrialStarted=20", File.ReadAllText(Path.Combine(installation.Folder, "SYNEBEX.ini")));
                Assert.True(installation.Log.Contains("TRIAL RUNNING"), installation.Log);
                Assert.Contains("No more tasks to do. Stopping service.", installation.Log);
                Assert.Equal("h1", installation.Devices().Single()["HostName"]);
                Assert.Equal(new[] { "<62>SYNEBEX service started.", "<62>SYNEBEX service stopped." }, installation.SysLogMessages());
            }
        }

        [Fact]
        public void Start_ExpiredOrTamperedLicence_StopsWithExitCode1()
        {
            using (var installation = new ServiceInstallation())
            {
                WriteTrial(installation, DateTime.UtcNow.AddDays(-8));
                Assert.Equal(1, installation.Run());
                Assert.Contains(installation.SysLogMessages(), m => m.StartsWith("<59>SYNEBEX service stopped: licence TRIAL EXPIRED."));
                Assert.DoesNotContain("Parsing devices", installation.Log);

                string ini = Path.Combine(installation.Folder, "SYNEBEX.ini");
                File.WriteAllText(ini, File.ReadAllText(ini).Replace("TrialStarted=20", "TrialStarted=21"));
                Assert.Equal(1, installation.Run());
                Assert.Contains(installation.SysLogMessages(), m => m.Contains("LICENCE DATA DAMAGED"));
            }
        }

        [Fact]
        public void Start_MissingDatabase_StopsWithItsMessage()
        {
            using (var installation = new ServiceInstallation("[Settings]\nDatabaseName=Missing.db\n"))
            {
                Assert.Equal(1, installation.Run());
                Assert.Contains("Error! The local database 'Missing.db' could not be found.", installation.Log);
                Assert.Contains("<59>Error in SYNEBEX: database 'Missing.db' could not be found.", installation.SysLogMessages());
            }
        }

        [Fact]
        public void AutoOnboarding_AddsTheLinesOfNewDevicesFiles()
        {
            using (var installation = new ServiceInstallation("[AutoOnboarding]\nUseAutoOnboarding=1\nOnboardingCommandFile=Onboarding\n"))
            {
                Directory.CreateDirectory(Path.Combine(installation.Folder, "NewDevices"));
                string file = Path.Combine(installation.Folder, "NewDevices", "scan.txt");
                File.WriteAllText(file, "x;SN9;printer9.example.local\nnot;a device\nx;;empty\n");
                installation.Sql(Device + "('keep', 'keep', 'S0', '', 1, 0, datetime('now', 'localtime'))");
                // The new device then goes on to read its certificates through WS2.
                installation.Run(8, endsByItself: false);
                var added = installation.Devices().Single(d => (string)d["CommonName"] == "printer9.example.local");
                Assert.Equal("SN9", added["SerialNumber"]);
                Assert.Equal("Onboarding", added["CommandFile"]);
                Assert.Equal(2, installation.Devices().Count);
                Assert.False(File.Exists(file));
                Assert.Contains("<62>Added device 'printer9.example.local' to SYNEBEX.", installation.SysLogMessages());
            }
        }

        [Fact]
        public void Workflow_RunExternalCommand_WithTheDevicesTags_ThenEnd()
        {
            using (var installation = new ServiceInstallation())
            {
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Default.mlc"), "[SSLWorkflow]\nElements=2\n1=RunExternalCommand:Note\n2=end\n[SSLCertificateRequirements]\nIssuedBy=x\n");
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Note.txt"), "echo {CommonName} {SerialNumber} {DeviceID} > {AppPath}/note.txt\n");
                installation.Sql(Device + "('h1', 'cn1', 'S1', 'Default', 1, 0, datetime('now', 'localtime'))");
                Assert.Equal(0, installation.Run());
                Assert.True(File.Exists(Path.Combine(installation.Folder, "note.txt")), installation.Log);
                Assert.Equal("cn1 S1 1", File.ReadAllText(Path.Combine(installation.Folder, "note.txt")).Trim());
                var device = installation.Devices().Single();
                Assert.Equal(7L, device["Status"]);
                Assert.Contains("Ended SSL certificate enrollment for device 'cn1'.", installation.Log);
            }
        }

        [Fact]
        public void CloseAfterInactiveMinutes_EndsARunWhoseDevicesOnlyWait()
        {
            using (var installation = new ServiceInstallation("[Settings]\nCloseAfterInactiveMinutes=0\n"))
            {
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Default.mlc"), "[SSLWorkflow]\nElements=2\n1=Wait 5m\n2=end\n[SSLCertificateRequirements]\nIssuedBy=x\n");
                installation.Sql(Device + "('h1', 'cn1', 'S1', 'Default', 1, 0, datetime('now', 'localtime'))");
                Assert.Equal(0, installation.Run(150));
                Assert.Contains("Starting Wait 5m for device 'cn1'", installation.Log);
                Assert.Contains("Ending service due to inactivity timeout.", installation.Log);
            }
        }

        [Fact]
        public void DeviceLoop_MaxDaysSinceLastContact_DeleteAfterInactiveDays_NextRunOnlyFor()
        {
            using (var installation = new ServiceInstallation("[Settings]\nMaxDaysSinceLastContact=5\nDeleteAfterInactiveDays=30\nReadIntervalDays=100\nNextRunOnlyFor=\"late\"\n"))
            {
                installation.Sql(Device + "('late', 'late', 'S1', '', 1, 1, datetime('now', '-10 days')), ('gone', 'gone', 'S2', '', 1, 1, datetime('now', '-40 days'))");
                Assert.Equal(0, installation.Run());
                var late = installation.Devices().Single();
                Assert.Equal("late", late["CommonName"]);
                Assert.Equal(4L, late["Status"]);
                Assert.Contains("Service started for device 'late'", installation.Log);
                Assert.Contains(installation.SysLogMessages(), m => m.StartsWith("<60>SYNEBEX: Device 'late' exceeded"));
                Assert.DoesNotContain("NextRunOnlyFor=\"late\"", File.ReadAllText(Path.Combine(installation.Folder, "SYNEBEX_Service.ini")));
            }
        }

        [Fact]
        public void DeviceLoop_SigningErrors_RetryTomorrowThenFail()
        {
            using (var installation = new ServiceInstallation("[Settings]\nMaxSigningErrors=1\nRetryDaysBeforeFinalError=1\nErrorRetryMinutes=0\nReadIntervalDays=100\n"))
            {
                installation.Sql(Device + "('h1', 'retry', 'S1', '', 1, 5, datetime('now', 'localtime')), ('h2', 'fail', 'S2', '', 1, 5, datetime('now', 'localtime'))");
                installation.Sql("UPDATE LCMDevices SET CommandStatus='Error external signing.', ErrorTime='2000-01-01 00:00:00', ActualCommandNo=1");
                installation.Sql("UPDATE LCMDevices SET FinalErrorCounter=1 WHERE CommonName='fail'");
                Assert.Equal(0, installation.Run());
                var devices = installation.Devices();
                Assert.Equal(8L, devices[0]["Status"]);
                Assert.Equal(1L, devices[0]["FinalErrorCounter"]);
                Assert.Equal(6L, devices[1]["Status"]);
                Assert.Contains("<59>SYNEBEX failed certificate enrollment for device 'fail'.", installation.SysLogMessages());
            }
        }

        [Fact]
        public void AutoEMCImport_AddsTheDevicesOfTheGroupsFilter()
        {
            string emc = Path.Combine(Path.GetTempPath(), "emc-" + Guid.NewGuid().ToString("N") + ".db");
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + emc))
            {
                connection.Open();
                new System.Data.SQLite.SQLiteCommand("CREATE TABLE SYS_DeviceGroups (Name TEXT, FilterJson TEXT); CREATE TABLE SYS_Devices (HostName TEXT, SerialNumber TEXT, Model TEXT);"
                    + "INSERT INTO SYS_DeviceGroups VALUES ('Office', '[{\"Field\":\"HostName\",\"Operator\":\"StartsWith\",\"Value\":\"prn\"},{\"Field\":\"Model\",\"Operator\":\"Contains\",\"Value\":\"ADV\"}]');"
                    + "INSERT INTO SYS_Devices VALUES ('prn1.example.local', 'E1', 'iR-ADV C5840'), ('prn2.example.local', 'E2', 'LBP 352'), ('scan1.example.local', 'E3', 'iR-ADV C3830');", connection).ExecuteNonQuery();
            }
            try
            {
                using (var installation = new ServiceInstallation("[AutoEMCImport]\nUseAutoEMCImport=1\nEMCConnectionString=" + emc + "\nEMCGroup1Name=Office\nEMCGroup1CommandFile=Default\n[Settings]\nReadIntervalDays=100\n"))
                {
                    // The imported device then goes on to read its certificates through WS2.
                    installation.Run(8, endsByItself: false);
                    var device = installation.Devices().Single();
                    Assert.Equal("prn1.example.local", device["CommonName"]);
                    Assert.Equal("E1", device["SerialNumber"]);
                    Assert.Equal("Default", device["CommandFile"]);
                    Assert.Contains("Imported 1 device(s) from EMC group 'Office'.", installation.Log);
                }
            }
            finally { File.Delete(emc); }
        }

        [Fact]
        public void StatusMail_GoesToTheSmtpServerOfMailClientIni()
        {
            var smtp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            smtp.Start();
            var received = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = smtp.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
                {
                    var mail = new System.Text.StringBuilder();
                    writer.WriteLine("220 sink");
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        mail.AppendLine(line);
                        if (line.StartsWith("DATA")) writer.WriteLine("354 go on");
                        else if (line == "." ) writer.WriteLine("250 queued");
                        else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                        else if (line.StartsWith("EHLO") || line.StartsWith("HELO") || line.StartsWith("MAIL") || line.StartsWith("RCPT")) writer.WriteLine("250 ok");
                    }
                    return mail.ToString();
                }
            });
            using (var installation = new ServiceInstallation("[Settings]\nReadIntervalDays=100\n"))
            {
                File.WriteAllText(Path.Combine(installation.Folder, "MailClient.ini"), "[Mail]\nEnableWarningMails=1\nServer=127.0.0.1\nPort="
                    + ((System.Net.IPEndPoint)smtp.LocalEndpoint).Port + "\nFrom=synebex@example.local\nTo=admin@example.local\n");
                installation.Sql(Device + "('late', 'late', 'S1', '', 1, 1, datetime('now', '-10 days'))");
                Assert.Equal(0, installation.Run());
                Assert.True(received.Wait(5000), installation.Log);
                Assert.Contains("RCPT TO:<admin@example.local>", received.Result);
                Assert.Contains("Common name: late", received.Result);
                Assert.Contains("Mail with Warning for device late sent successfully.", installation.Log);
            }
            smtp.Stop();
        }

        [Fact]
        public void Workflow_WaitThenManualInstall()
        {
            using (var installation = new ServiceInstallation("[Settings]\nManualInstallCertificateValidityMonths=12\n"))
            {
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Manual.mlc"), "[SSLWorkflow]\nElements=3\n1=Wait 0m\n2=ManualInstall\n3=end\n[SSLCertificateRequirements]\nIssuedBy=x\n");
                installation.Sql(Device + "('h1', 'cn1', 'S1', 'Manual', 1, 0, datetime('now', 'localtime'))");
                Assert.Equal(0, installation.Run());
                var device = installation.Devices().Single();
                Assert.Equal(7L, device["Status"]);
                Assert.Equal(0L, device["Auto"]);
                Assert.StartsWith(System.DateTime.Today.AddMonths(12).ToString("yyyy-MM-dd"), (string)device["CertDateTLS"]);
                Assert.Contains("Starting Wait 0m for device 'cn1'...", installation.Log);
            }
        }

        [Fact]
        public void LostWS2Process_IsClearedFromItsSlotAfterTheTimeout()
        {
            using (var installation = new ServiceInstallation("[Settings]\nProcessTimeOutMinutes=1\nReadIntervalDays=100\n"))
            {
                installation.Sql(Device + "('h1', 'cn1', 'S1', '', 1, 1, datetime('now', 'localtime'))");
                installation.Sql("UPDATE LCMDevices SET CommandHandle=99999, ActualCommand='GetActiveCertificates', CommandStatus='in progress'");
                File.WriteAllText(Path.Combine(installation.Folder, "WS2.ini"), "[Processes]\n01Handle=99999\n01Time=2000-01-01 00:00:00\n");
                installation.Run(12, endsByItself: false);
                Assert.Contains("Cleared process 01 in WS ini file due to timeout.", installation.Log);
                Assert.Equal(0L, installation.Devices().Single()["CommandHandle"]);
                Assert.DoesNotContain("01Handle=99999", File.ReadAllText(Path.Combine(installation.Folder, "WS2.ini")));
            }
        }
    }
}
