/*
 * Runs as a Windows service that answers NTP requests on UDP port 123 and treats every client that
 * asks for the time as a device to onboard. OnStart loads settings from an ini file beside the
 * executable into static fields, starts a one-minute timer that periodically sets the system clock
 * from an upstream NTP server, and starts the UDP listener. For each request the listener sends
 * back a time packet and then queries the sender over SNMPv3 and/or SNMPv1, trying up to three
 * configured credential slots, to read a host name, domain, description and serial number. A
 * device that answers is looked up by its FQDN in a SQLite table. If it is absent and
 * auto-onboarding is enabled in a second ini file, it is inserted, optionally followed by starting
 * a scheduled task and removing rows with the same serial but another name. All shared state is
 * static, and WriteLog writes nothing until OnStart has read DebugLog as "1".
 */
using ZennoNia;
using NorsaFen.NtpBase;
using Microsoft.Win32.TaskScheduler;
using NtpClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Task = System.Threading.Tasks.Task;

namespace NorsaFen
{
	public class Service1 : ServiceBase
	{
		/// <summary>
		/// Directory of the entry executable; NorsaFen.ini is read from here, while the database
		/// file and the Logs folder live one level up in parentDir.
		/// </summary>
		private static String exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		private static String myWorkDir = exePath + Path.DirectorySeparatorChar;
		private static string parentDir = Directory.GetParent(exePath)?.FullName;
		/// <summary>
		/// Built once at type initialization from parentDir, so the database file must sit in the
		/// executable's parent directory; each Onboard run opens its own connection with this
		/// string.
		/// </summary>
		private static string connectionString =
			"Data Source="
			+ System.IO.Path.Combine(parentDir, "SYNEBEX.db")
			+ ";Version=3;";
		/// <summary>
		/// Fires every 60 s; timer_elasped counts these ticks as minutes.
		/// </summary>
		private System.Timers.Timer timer;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The settings fields are static because the static WriteLog, Onboard and credential
		/// helpers read them; they hold their initial values until OnStart fills them.
		/// </summary>
		private static string SNMPType = "";
		private static string SNMPCommunity = "";
		private static string SNMPCommunity2 = "";
		private static string SNMPCommunity3 = "";
		private static string SNMPv3AuthenticationAlgorithm = "";
		private static string SNMPv3User = "";
		private static string SNMPv3User2 = "";
		private static string SNMPv3User3 = "";
		private static string SNMPv3Pass = "";
		private static string SNMPv3Pass2 = "";
		private static string SNMPv3Pass3 = "";
		/// <summary>
		/// DebugLog must be "1" for anything to be logged; DayLogging "0" selects one fixed file,
		/// and any other value selects the weekday files.
		/// </summary>
		private static string DebugLog = "";
		private static string DayLogging = "";
		/// <summary>
		/// Date of the last day-log write in yyy-MM-dd form, persisted in the ini so that a restart
		/// on the same day does not wipe that day's file.
		/// </summary>
		private static string LastDayLogDate = "";
		private static string TimeServerAddress = "";
		/// <summary>
		/// Only "1" enables trying the v1 communities after no v3 slot succeeded.
		/// </summary>
		private static string SNMPv1Fallback = "0";

		/// <summary>
		/// Mirrors the Win32 SYSTEMTIME layout field by field so it can be passed by reference to
		/// SetSystemTime; the constructor copies each DateTime component, with DayOfWeek 0 for
		/// Sunday.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SYSTEMTIME
		{
			public ushort Year;
			public ushort Month;
			public ushort DayOfWeek;
			public ushort Day;
			public ushort Hour;
			public ushort Minute;
			public ushort Second;
			public ushort Milliseconds;
			public SYSTEMTIME(DateTime dt)
			{
				Year = (ushort)dt.Year;
				Month = (ushort)dt.Month;
				DayOfWeek = (ushort)dt.DayOfWeek;
				Day = (ushort)dt.Day;
				Hour = (ushort)dt.Hour;
				Minute = (ushort)dt.Minute;
				Second = (ushort)dt.Second;
				Milliseconds = (ushort)dt.Millisecond;
			}
		}

		/// <summary>
		/// SetSystemTime expects UTC, which is why timer_elasped passes the UTC value from the NTP
		/// server rather than local time.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "SetSystemTime")]
		private static extern bool SetSystemTime(ref SYSTEMTIME time);
		/// <summary>
		/// SyncTimeMinutes is the number of timer ticks between syncs; MinuteCounter counts ticks
		/// since the last sync.
		/// </summary>
		private static int SyncTimeMinutes = 0;
		private static int MinuteCounter = 0;
		private static IniFile myIniFile;

		/// <summary>
		/// Wait before the single retry of a failed first SNMP read; overridden by the
		/// SNMPRetrySeconds setting.
		/// </summary>
		private static int RetrySeconds = 5;


