/*
 * Holds process-wide state and helpers. Settings and encrypted credentials are read from WS2.ini
 * in the application folder, while results go through WriteResult into an INI section named after
 * the current IP. IniFile wraps the Win32 profile-string calls, and each settings getter opens a
 * new instance, so every call rereads the file from disk. Stored passwords are hex text that
 * DecryptS unwraps with two RC4 passes, keyed from PL(). The other methods search text
 * case-insensitively to pull values out of HTML, and format numbers, dates and certificate names.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Playwright;

namespace WS2
{
	public static class Globals
	{
		public static String ResultFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WS2Result.ini");
		public static bool PopupMessage = false;
		public static bool ReenableIPPSPrinting = false;
		public static String SelnevelPlatform;
		public static bool IsPlatform305 = false;
		public static String iRType;
		public static String LastMessage = "";
		public static String ProcessNumber = "";
		public static String HTTPStartCall = "";
		public static String StartPort = "";
		public static bool KeepLogs = false;
		public static bool UseOnlySelnevelPorts = false;
		public static String SerialNumber = "";
		public static bool RebootAfterActivation = true;
		public static int RequestedLoginMethod = 0;
		public static int LoginMethod = 0;
		public static bool JSAlert = false;				// to avoid continous loop alerts
		public static bool Alert404 = false;			// to avoid continous loop alerts
		public static bool Alert401 = false;			// to avoid continous loop alerts
		/// <summary>
		/// Starts at 1, but GetLogging returns 0 when the setting is missing or not numeric.
		/// </summary>
		public static int Logging = 1; 
		
		/// <summary>
		/// Before the first call, myIniFile must be assigned and IP set, because the value is
		/// written under a section named by IP with SetCommand as its key. LastMessage is updated
		/// first, so it holds the text even if the write fails.
		/// </summary>
		public static void WriteResult(string SetCommand, String Text)
		{
			WS2.Globals.LastMessage = Text; 
			// Write Result to WS2Result.ini
			myIniFile.IniWriteValue(WS2.Globals.IP, SetCommand, Text);
			WS2.Logger.Log(Text);
		}

		public static String HTTPCall;
		public static String IP;
		public static IniFile myIniFile;
		/// <summary>
		/// startAt is 1-based, and values below 1 are treated as 1. Both markers are matched
		/// case-insensitively, and the end marker is searched only after the start marker. For
		/// example, "A=[x]" with "[" and "]" gives "x". Without either marker the result is "".
		/// </summary>
		public static string GetStringBetween(string content, string cutFrom, string cutTo, int startAt = 1)
		{
			int cutFromLen = cutFrom.Length;
			int startPos = content.ToLowerInvariant().IndexOf(cutFrom.ToLowerInvariant(), Math.Max(startAt - 1, 0));
			if (startPos >= 0)
			{
				startPos += cutFromLen;
				int stopPos = content.ToLowerInvariant().IndexOf(cutTo.ToLowerInvariant(), startPos);
				if (stopPos >= 0)
				{
					string res = content.Substring(startPos, stopPos - startPos);
					return res;
				}
			}
			return "";
		}
		
		/// <summary>
		/// The key id after the "(" at openPos: the text up to the next "," or ")", e.g. "12" from
		/// "(12,". With neither after it, the one character after the "(".
		/// </summary>
		public static string KeyIdAfter(string content, int openPos)
		{
			int keyEnd = content.IndexOfAny(new[] { ',', ')' }, openPos + 1);
			return keyEnd > openPos ? content.Substring(openPos + 1, keyEnd - openPos - 1).Trim() : content.Substring(openPos + 1, 1);
		}
		
		/// <summary>
		/// Keeps the text before the first dot, then appends "_" and the date as six digits (two
		/// each for year, month and day). The result is cut to 24 characters, so a long host part
		/// loses the date suffix first. For example, "printer01.lan" becomes "printer01_" plus six
		/// digits, which is 16 characters.
		/// </summary>
		public static String CreateCertName(String CertName)
		{
			int n = CertName.IndexOf(".");
			string CNCore;
			if (n >= 0)
			{
				CNCore = CertName.Substring(0, n);
			}
			else
			{
				CNCore = CertName;
			}
			DateTime now = DateTime.Now;
			CNCore = CNCore + "_" + (now.Year % 100).ToString("00") + now.Month.ToString("00") + now.Day.ToString("00");
			if (CNCore.Length > 24)
			{
				CNCore = CNCore.Substring(0, 24);
			}
			return CNCore;
		}

		public static String GetDummy()
		{
			// Milliseconds since local midnight, so the value restarts near zero each day.
			return ((long)DateTime.Now.TimeOfDay.TotalMilliseconds).ToString();
		}
		public static String PL()
		{
			// Builds the key used by GetPassword: it hex-decodes a constant and runs RC4 over it
			// with a one-character key.
			return RC4(FromHexDump("PL_KEY_HEX_PLACEHOLDER"), "x");
		}
		public static string GetPassword(String PWName)
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String PasswordEncrypted = ini.IniReadValue("Credentials", PWName);
			// An empty or missing entry is returned unchanged by DecryptS, so the caller gets "".
			String PassWord = DecryptS(PasswordEncrypted, PL());
			return PassWord;
		}

		public static String CertificateBasePath()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String CertificateBasePath = ini.IniReadValue("Settings", "CertificateBasePath");
			return CertificateBasePath;
		}

		public static bool GetKeepLogs()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String KeepLogs = ini.IniReadValue("Settings", "KeepLogs");
			if (KeepLogs == "1") {return true;}
			return false;
		}
		public static bool GetUseOnlySelnevelPorts()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String UseOnlySelnevelPorts = ini.IniReadValue("Settings", "UseOnlySelnevelPorts");
			if (UseOnlySelnevelPorts == "1") {return true;}
			return false;
		}
		public static string GetUseChromiumHeadless() {
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			string v = ini.IniReadValue("Settings", "UseChromiumHeadless").Trim();
			// Three states: "0" or "1" when the setting is explicit, and "" when it is absent or
			// anything else.
			if (v == "0" || v == "1") return v;
			return "";
		}
		public static string GetChromiumHeadlessPath() {
			string appDir = AppContext.BaseDirectory;
			IniFile ini = new IniFile(System.IO.Path.Combine(appDir, "WS2" + ".ini"));
			string custom = ini.IniReadValue("Settings", "ChromiumHeadlessPath", 1024).Trim();
			if (custom.Length > 0) {
				// A relative custom path is resolved against the application folder. If the file
				// is missing, the result is null and the default folders are not searched.
				if (!System.IO.Path.IsPathRooted(custom)) custom = System.IO.Path.Combine(appDir, custom);
				return System.IO.File.Exists(custom) ? custom : null;
			}
			string[] roots = new string[]{
				System.IO.Path.Combine(appDir, ".playwright"),
				System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ms-playwright")
			};
			foreach (string root in roots) {
				if (!System.IO.Directory.Exists(root)) continue;
				// Candidate folders are sorted by the number after their last '-', so "-12" is
				// tried before "-9". A suffix that is not numeric sorts as 0. Each folder offers
				// two exe locations, and the first one that exists wins.
				string found = System.IO.Directory.GetDirectories(root, "chromium_headless_shell-*")
					.OrderByDescending(d => { int n; return int.TryParse(d.Substring(d.LastIndexOf('-') + 1), out n) ? n : 0; })
					.SelectMany(d => new string[]{
						System.IO.Path.Combine(d, "chrome-headless-shell.exe"),
						System.IO.Path.Combine(d, "chrome-headless-shell-win64", "chrome-headless-shell.exe")
					})
					.FirstOrDefault(File.Exists);
				if (found != null) return found;
			}
			return null;
		}
		public static bool GetRebootAfterActivation()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String RebootAfterActivation = ini.IniReadValue("Settings", "RebootAfterActivation");
			// Only an explicit "0" disables the reboot, so a missing key keeps the default of
			// true.
			if (RebootAfterActivation == "0") {return false;}
			return true;
		}

		public static int GetLogging()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			int Logging = 0;
			Int32.TryParse(ini.IniReadValue("Settings", "Logging"), out Logging);
			return Logging;
		}
		
		public static int GetFirstPageTimeout()
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			int FirstPageTimeout = 0;
			Int32.TryParse(ini.IniReadValue("Settings", "FirstPageTimeout"), out FirstPageTimeout);
			// A missing, zero or non-numeric value falls back to 15 seconds. The result is in
			// milliseconds, for example 15 gives 15000.
			if (FirstPageTimeout == 0) {FirstPageTimeout = 15;}
			return FirstPageTimeout*1000;
		}
		
		public static string GetUser(String UNName)
		{
			IniFile ini = new IniFile(System.IO.Path.Combine(AppContext.BaseDirectory, "WS2" + ".ini"));
			String UserName = ini.IniReadValue("Credentials", UNName);
			return UserName;
		}
		
		public static string DecryptS(String text, String password)
		{
			if (string.IsNullOrEmpty(text)) {return text;}
			// The first pass turns the hex back into text. Its first 12 characters become the key
			// for the second pass over the hex-decoded remainder. The decrypted text must be at
			// least 12 characters long, or Substring throws outside any catch.
			String xtxt = RC4(FromHexDump(text), password);
			String newpass = xtxt.Substring(0,12);
			String res = FromHexDump(xtxt.Substring(12));
			return RC4(res, newpass);
		}
		
		public static string RC4(string input, string key)
		{
			try
			{
				StringBuilder result = new StringBuilder();
				int x, y, z;
				int[] s = new int[256];
				for (x = 0; x < 256; x++)
				{
					s[x] = x;
				}
				int j = 0;
				for (int i = 0; i < 256; i++)
				{
					// Key scheduling: each key character is used as its numeric value and wraps
					// around the key. An empty key makes this modulo throw, and the catch then
					// returns the input unchanged.
					j = (key[i % key.Length] + s[i] + j) % 256;
					x = s[i];
					s[i] = s[j];
					s[j] = x;
				}
				y = 0;
				z = 0;
				for (int i = 0; i < input.Length; i++)
				{
					z = (z + 1) % 256;
					y = (s[z] + y) % 256;
					x = s[z];
					s[z] = s[y];
					s[y] = x;
					// Each output character is the input character combined with the next
					// keystream byte, so the same call with the same key reverses itself.
					result.Append((char)CryptXor(input[i], s[(s[z] + s[y]) % 256]));
				}
				return result.ToString();
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return input;
			}
		}

		public static int CryptXor(int X1, int X2)
		{
			if (X1 == X2)
			{
				return X1;
			}
			return X1 ^ X2;
		}
		public static string ToHexDump(string str)
		{
			StringBuilder hexX = new StringBuilder();
			String txt = str;
			// Each character becomes two uppercase hex digits, for example "A" gives "41". The
			// two-digit round trip with FromHexDump holds only for characters below 256.
			foreach (char c in txt)
			{
				hexX.Append(Convert.ToInt32(c).ToString("X2"));
			}
			return hexX.ToString();
		}
		
		public static string FromHexDump(string hexString)
		{
			try
			{
				StringBuilder result = new StringBuilder();
				// B is used only for its length, so an odd trailing hex digit is ignored. A
				// non-hex pair throws, and the catch returns the original string.
				byte[] B = new byte[hexString.Length / 2];
				for (int i=0; i<B.Length; i++)
				{
					result.Append((char)Convert.ToInt32(hexString.Substring(i*2, 2), 16));
				}
				return result.ToString();
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				return hexString;
			}
		}
		public static string GetLexmarkSelectedOption(String HTM, String ID)
		{
			// Searches the HTML from the element with this id up to the next closing select tag.
			// In that range it finds the first "selected=" and takes the last "value=" before it.
			// For example, <option value="2" selected> gives "2": the slice stops one character
			// early to drop the space, and the quotes are then removed.
			int idPos = HTM.IndexOf("id=\"" + ID + "\"", StringComparison.OrdinalIgnoreCase);
			if (idPos >= 0)
			{
				int endSelect = HTM.IndexOf("</select>", idPos, StringComparison.OrdinalIgnoreCase);
				if (endSelect > idPos)
				{
					string selBlock = HTM.Substring(idPos, endSelect - idPos);
					int selPos = selBlock.IndexOf("selected=", StringComparison.OrdinalIgnoreCase);
					if (selPos >= 0)
					{
						int bPos = selBlock.LastIndexOf("value=", selPos, StringComparison.OrdinalIgnoreCase);
						if (bPos >= 0)
						{
							bPos += 6;
							return selBlock.Substring(bPos, selPos - bPos - 1).Replace("\"", "").Trim();
						}
					}
				}
			}
			return "";
		}
		public static int ValInt(string s)
		{
			// Reads only leading digits after optional whitespace: "42abc" gives 42, while null or
			// "abc" gives 0. A run of digits too large for int makes int.Parse throw.
			Match match = Regex.Match(s ?? "", @"^\s*(\d+)");
			return match.Success ? int.Parse(match.Groups[1].Value) : 0;
		}
		public static string ConvertXToIntDate(string XDate, string Seperator = "-")
		{
			try
			{
				// Parsing uses the current culture. An input ending in GMT is converted to local
				// time, so the formatted result is local. Anything unparseable gives "".
				DateTime dt = DateTime.Parse(XDate); // Wed, 12 Oct 2022 23:49:17 GMT
				return dt.Year.ToString("0000") 
					+ Seperator + dt.Month.ToString("00")
					+ Seperator + dt.Day.ToString("00")
					+ " " + dt.Hour.ToString("00")
					+ ":" + dt.Minute.ToString("00")
					+ ":" + dt.Second.ToString("00");
			}
			catch {return "";}
		}
		
		/// <summary>
		/// Returns the start index of the x-th case-insensitive match, counting backward from
		/// startPos. A startPos that is negative or past the end means the last character. It
		/// returns -1 when there are fewer than x matches. For example, "a,b,c,d" with "," and x=2
		/// finds 5, then 3, then stops with 3.
		/// </summary>
		public static int FindXInstrRev(int startPos, int x, string str, string searchStr)
		{
			int count = 0;
			int position = -1;
			int oldPos = -1;
			if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(searchStr) || x <= 0)
			{
				return -1;
			}
			if (startPos < 0)
			{
				startPos = str.Length-1;
			}
			else if (startPos >= str.Length)
			{
				startPos = str.Length-1;
			}
			int newPos;
			do
			{
				if (oldPos == -1)
				{
					oldPos = startPos;
				}
				else
				{
					// The next backward search ends before the previous match, so the same match
					// is never counted twice.
					oldPos = position - searchStr.Length;
				}
				newPos = position;
				if (oldPos < 0)
				{
					// A match at index 0 leaves no text to search, so the count reached so far
					// decides the result.
					if (count >= x)
					{
						return newPos;
					}
					else
					{
						return -1;
					}
				}
				position = str.LastIndexOf(searchStr, oldPos, StringComparison.OrdinalIgnoreCase); 
				count++;
			} while (position >= 0 && count <= x);
			if (position < 0 && count <= x)
			{
				return -1;
			}
			return newPos;
		}

	}

	
	
	
	
	
	
	public class IniFile
	{
		public string path;

		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		public IniFile(string INIPath)
		{
			path = INIPath;
			// Its folder is created if missing.
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
		} 

		// Write to INI file
		//     this.IniWriteValue("Section", "Key", value);
		public void IniWriteValue(string Section, string Key, string Value)
		{
			IniWriteValue(path, Section, Key, Value);
		}
		public void IniWriteValue(string Filename, string Section, string Key, string Value)
		{
			WritePrivateProfileString(Section, Key, Value, Filename);
		}

		// Read from INI file
		//     value = this.IniReadValue(file, "Section", "Key");
		public string IniReadValue(string Filename, string Section, string Key)
		{
			return IniReadValue(Filename, Section, Key, 255);
		}
		public string IniReadValue(string Filename, string Section, string Key, int BufferSize)
		{
			// Buffers are never smaller than 255 characters. The Win32 call cuts longer values to
			// fit the buffer and returns "" for a missing key or section.
			if (BufferSize < 255)
			{
				BufferSize = 255;
			}
			StringBuilder temp = new StringBuilder(BufferSize);
			GetPrivateProfileString(Section, Key, "", temp, BufferSize, Filename);
			return temp.ToString();
		}
		public string IniReadValue(string Section, string Key)
		{
			return IniReadValue(path, Section, Key);
		}
		public string IniReadValue(string Section, string Key, int BufferSize)
		{
			return IniReadValue(path, Section, Key, BufferSize);
		}
	}
}
