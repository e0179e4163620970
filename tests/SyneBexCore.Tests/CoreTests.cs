using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyneBex.Core;
using SyneBex.Core.Abstractions;
using SyneBex.Core.Credentials;
using SyneBex.Core.Licensing;
using SyneBex.Core.Licensing.Adapters;
using SyneBex.Core.Models;
using SyneBex.Core.Update;
using Xunit;

namespace SyneBexCore.Tests
{
    sealed class MemoryIni : IIniFile
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public string Read(string section, string key, string defaultValue)
        {
            string value;
            return Values.TryGetValue(section + "/" + key, out value) ? value : defaultValue;
        }
        public void Write(string section, string key, string value) { Values[section + "/" + key] = value; }
    }

    sealed class MemoryRepository : IDeviceRepository
    {
        public readonly List<Device> Devices = new List<Device>();
        public bool CommonNameExists(string commonName) { return Devices.Any(d => d.CommonName == commonName); }
        public void Import(string hostname, string commonName, string commandFile, string serialNumber, string lastContact, bool auto, string deviceType)
        {
            Devices.Add(new Device { Hostname = hostname, CommonName = commonName, CommandFile = commandFile, SerialNumber = serialNumber, LastContact = lastContact, Auto = auto, DeviceType = deviceType });
        }
    }

    public class CoreTests
    {
        [Fact]
        public void Licence_FreshStoreStartsTrial_WrongKeyLeavesStore_EditedRecordIsTampered()
        {
            var ini = new MemoryIni();
            var service = new LicenceService(new IniLicenceSettings(ini));
            LicenceStatus status = service.Evaluate();
            Assert.Equal(LicenceState.TrialRunning, status.State);
            Assert.Equal(LicenceService.TrialDays, status.DaysRemaining);
            Assert.True(status.IsUsable);

            var before = new Dictionary<string, string>(ini.Values);
            LicenceActivationResult result = service.Activate("ABCD-EFGH-JKMN-PQRS-TVWX");
            Assert.False(result.Succeeded);
            Assert.NotEqual(LicenceKeyProblem.None, result.Problem);
            Assert.Equal(before, ini.Values);

            ini.Values["Licence/TrialStarted"] = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ");
            status = service.Evaluate();
            Assert.Equal(LicenceState.Tampered, status.State);
            Assert.False(status.IsUsable);
        }

        [Fact]
        public void Licence_TrialEndsAfterSevenDays()
        {
            var store = new LicenceStore(new IniLicenceSettings(new MemoryIni()));
            DateTime now = DateTime.UtcNow;
            var service = new LicenceService(store, () => "JALNOLIO-4Q0C-R0E8-4G7M", () => now);
            Assert.Equal(LicenceState.TrialRunning, service.Evaluate().State);
            now = now.AddDays(LicenceService.TrialDays).AddMinutes(1);
            Assert.Equal(LicenceState.TrialExpired, service.Evaluate().State);
        }

        [Fact]
        public void CsvImport_AddsNewDevices_SkipsDuplicatesAndShortLines()
        {
            var repository = new MemoryRepository();
            var importer = new DeviceCsvImporter(repository, name => name == "Default");
            var result = importer.Import(new StringReader(
                "# comment\nIP/Hostname;CommonName\nh1;cn1;Default;S1;2026-01-02 03:04:05;iR-ADV\nh2;cn2;Other;S2;not a date\nh1b;cn1\nonlyone\n;cn3\n"));
            Assert.Equal(2, result.Imported);
            Assert.Equal(1, result.AlreadyExisting);
            Assert.Equal(2, result.Skipped);
            Device first = repository.Devices[0];
            Assert.Equal("2026-01-02 03:04:05", first.LastContact);
            Assert.Equal("iR-ADV", first.DeviceType);
            Assert.True(first.Auto);
            Assert.Equal("", repository.Devices[1].LastContact);
            Assert.False(repository.Devices[1].Auto);
        }

        [Fact]
        public void CsvExport_FilteredExportImportsBackTheSameDevices()
        {
            var devices = new[]
            {
                new Device { Hostname = "h1", CommonName = "cn1", CommandFile = "Default", SerialNumber = "S1", LastContact = "2026-01-02 03:04:05", DeviceType = "iR-ADV", CertNameTls = "tls1", Status = (DeviceStatus)3 },
                new Device { Hostname = "h2", CommonName = "cn2", SerialNumber = "S2", DeviceType = "LBP" }
            };
            string path = Path.GetTempFileName();
            DeviceCsvExporter.ExportFiltered(path, devices);
            string text = File.ReadAllText(path, Encoding.GetEncoding(1252));
            Assert.StartsWith(DeviceCsvExporter.FilteredHeader + "\r\n", text);

            var repository = new MemoryRepository();
            Assert.Equal(2, new DeviceCsvImporter(repository, name => true).ImportFile(path).Imported);
            File.Delete(path);
            for (int i = 0; i < devices.Length; i++)
            {
                Assert.Equal(devices[i].Hostname, repository.Devices[i].Hostname);
                Assert.Equal(devices[i].CommonName, repository.Devices[i].CommonName);
                Assert.Equal(devices[i].SerialNumber, repository.Devices[i].SerialNumber);
                Assert.Equal(devices[i].LastContact ?? "", repository.Devices[i].LastContact);
                Assert.Equal(devices[i].DeviceType, repository.Devices[i].DeviceType);
            }
        }

        [Fact]
        public void CsvExportAll_PutsStatusAndIdFirst()
        {
            var writer = new StringWriter();
            DeviceCsvExporter.ExportAll(writer, new[] { new Device { DeviceId = 12345, Status = (DeviceStatus)6, Hostname = "h", CommonName = "c;x" } });
            string[] lines = writer.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(DeviceCsvExporter.FullHeader, lines[0]);
            Assert.StartsWith("6;12345;h;c;x;", lines[1]);
        }

        [Fact]
        public void DeviceFilter_MatchesVisibleColumnsIgnoringCase()
        {
            var devices = new[]
            {
                new Device { Hostname = "Printer-A", Auto = true, Comment = "secret" },
                new Device { Hostname = "b", DeviceType = "iR-ADV C5840" }
            };
            Assert.Equal(new[] { "Printer-A" }, DeviceFilter.Apply(devices, "printer").Select(d => d.Hostname));
            Assert.Equal(new[] { "Printer-A" }, DeviceFilter.Apply(devices, "AUTO").Select(d => d.Hostname));
            Assert.Equal(new[] { "b" }, DeviceFilter.Apply(devices, "c5840").Select(d => d.Hostname));
            Assert.Empty(DeviceFilter.Apply(devices, "secret"));
            Assert.Equal(2, DeviceFilter.Apply(devices, "").Count());
        }

        [Fact]
        public void DeviceRow_FormatsStatusDatesAndAutoMarker()
        {
            string[] row = DeviceRow.Format(new Device { Status = (DeviceStatus)4, Auto = true, CertDateTls = "2026-03-04 05:06:07", LastContact = "2020-01-02 03:04:05" });
            Assert.Equal(DeviceRow.ColumnCount, row.Length);
            Assert.Equal("4", row[DeviceRow.StatusColumn]);
            Assert.Equal("2026-03-04", row[DeviceRow.CertDateTlsColumn]);
            Assert.Equal(DeviceRow.AutoMarker, row[DeviceRow.AutoColumn]);
            Assert.Equal("2020-01-02 03:04:05", row[DeviceRow.LastContactColumn]);
            Assert.True(DeviceRow.KeepsPreviousValueWhenEmpty(DeviceRow.SerialNumberColumn));
            Assert.False(DeviceRow.KeepsPreviousValueWhenEmpty(DeviceRow.HostnameColumn));
        }

        [Fact]
        public void LcmDate_StoredFormatsAndFutureLastContact()
        {
            Assert.Equal("2026-03-04 05:06:07", LcmDate.Format(new DateTime(2026, 3, 4, 5, 6, 7)));
            Assert.Equal("2026-03-04", LcmDate.ToStoredDateOnly("2026-03-04 05:06:07"));
            Assert.Equal("", LcmDate.ToStoredDate("garbage"));
            string tomorrow = LcmDate.FormatDateOnly(DateTime.Now.AddDays(1));
            Assert.Equal("D " + tomorrow, LcmDate.FormatLastContact(tomorrow));
            Assert.Equal(LcmDate.Yesterday(), LcmDate.FormatLastContact(LcmDate.Yesterday()));
        }

        [Fact]
        public void PanelRules_ServiceAndScheduledTask()
        {
            Assert.True(ServiceUi.CanStart(ServiceState.Stopped));
            Assert.False(ServiceUi.CanStart((ServiceState)2));
            Assert.True(ServiceUi.CanStop(ServiceState.Running));
            Assert.False(ServiceUi.CanStop((ServiceState)7));

            Assert.True(ScheduledTaskUi.CanCreate(ScheduledTaskState.NotInstalled));
            Assert.False(ScheduledTaskUi.CanDelete(ScheduledTaskState.NotInstalled));
            Assert.True(ScheduledTaskUi.CanDelete(ScheduledTaskState.Running));
            Assert.False(ScheduledTaskUi.CanDeactivate(ScheduledTaskState.Running));
            Assert.Equal("Enable", ScheduledTaskUi.DeactivateCaption(ScheduledTaskState.Disabled));
            Assert.Equal(ScheduledTaskClickAction.AskRunViaTaskOrUserContext, ScheduledTaskUi.ClickAction(ScheduledTaskState.Ready));
            Assert.Equal(ScheduledTaskClickAction.OfferToEndTask, ScheduledTaskUi.ClickAction(ScheduledTaskState.Running));
            Assert.Equal(ScheduledTaskClickAction.None, ScheduledTaskUi.ClickAction((ScheduledTaskState)0));
            Assert.True(ScheduledTaskUi.BlocksRunSingleDeviceViaTask(ScheduledTaskState.Disabled));
            Assert.False(ScheduledTaskUi.BlocksRunSingleDeviceViaTask(ScheduledTaskState.Running));
        }

        // RFC 4226 dynamic truncation, checked first against the RFC 6238 SHA-1 vector (T = 59 s).
        static string Reference(byte[] key, long step)
        {
            byte[] counter = BitConverter.GetBytes(step);
            Array.Reverse(counter);
            byte[] hash = new HMACSHA1(key).ComputeHash(counter);
            int offset = hash[hash.Length - 1] & 0xf;
            int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 100000000).ToString("00000000");
        }

        [Fact]
        public void Totp_AgreesWithRfc6238Vector()
        {
            byte[] key = Encoding.ASCII.GetBytes("12345678901234567890");
            Assert.Equal("94287082", Reference(key, 59 / 30));
            for (int attempt = 0; ; attempt++)
            {
                long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
                string code = TotpGenerator.ComputeCode("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ");
                if (step != DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 && attempt < 3) continue;
                Assert.Equal(Reference(key, step).Substring(2), code);
                break;
            }
            Assert.Throws<ArgumentException>(() => TotpGenerator.ComputeCode("GEZ1"));
        }

        sealed class FakePing : IOnlineCheckService
        {
            public int Running, MaxRunning;
            public async Task<bool> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken)
            {
                int now = Interlocked.Increment(ref Running);
                lock (this) MaxRunning = Math.Max(MaxRunning, now);
                await Task.Delay(20, cancellationToken);
                Interlocked.Decrement(ref Running);
                if (host == "bad") throw new InvalidOperationException();
                return host.StartsWith("on");
            }
        }

        [Fact]
        public async Task OnlineCheckRunner_ReportsEveryHostWithinConcurrency()
        {
            var ping = new FakePing();
            var results = new ConcurrentDictionary<long, bool>();
            var targets = Enumerable.Range(1, 9).Select(i => new OnlineCheckTarget(i, i == 5 ? "bad" : (i % 2 == 0 ? "on" : "off") + i));
            await new OnlineCheckRunner(ping).RunAsync(targets, r => results[r.DeviceId] = r.Online, 3, 100, CancellationToken.None);
            Assert.Equal(9, results.Count);
            Assert.False(results[5]);
            Assert.True(results[4]);
            Assert.False(results[3]);
            Assert.InRange(ping.MaxRunning, 1, 3);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new OnlineCheckRunner(ping).RunAsync(targets, r => { }, 0, 100, CancellationToken.None));
        }

        [Fact]
        public void CredentialMap_MapsEveryFieldToItsIniKey()
        {
            CredentialFieldInfo password = CredentialMap.For(CredentialField.DeviceAuthenticationPassword);
            Assert.Equal(CredentialIniFile.Worker, password.File);
            Assert.Equal("Password", password.KeyForSlot(1));
            Assert.Equal("Password3", password.KeyForSlot(3));
            Assert.Equal("SNMPType", CredentialMap.For(CredentialField.SnmpType).Key);
        }

        [Fact]
        public void UpdateManifest_ReadsListsFlagAndMessages()
        {
            var ini = new MemoryIni();
            ini.Write("Update", "Delete", "a, ,b,");
            ini.Write("Update", "ResetDoubleUpdate", "1");
            ini.Write("Update", "Message001", "one/ntwo");
            ini.Write("Update", "Message003", "never read");
            UpdateManifest manifest = UpdateManifest.Read(ini);
            Assert.Equal(new[] { "a", "b" }, manifest.Delete);
            Assert.Empty(manifest.Overwrite);
            Assert.True(manifest.ResetDoubleUpdate);
            Assert.Single(manifest.Messages);
            Assert.Equal("one" + Environment.NewLine + "two", manifest.Messages[0].Text);
            Assert.True(UpdateManifest.LooksLikeFolderByLegacyRule("Foo.json"));
            Assert.False(UpdateManifest.LooksLikeFolderByLegacyRule("Foo.txt"));
        }

        [Fact]
        public void JwtKey_IsFreshHex()
        {
            string key = JwtKey.Generate();
            Assert.Matches("^[0-9A-F]{" + JwtKey.HexLength + "}$", key);
            Assert.NotEqual(key, JwtKey.Generate());
        }

        [Fact]
        public void AppPaths_DatabaseInTheInstallationUnlessRooted()
        {
            string root = Path.Combine(Path.GetTempPath(), "inst");
            var paths = new AppPaths(root + Path.DirectorySeparatorChar);
            Assert.Equal(Path.Combine(root, "SYNEBEX.db"), paths.Database("SYNEBEX.db"));
            Assert.Equal("/data/x.db", paths.Database("/data/x.db"));
        }
    }
}