		public Service1()
		{

			InitializeComponent();

			// Created here but started only by OnStart, and only when a time server address is
			// configured.
			timer = new System.Timers.Timer(60000); // 60 Sekunden (interval is in ms)
			timer.AutoReset = true;
			timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_elasped);

		}

		protected override void OnStart(string[] args)
		{
			try
			{
				// Settings are read in order inside one try. If a parse such as int.Parse on
				// SNMPRetrySeconds throws, the remaining settings keep their defaults and neither
				// the timer nor the SNTP listener is started; the error is logged only if DebugLog
				// had already been read as "1".
				myIniFile = new IniFile(myWorkDir + "NorsaFen.ini");
				SNMPType = myIniFile.IniReadValue("Settings", "SNMPType");
				SNMPCommunity = myIniFile.IniReadValue("Settings", "SNMPCommunity");
				SNMPCommunity2 = myIniFile.IniReadValue("Settings", "SNMPCommunity2", "");
				SNMPCommunity3 = myIniFile.IniReadValue("Settings", "SNMPCommunity3", "");
				SNMPv1Fallback = myIniFile.IniReadValue("Settings", "SNMPv1Fallback", "0");
				SNMPv3AuthenticationAlgorithm = myIniFile.IniReadValue("Settings", "SNMPv3AuthenticationAlgorithm");
				// Any value other than the three supported names, including an empty one, becomes
				// SHA1, so Onboard only needs to test for SHA256 and SHA512.
				if (SNMPv3AuthenticationAlgorithm != "SHA1" && SNMPv3AuthenticationAlgorithm != "SHA256" && SNMPv3AuthenticationAlgorithm != "SHA512")
				{
					SNMPv3AuthenticationAlgorithm = "SHA1";
				}
				SNMPv3User = myIniFile.IniReadValue("Settings", "SNMPv3User");
				SNMPv3User2 = myIniFile.IniReadValue("Settings", "SNMPv3User2", "");
				SNMPv3User3 = myIniFile.IniReadValue("Settings", "SNMPv3User3", "");
				SNMPv3Pass = myIniFile.IniReadValue("Settings", "SNMPv3Pass");
				// Stored passwords are hex-encoded ciphertext; DecryptS returns empty input
				// unchanged, so unused slots 2 and 3 stay empty and are dropped by AddSnmpV3Slot.
				SNMPv3Pass = DecryptS(SNMPv3Pass, "DECRYPTION_KEY_PLACEHOLDER");
				SNMPv3Pass2 = DecryptS(myIniFile.IniReadValue("Settings", "SNMPv3Pass2", ""), "DECRYPTION_KEY_PLACEHOLDER");
				SNMPv3Pass3 = DecryptS(myIniFile.IniReadValue("Settings", "SNMPv3Pass3", ""), "DECRYPTION_KEY_PLACEHOLDER");
				DebugLog = myIniFile.IniReadValue("Settings", "DebugLog", "1");
				DayLogging = myIniFile.IniReadValue("Settings", "EnableDayLog", "1");
				if (DayLogging == "1")
				{
					// Defaults to today's date when the key is absent, so the first start does not
					// delete an existing log for today's weekday.
					LastDayLogDate = myIniFile.IniReadValue("Settings", "LastDayLogDate", System.DateTime.Now.ToString("yyy-MM-dd"));
				}

				RetrySeconds = int.Parse(myIniFile.IniReadValue("Settings", "SNMPRetrySeconds", "5"));

				TimeServerAddress = myIniFile.IniReadValue("Settings", "TimeServerAddress");
				// For example, 15 means the clock is set on every 15th timer tick.
				SyncTimeMinutes = Convert.ToInt32(myIniFile.IniReadValue("Settings", "SyncTimeMinutes"));

				WriteLog("NorsaFen started.", true);
				WriteLog("Using SNMP " + SNMPType + ".");
				if (SNMPType == "v1")
				{
					WriteLog(" SNMP v1 Community: " + (string.IsNullOrEmpty(SNMPCommunity) ? "(none)" : "********"));
				}
				else
				{
					WriteLog(" SNMP v3 User: " + SNMPv3User);
					WriteLog(" SNMP v3 AuthenticationAlgorithm: " + SNMPv3AuthenticationAlgorithm);
					if (SNMPv1Fallback == "1")
					{
						WriteLog(" SNMP v1 fallback: " + SNMPv1Fallback);
					}
				}
				// Without a time server the timer is never started, but the NTP listener below is
				// still started.
				if (TimeServerAddress != "")
				{
					WriteLog("Syncing local time every " + SyncTimeMinutes.ToString() + " minutes with '" + TimeServerAddress + "'.");
					timer.Start();
				}
				else
				{
					WriteLog("Warning! No given time server address. This server might run out of time synchronization.");
				}

				// Not awaited: RunSntpServer runs synchronously only until its first await, so the
				// port bind happens here, and OnStart then returns while the listener loop
				// continues asynchronously.
				RunSntpServer();  // Start SNTP Server

                WriteLog("Listening to NTP requests ...");  // Listen

			}
			catch (Exception e)
			{
				WriteLog("Error starting NorsaFen: " + e.Message);
			}
		}

		/// <summary>
		/// Appends one timestamped line to a log under parentDir\Logs. With day logging the file is
		/// named by the English weekday, e.g. OnboardingService_Monday_DayLog.txt. The first write
		/// on a new date deletes that weekday's file before appending, so each weekday file holds
		/// only its latest day and the logs rotate over a week. Append failures go to Debug output
		/// only, so logging does not throw to callers.
		/// </summary>
		static void WriteLog(String Text, Boolean NewLineBefore = false)
		{
			if (DebugLog == "1")
			{
				String LogEntry = "";
				// The leading blank line separates service starts in the log.
				if (NewLineBefore) LogEntry = "\r\n";
				String LogfilePath = "";
				String LogFolder = Path.Combine(parentDir, "Logs");
				if (DayLogging == "0")
				{
					LogfilePath = Path.Combine(LogFolder, "OnboardingService_DebugLog.txt");
				}
				else
				{
					// en-US culture keeps the file names independent of the machine's locale.
					String TargetDate = DateTime.Now.ToString("dddd", new CultureInfo("en-US"));
					LogfilePath = Path.Combine(LogFolder, "OnboardingService_" + TargetDate + "_DayLog.txt");
					if (LastDayLogDate != DateTime.Now.ToString("yyy-MM-dd"))
					{
						// LastDayLogDate is updated before the delete, so the recursive WriteLog
						// on a delete error does not re-enter this branch.
						LastDayLogDate = DateTime.Now.ToString("yyy-MM-dd");
						myIniFile.IniWriteValue("Settings", "LastDayLogDate", LastDayLogDate);
						// Vorhandene Logdatei löschen, falls sie existiert
						if (File.Exists(LogfilePath))
						{
							try
							{
								File.Delete(LogfilePath);
							}
							catch (Exception e)
							{
								WriteLog("Error deleting logfile: " + e.Message);
							}
						}
					}
				}

				try
				{
					File.AppendAllText(LogfilePath, LogEntry + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + Text + "\r\n");
				}
				catch (Exception e)
				{
					Debug.WriteLine("Error appending logfile: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Configured credentials tagged with their slot number 1 to 3. The number is kept even
		/// when earlier slots are empty, so log messages refer to the ini key that was actually
		/// used.
		/// </summary>
		private sealed class SnmpV1CredentialSlot
		{
			public int SlotNo;
			public string Community;
		}

		private sealed class SnmpV3CredentialSlot
		{
			public int SlotNo;
			public string User;
			public string Password;
		}
		/// <summary>
		/// Decrypts in two stages. The hex text is decoded and RC4-decrypted with the given key,
		/// and the first 12 characters of that result become the key for the rest, which is again
		/// hex-decoded and RC4-decrypted. Null or empty input is returned as is. A first-stage
		/// result shorter than 12 characters makes Substring throw, which OnStart's catch reports.
		/// </summary>
		public static string DecryptS(string text, string password)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}
			text = RC4(FromHexDump(text), password);
			password = text.Substring(0, 12);
			return RC4(FromHexDump(text.Substring(12)), password);
		}

		/// <summary>
		/// RC4 over characters: it first builds the 256-entry permutation from the key, then
		/// combines each input character with the next keystream value through CryptXor. The key
		/// must not be empty, because j % key.Length would divide by zero. Keystream values are
		/// below 256, so only the low byte of each character is changed.
		/// </summary>
		public static string RC4(string input, string key)
		{
			StringBuilder builder = new StringBuilder();
			int num3;
			int num4 = 0;
			int[] numArray = new int[0x100];
			for (int i = 0; i < 0x100; i++)
			{
				numArray[i] = i;
			}
			for (int j = 0; j < 0x100; j++)
			{
				num4 = (key[j % key.Length] + numArray[j] + num4) % 0x100;
				num3 = numArray[j];
				numArray[j] = numArray[num4];
				numArray[num4] = num3;
			}
			num4 = 0;
			int index = 0;
			for (int i = 0; i < input.Length; i++)
			{
				index = (index + 1) % 0x100;
				num4 = (numArray[index] + num4) % 0x100;
				num3 = numArray[index];
				numArray[index] = numArray[num4];
				numArray[num4] = num3;
				int num6 = numArray[(numArray[index] + numArray[num4]) % 0x100];
				builder.Append((char)CryptXor(input[i], num6));
			}
			return builder.ToString();
		}
		/// <summary>
		/// Returns X1 unchanged when the two values are equal, otherwise their bitwise XOR; for
		/// example 65 and 65 give 65, and 65 and 3 give 66.
		/// </summary>
		public static int CryptXor(int X1, int X2)
		{
			if (X1 == X2)
			{
				return X1;
			}
			return (X1 ^ X2);
		}
		/// <summary>
		/// Writes each character as its code in uppercase hex with at least two digits, e.g. "AB"
		/// becomes "4142"; characters above 255 produce more than two digits.
		/// </summary>
		public static string ToHexDump(string str)
		{
			StringBuilder builder = new StringBuilder();
			string str2 = str;
			for (int i = 0; i < str2.Length; i++)
			{
				char ch = str2[i];
				builder.Append(Convert.ToInt32(ch).ToString("X2"));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reads the string as consecutive two-digit hex pairs and turns each pair into one
		/// character, e.g. "4142" becomes "AB"; an odd trailing digit is ignored and a non-hex pair
		/// throws FormatException.
		/// </summary>
		public static string FromHexDump(string hexString)
		{
			StringBuilder builder = new StringBuilder();
			byte[] buffer = new byte[hexString.Length / 2];
			for (int i = 0; i < buffer.Length; i++)
			{
				builder.Append((char)Convert.ToInt32(hexString.Substring(i * 2, 2), 0x10));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Collects the non-blank communities in slot order 1, 2, 3, trimmed; the list is empty
		/// when none is set.
		/// </summary>
		private static List<SnmpV1CredentialSlot> GetSnmpV1CredentialSlots()
		{
			var slots = new List<SnmpV1CredentialSlot>();
			AddSnmpV1Slot(slots, 1, SNMPCommunity);
			AddSnmpV1Slot(slots, 2, SNMPCommunity2);
			AddSnmpV1Slot(slots, 3, SNMPCommunity3);
			return slots;
		}

		private static void AddSnmpV1Slot(List<SnmpV1CredentialSlot> slots, int slotNo, string community)
		{
			community = (community ?? "").Trim();
			if (community == "")
			{
				return;
			}

			slots.Add(new SnmpV1CredentialSlot
			{
				SlotNo = slotNo,
				Community = community
			});
		}

		private static List<SnmpV3CredentialSlot> GetSnmpV3CredentialSlots()
		{
			var slots = new List<SnmpV3CredentialSlot>();
			AddSnmpV3Slot(slots, 1, SNMPv3User, SNMPv3Pass);
			AddSnmpV3Slot(slots, 2, SNMPv3User2, SNMPv3Pass2);
			AddSnmpV3Slot(slots, 3, SNMPv3User3, SNMPv3Pass3);
			return slots;
		}

		/// <summary>
		/// A slot with neither user nor password is dropped silently, and one with only one of the
		/// two is logged and dropped, so every returned slot has both values.
		/// </summary>
		private static void AddSnmpV3Slot(List<SnmpV3CredentialSlot> slots, int slotNo, string user, string password)
		{
			user = (user ?? "").Trim();
			password = (password ?? "").Trim();
			if (user == "" && password == "")
			{
				return;
			}

			if (user == "" || password == "")
			{
				WriteLog(string.Format("SNMPv3 credential slot {0} is incomplete (user/password) and will be skipped.", slotNo));
				return;
			}

			slots.Add(new SnmpV3CredentialSlot
			{
				SlotNo = slotNo,
				User = user,
				Password = password
			});
		}

		/// <summary>
		/// Decides whether a failed v3 read gets one more attempt. A null result or the code
		/// "no-response" retries, and "auth-failed" does not. Otherwise the detail text is searched
		/// with timeout-like phrases first, so a detail that mentions both "timeout" and "auth"
		/// still retries.
		/// </summary>
		private static bool ShouldRetrySnmpV3(Snmp.SnmpResult snmpResult)
		{
			if (snmpResult == null)
			{
				return true;
			}

			var errorCode = (snmpResult.errorCode ?? "").Trim();
			if (string.Equals(errorCode, "no-response", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (string.Equals(errorCode, "auth-failed", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			var details = snmpResult.errorDetail ?? string.Empty;
			if (details.IndexOf("discovery failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("no response", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("socket timeout", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			if (details.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("digest", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("privacy", StringComparison.OrdinalIgnoreCase) >= 0 ||
				details.IndexOf("security report", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return false;
			}

			// Unknown/other SNMP errors remain eligible for one immediate retry.
			return true;
		}
        /// <summary>
        /// Probes the given address over SNMP and records an answering device in the database. The
        /// v3 slots are tried in order, and the first one whose host-name, domain, description and
        /// serial reads all succeed wins. The v1 communities are tried when SNMPType is "v1", or
        /// when fallback is "1" and no v3 slot succeeded. Each slot's first read is retried once
        /// after RetrySeconds. Every exception is caught here because an async void method has no
        /// caller to receive it.
        /// </summary>
        private static async void Onboard(String IP)
		{
			try
			{
				SNMPfunctions MySNMP = new SNMPfunctions();
				String TargetOID = "";
				String TargetFQDN = "";
				String Domain = "";
				String FQDN = "";
				String DN = "";
				String SN = "";
				// IsSelnevel becomes true only when a slot delivered its values; it stops the
				// remaining slots, skips v1 fallback and gates the database step.
				bool IsSelnevel = false;
				bool v3failed = false;

				if (SNMPType == "v3")
				{
					Snmp MySnmp = new Snmp();
					var v3Slots = GetSnmpV3CredentialSlots();
					if (v3Slots.Count == 0)
					{
						WriteLog("SNMPv3 selected but no valid credential slot is configured.");
					}

					foreach (var slot in v3Slots)
					{
						v3failed = false;
						WriteLog(string.Format("Trying SNMPv3 credential slot {0} (user '{1}').", slot.SlotNo, slot.User));

						SnmpConfig MyConfig = new SnmpConfig();
						MyConfig.Version = 3;
						MyConfig.User = slot.User;
						MyConfig.AuthenticationSecretPW = slot.Password;
						// The same secret is used for authentication and for AES128 privacy.
						MyConfig.PrivacySecretPW = slot.Password;
						if (SNMPv3AuthenticationAlgorithm == "SHA256")
						{
							MyConfig.AuthenticationAlgo = Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.AuthenticationHashAlgorithm.SHA256;
						}
						else if (SNMPv3AuthenticationAlgorithm == "SHA512")
						{
							MyConfig.AuthenticationAlgo = Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.AuthenticationHashAlgorithm.SHA512;
						}
						else
						{
							MyConfig.AuthenticationAlgo = Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.AuthenticationHashAlgorithm.SHA1;
						}
						MyConfig.PrivacyAlgo = Selnevel.PelneNex.Protocol.Snmp.Smop.SnmpV3Parameters.PrivacyAlgorithm.AES128;

						Snmp.SnmpResult snmpResult = MySnmp.getSnmpV3(IP, "1.3.6.1.4.1.1602.1.3.3.1.1.2.1.1." + IP, MyConfig);
						FQDN = snmpResult.value;
						if (!snmpResult.success)
						{
							if (ShouldRetrySnmpV3(snmpResult))
							{
								WriteLog(string.Format("SNMPv3 slot {0} no response. Trying second attempt in {1} seconds.", slot.SlotNo, RetrySeconds));
								// Task.Delay returns control to the listener during the wait
								// instead of blocking it.
								await Task.Delay(RetrySeconds * 1000);
								snmpResult = MySnmp.getSnmpV3(IP, "1.3.6.1.4.1.1602.1.3.3.1.1.2.1.1." + IP, MyConfig);
								FQDN = snmpResult.value;
							}
							else
							{
								WriteLog(string.Format("SNMPv3 slot {0} auth/security failure. Skipping retry.", slot.SlotNo));
							}
						}

						// After the optional retry, a slot that still fails is logged and the loop
						// moves on to the next slot.
						if (!snmpResult.success)
						{
							WriteLog(string.Format("SNMPv3 slot {0} failed: {1}", slot.SlotNo, snmpResult.errorDetail));
						}
						else
						{
							// The other three reads are not retried. Any failure sets v3failed,
							// which moves the loop to the next slot, and values already read may
							// be overwritten by later slots.
							snmpResult = MySnmp.getSnmpV3(IP, "1.3.6.1.4.1.1602.1.3.3.1.12.3.1.3.1", MyConfig);
							if (snmpResult.success)
							{
								Domain = snmpResult.value;
							}
							else
							{
								WriteLog(string.Format("SNMPv3 slot {0} error reading domain: {1}", slot.SlotNo, snmpResult.errorDetail));
								v3failed = true;
							}

							snmpResult = MySnmp.getSnmpV3(IP, "1.3.6.1.2.1.1.1.0", MyConfig);
							if (snmpResult.success)
							{
								DN = snmpResult.value;
							}
							else
							{
								WriteLog(string.Format("SNMPv3 slot {0} error reading DN: {1}", slot.SlotNo, snmpResult.errorDetail));
								v3failed = true;
							}

							snmpResult = MySnmp.getSnmpV3(IP, "1.3.6.1.4.1.1602.1.2.1.4.0", MyConfig);
							if (snmpResult.success)
							{
								SN = snmpResult.value;
								// A serial longer than 10 characters is replaced with an empty
								// string, which later also disables the delete-by-serial step.
								if (snmpResult.value.Length > 10)
								{
									SN = "";
								}
							}
							else
							{
								WriteLog(string.Format("SNMPv3 slot {0} error reading serial number: {1}", slot.SlotNo, snmpResult.errorDetail));
								v3failed = true;
							}

							if (!v3failed)
							{
								IsSelnevel = true;
								break;
							}
						}
					}

					if (!IsSelnevel)
					{
						WriteLog("SNMPv3 failed for all configured credential slots.");
						WriteLog("Check SNMP v3 username, password, and algorithm.");
					}
				}
				// Also runs when fallback is "1" and SNMPType is neither "v1" nor "v3", because
				// IsSelnevel is still false in that case.
				if (SNMPType == "v1" || (!IsSelnevel && SNMPv1Fallback == "1"))
				{
					var v1Slots = GetSnmpV1CredentialSlots();
					if (v1Slots.Count == 0)
					{
						WriteLog("SNMPv1 selected/fallback enabled but no community is configured.");
					}

					foreach (var slot in v1Slots)
					{
						WriteLog(string.Format("Trying SNMPv1 credential slot {0}.", slot.SlotNo));
						FQDN = MySNMP.V1read(IP, slot.Community, "1.3.6.1.4.1.1602.1.3.3.1.1.2.1.1." + IP).ToString();
						// V1read's text counts as failed when it contains "error" in any letter
						// case or is empty; only this first read is checked this way.
						if (FQDN.IndexOf("error", StringComparison.OrdinalIgnoreCase) > -1 || FQDN == "")
						{
							WriteLog(string.Format("SNMPv1 slot {0} error. Trying second attempt in {1} seconds.", slot.SlotNo, RetrySeconds));
							await Task.Delay(RetrySeconds * 1000);
							FQDN = MySNMP.V1read(IP, slot.Community, "1.3.6.1.4.1.1602.1.3.3.1.1.2.1.1." + IP).ToString();
						}
						if (FQDN.IndexOf("error", StringComparison.OrdinalIgnoreCase) > -1 || FQDN == "")
						{
							WriteLog(string.Format("SNMPv1 slot {0} failed.", slot.SlotNo));
						}
						else
						{
							// Domain, description and serial are not checked on v1, so they can
							// hold error text; the serial check before the deletion screens for
							// that.
							Domain = MySNMP.V1read(IP, slot.Community, "1.3.6.1.4.1.1602.1.3.3.1.12.3.1.3.1").ToString();
							DN = MySNMP.V1read(IP, slot.Community, "1.3.6.1.2.1.1.1.0").ToString();
							SN = MySNMP.V1read(IP, slot.Community, "1.3.6.1.4.1.1602.1.2.1.4.0").ToString();
							IsSelnevel = true;
							break;
						}
					}

					if (!IsSelnevel)
					{
						WriteLog("SNMPv1 failed for all configured credential slots. Please check ports and if SNMPv1 is active.");
					}
				}

				if (IsSelnevel)
				{
					TargetOID = FQDN;
					// For example, host name "dev01" and domain "example.local" give
					// "dev01.example.local", the CommonName used for both lookup and insert.
					TargetFQDN = TargetOID + "." + Domain;
					WriteLog("Found Selnevel Device '" + DN + "', IP=" + IP + ", SN=" + SN + ", FQDN=" + TargetFQDN);
					String SQL = "SELECT COUNT(*) FROM LCMDevices WHERE CommonName = @CommonName;";
					SQLiteConnection conn = new SQLiteConnection(connectionString);
					SQLiteCommand cmd = null;
					int count = 0;
					try
					{
						conn.Open();
						cmd = new SQLiteCommand(SQL, conn);
						cmd.Parameters.AddWithValue("@CommonName", TargetFQDN);
						// If the query throws, count stays 0, so the insert branch below can still
						// run.
						count = Convert.ToInt32(cmd.ExecuteScalar());
					}
					catch (Exception e)
					{
						WriteLog("Error: " + e.Message);
					}
					finally
					{
						if (cmd != null)
						{
							cmd.Dispose();
						}
						if (conn != null)
						{
							conn.Close();
						}
					}


					// Auto-onboarding options come from a separate ini file in parentDir, read
					// through the four-argument IniReadValue overload; each flag defaults to "0".
					String AutoOnboarding = myIniFile.IniReadValue(Path.Combine(parentDir, "SYNEBEX_Service.ini"), "AutoOnboarding", "UseAutoOnboarding", "0");
					if (count == 0 && AutoOnboarding == "1")
					{
						String OnboardingCommandFile = myIniFile.IniReadValue(Path.Combine(parentDir, "SYNEBEX_Service.ini"), "AutoOnboarding", "OnboardingCommandFile", "");
						String UseIPForHostname = myIniFile.IniReadValue(Path.Combine(parentDir, "SYNEBEX_Service.ini"), "AutoOnboarding", "UseIPForHostname", "0");

						// Auto is set to 1 for rows created here; HostName is the FQDN unless
						// UseIPForHostname is "1".
						SQL = "INSERT INTO LCMDevices (HostName,CommonName,CommandFile,SerialNumber,Auto) VALUES";
						SQL = SQL + " (@HostName,@CommonName,@CommandFile,@SerialNumber,1)";
						String HostName = TargetFQDN;
						if (UseIPForHostname == "1")
						{
							HostName = IP;
						}
						try
						{
							conn.Open();
							cmd = new SQLiteCommand(SQL, conn);
							cmd.Parameters.AddWithValue("@HostName", HostName);
							cmd.Parameters.AddWithValue("@CommonName", TargetFQDN);
							cmd.Parameters.AddWithValue("@CommandFile", OnboardingCommandFile);
							cmd.Parameters.AddWithValue("@SerialNumber", SN);
							// result > 0 means the row was inserted; only then are live onboarding
							// and the hostname-change cleanup considered.
							int result = cmd.ExecuteNonQuery();
							conn.Close();
							if (result > 0)
							{
								WriteLog("Added device '" + TargetFQDN + "' to the database.");

								// Live Onboarding starten
								if (myIniFile.IniReadValue(Path.Combine(parentDir, "SYNEBEX_Service.ini"), "AutoOnboarding", "LiveOnboarding", "0") == "1")
								{
									// Runs before the cleanup below, whatever that cleanup's
									// outcome.
									TryLiveOnboarding();
								}
								// Alter Device anhand SN löschen, falls Hostnamen-Änderung
								if (myIniFile.IniReadValue(Path.Combine(parentDir, "SYNEBEX_Service.ini"), "AutoOnboarding", "DeleteAfterHostnameChange", "0") == "1"
									&& !string.IsNullOrWhiteSpace(SN) && SN.IndexOf("error", StringComparison.OrdinalIgnoreCase) == -1)
								{
									WriteLog("Checking hostname change for SN '" + SN + "' ...");
									// Removes rows with this serial under any other CommonName, so
									// a device that reports a new name keeps only the row just
									// inserted.
									SQL = "DELETE FROM LCMDevices WHERE SerialNumber = @SerialNumber and CommonName <> @CommonName;";
									try
									{
										conn.Open();
										cmd = new SQLiteCommand(SQL, conn);
										cmd.Parameters.AddWithValue("@SerialNumber", SN);
										cmd.Parameters.AddWithValue("@CommonName", TargetFQDN);
										result = cmd.ExecuteNonQuery();
										conn.Close();
										if (result > 0)
										{
											WriteLog("Deleted old device with SN '" + SN + "' due to a detected hostname change.");
										}
										else
										{
											WriteLog("No detected hostname change.");
										}
									}
									catch (Exception e)
									{
										WriteLog("Error: " + e.Message);
									}
									finally
									{
										if (cmd != null)
										{
											cmd.Dispose();
										}
										if (conn != null)
										{
											conn.Close();
										}
									}
								}
							}
						}
						catch (Exception e)
						{
							WriteLog("Error: " + e.Message);
						}
						finally
						{
							if (cmd != null)
							{
								cmd.Dispose();
							}
							if (conn != null)
							{
								conn.Close();
							}
						}
					}
					else
					{
						WriteLog("Device '" + TargetFQDN + "' just exits.");
					}
				}
			}
			catch (Exception e)
			{
				WriteLog("Error in onboarding: " + e.Message);
			}
		}

		/// <summary>
		/// Starts the scheduled task only when no process of that name is running and the task is
		/// in the Ready state. Running, Disabled and Unknown (not found) are only logged, and other
		/// states such as Queued produce no message.
		/// </summary>
		private static void TryLiveOnboarding()
		{
			WriteLog("LiveOnboarding enabled:");
			WriteLog("Trying to invoke scheduled task for SYNEBEX service...");
			// Überprüfen, ob der Prozess oder Task läuft oder gestoppt ist
			String taskName = "SYNEBEX-Service";
			if (!IsProcessRunning("SYNEBEX_Service"))
			{
				var taskState = GetTaskState(taskName);
				if (taskState == Microsoft.Win32.TaskScheduler.TaskState.Ready)
				{
					StartTask(taskName);
					WriteLog("LiveOnboarding started successfully.");
				}
				else if (taskState == Microsoft.Win32.TaskScheduler.TaskState.Running)
				{
					WriteLog("Nothing to invoke. The SYNEBEX service is just running.");
				}
				else if (taskState == Microsoft.Win32.TaskScheduler.TaskState.Disabled)
				{
					WriteLog("Invoke error: The SYNEBEX service is disabled in scheduled tasks.");
				}
				else if (taskState == Microsoft.Win32.TaskScheduler.TaskState.Unknown)
				{
					WriteLog("Invoke error: The SYNEBEX service is not installed as a scheduled task.");
				}
			}
		}

		/// <summary>
		/// Compares process names case-insensitively; Process.ProcessName carries no .exe
		/// extension.
		/// </summary>
		private static bool IsProcessRunning(string processName)
		{
			return Process.GetProcesses().Any(p => p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
		}
		/// <summary>
		/// Searches all task folders; a task that is not found maps to Unknown, which
		/// TryLiveOnboarding reports as not installed.
		/// </summary>
		private static TaskState GetTaskState(string taskName)
		{
			using (TaskService ts = new TaskService())
			{
				Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(taskName, true);
				if (task != null)
				{
					return task.State; // Status (z. B. Running, Ready, etc.)
				}
				else
				{
					return TaskState.Unknown; // Task nicht gefunden
				}
			}
		}
		private static void StartTask(string taskName)
		{
			using (TaskService ts = new TaskService())
			{
				Microsoft.Win32.TaskScheduler.Task task = ts.GetTask(taskName);
				if (task != null)
				{
					task.Run();
				}
				else
				{
					Console.WriteLine($"Der geplante Task '{taskName}' wurde nicht gefunden.");
				}
			}
		}

		/// <summary>
		/// Listens on UDP 123 for as long as the service runs. Each request's buffer is handed to
		/// NtpServerPacket, and the first 48 bytes of its output, the fixed NTP header size, are
		/// sent back before the sender is onboarded. Any exception disposes the client, waits 5 s
		/// and binds the port again, so a port held elsewhere leads to repeated retries.
		/// </summary>
		private static async Task RunSntpServer()
        {
            while (true)
            {
                try
                {
                    using (UdpClient server = new UdpClient(123))
                    {
                        WriteLog("NTP Server started on port 123.");

                        while (true)
                        {
                            UdpReceiveResult request = await server.ReceiveAsync();
                            NtpServerPacket response = new NtpServerPacket(request.Buffer);
                            await server.SendAsync(response.Bytes, 48, request.RemoteEndPoint);
                            // Onboard is not awaited. It runs on this loop's path until its own
                            // first await, so the synchronous SNMP reads delay the next receive,
                            // and a probe without retries runs entirely before the loop continues.
                            // Each request from the same address starts a new probe.
                            WriteLog($"Responded to {request.RemoteEndPoint.Address} with {response.UTCTime.ToLocalTime()}");
                            // HERE'S TO ONBOARD!
                            Onboard(request.RemoteEndPoint.Address.ToString());
                        }
                    }
                }
                catch (SocketException se)
                {
                    WriteLog("Socket error: " + se.Message + ". Restarting NTP server in 5 seconds...");
                    await Task.Delay(5000);  // Wartezeit bei einem Fehler
                }
                catch (Exception ex)
                {
                    WriteLog("Unexpected error: " + ex.Message + ". Restarting in 5 seconds...");
                    await Task.Delay(5000);
                }
            }
        }


		/// <summary>
		/// Counts 60 s ticks and syncs once the count reaches SyncTimeMinutes; with 15 the clock is
		/// set on ticks 15, 30 and 45, and with 0 every tick syncs. The counter is reset before the
		/// NTP query, so after a failed query the next attempt waits a full interval.
		/// </summary>
		private void timer_elasped(object sender, ElapsedEventArgs e)
		{
			//  Time synctimer starts
			try
			{
				MinuteCounter++;
				if (MinuteCounter >= SyncTimeMinutes)
				{
					MinuteCounter = 0;
					NtpConnection Connection = new NtpConnection(TimeServerAddress);
					DateTime utcDateTime = Connection.GetUtc();
					WriteLog("Syncronizing time with '" + TimeServerAddress + "' ...");
					SYSTEMTIME updatedTime = new SYSTEMTIME(utcDateTime);
					SetSystemTime(ref updatedTime); // call unmanaged code
					WriteLog("System time updated to: " + utcDateTime.ToLocalTime().ToString());
				}
			}
			catch (Exception ex)
			{
				WriteLog("Error in sync timer: " + ex.Message);
			}
		}

		/// <summary>
		/// Persists LastDayLogDate so that the next start on the same day keeps appending to
		/// today's weekday file instead of deleting it.
		/// </summary>
		protected override void OnStop()
		{
			if (timer != null)
			{
				timer.Stop();
				myIniFile.IniWriteValue("Settings", "LastDayLogDate", LastDayLogDate);
				WriteLog("NorsaFen stopped.");
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Only sets the service name; no components are added, so components stays null and
		/// Dispose only calls the base implementation.
		/// </summary>
		private void InitializeComponent()
		{
			ServiceName = "NorsaFen";
		}
	}
}
