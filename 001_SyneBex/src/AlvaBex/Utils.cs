using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Text;
using System.Collections;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Net.Http;

namespace AlvaBex
{
    internal static class Utils
    {
        public static string CheckNull(object value, string defaultValue = "")
        {
            if (value != null && value != DBNull.Value)
            {
                return value.ToString();
            }
            return defaultValue;
        }

        public static int CheckNull(object value, int defaultValue)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            if (!int.TryParse(value.ToString(), out int result)) return defaultValue;
            return result;
        }

        public static long CheckNull(object value, long defaultValue)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            if (!long.TryParse(value.ToString(), out long result)) return defaultValue;
            return result;
        }

        public static bool CheckNull(object value, bool defaultValue)
        {
            if (value == null || value == DBNull.Value) return defaultValue;
            string strVal = value.ToString().ToLower();
            if (strVal == "true" || strVal == "1") return true;
            if (strVal == "false" || strVal == "0") return false;
            return defaultValue;
        }

        // technical date formatting
        public static string CheckNullDate(DbDataReader rs, string columnName, string defaultValue = "")
        {
            if (rs == null) return defaultValue;

            int ordinal;
            try { ordinal = rs.GetOrdinal(columnName); }
            catch { return defaultValue; }

            try { if (rs.IsDBNull(ordinal)) return defaultValue; }
            catch { return defaultValue; }

            object o = null;
            try { o = rs.GetValue(ordinal); }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (ArgumentException) { }

            if (o == null)
            {
                try { o = rs.GetString(ordinal); }
                catch { return defaultValue; }
            }

            if (o is DateTime dt)
            {
                return DateHelper.ConvertXToIntDate(dt, "-", true);
            }

            string result = CheckNull(o, defaultValue);
            return result.Trim().Length > 0 ? result : defaultValue;
        }

        public static void Wait(int seconds)
        {
            Thread.Sleep(seconds * 1000);
        }

        public static void WaitTs(int tenths)
        {
            Thread.Sleep(tenths * 100);
        }

        public static int FindXInStr(int startPos, int x, string str, string searchStr)
        {
            int pos = 0;
            int adjustStart = (startPos > 0) ? startPos - 1 : 0;

            string lowerStr = str.ToLower();
            string lowerSearch = searchStr.ToLower();

            int currentPos = adjustStart;
            for (int i = 0; i < x; i++)
            {
                int idx = lowerStr.IndexOf(lowerSearch, currentPos);
                if (idx == -1)
                    return 0;

                pos = idx + 1;
                currentPos = idx + lowerSearch.Length;
            }
            return pos;
        }

        public static bool CheckValidIP(string ip)
        {
            string[] parts = ip.Split('.');
            if (parts.Length != 4) return false;

            foreach (var part in parts)
            {
                if (String.IsNullOrEmpty(part)) return false;
            }

            int d1, d2, d3, d4;

            if (!int.TryParse(parts[0], out d1) || d1 < 1 || d1 > 254) return false;
            if (!int.TryParse(parts[1], out d2) || d2 < 0 || d2 > 254) return false;
            if (!int.TryParse(parts[2], out d3) || d3 < 0 || d3 > 254) return false;
            if (!int.TryParse(parts[3], out d4) || d4 < 1 || d4 > 254) return false;

            return true;
        }

        public static bool IsFileAlreadyOpen(string fileName)
        {
            try
            {
                using (File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Windows account used to run external signing commands and to authenticate outgoing
    /// web API calls. When no account is configured the worker's own identity is used.
    /// </summary>
    internal sealed class SigningAccount
    {
        private const string Section = "ExternalSigning";

        public string User { get; private set; }
        private string Password { get; set; }
        public string Domain { get; private set; }
        public string DisplayName { get; private set; }

        public static SigningAccount Current { get; set; }

        /// <summary>
        /// Applies the current worker identity to an outgoing HttpClient handler.
        /// When the external signing account is configured its credentials are set on the
        /// handler; otherwise the worker's own identity is used via UseDefaultCredentials.
        /// </summary>
        public static void ApplyWindowsAuth(HttpClientHandler handler)
        {
            SigningAccount acc = Current;
            if (acc == null)
            {
                handler.UseDefaultCredentials = true;
                return;
            }
            handler.UseDefaultCredentials = false;
            handler.Credentials = acc.Domain == null
                ? new NetworkCredential(acc.User, acc.Password)
                : new NetworkCredential(acc.User, acc.Password, acc.Domain);
        }

        /// <summary>
        /// Reads the external signing settings from the AlvaBex.ini file.
        /// Returns null when the option is disabled (caller keeps running under the service account).
        /// </summary>
        public static SigningAccount Load()
        {
            string enabled = IniHelper.GetMyINISetting(Section, "UseAccount", "0");
            if (enabled != "1") return null;

            string user = IniHelper.GetMyINISetting(Section, "User", "").Trim();
            string encPassword = IniHelper.GetMyINISetting(Section, "Password", "");
            if (user.Length == 0)
            {
                Logger.Write("External signing account is enabled but no user is configured. Using the current account.", false);
                return null;
            }

            SigningAccount acc = new SigningAccount();
            acc.DisplayName = user;

            if (encPassword.Length > 0)
            {
                acc.Password = Encryption.DecryptS(encPassword, Encryption.EncPass);
            }
            else
            {
                acc.Password = "";
            }

            int slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                acc.Domain = user.Substring(0, slash);
                acc.User = user.Substring(slash + 1);
            }
            else if (user.Contains("@"))
            {
                // UPN form: DOMAIN is optional in LogonUser
                acc.Domain = null;
                acc.User = user;
            }
            else
            {
                acc.Domain = GetMachineDomain();
                acc.User = user;
            }
            return acc;
        }

        private static string GetMachineDomain()
        {
            try
            {
                string d = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!string.IsNullOrEmpty(d)) return d;
            }
            catch { }
            return ".";
        }

        private static bool IsSystem()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                return id.IsSystem;
            }
        }

        /// <summary>Executes an external command with the configured account's credentials and returns its output.</summary>
        public string Execute(string commandLine, int timeoutMs, bool getAllLines)
        {
            AnonymousPipeServerStream outRead = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            AnonymousPipeServerStream errRead = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();

            try
            {
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.dwFlags = STARTF_USESHOWWINDOW | STARTF_USESTDHANDLES;
                si.wShowWindow = 0;
                si.hStdInput = IntPtr.Zero;
                si.hStdOutput = outRead.ClientSafePipeHandle.DangerousGetHandle();
                si.hStdError = errRead.ClientSafePipeHandle.DangerousGetHandle();

                IntPtr env = BuildEnvironmentBlock();
                try
                {
                    StartProcess(commandLine, ref si, env, out pi);
                }
                finally
                {
                    Marshal.FreeHGlobal(env);
                }

                outRead.DisposeLocalCopyOfClientHandle();
                errRead.DisposeLocalCopyOfClientHandle();

                Task<string> outTask = ReadAllAsync(outRead);
                Task<string> errTask = ReadAllAsync(errRead);

                uint wait = WaitForSingleObject(pi.hProcess, timeoutMs == 0 ? INFINITE : (uint)timeoutMs);
                if (wait != WAIT_OBJECT_0)
                {
                    TerminateProcess(pi.hProcess, 1);
                    return String.Empty;
                }

                Task.WaitAll(new Task[] { outTask, errTask }, 10000);
                string output = JoinLines(outTask.IsCompleted ? outTask.Result : "");
                string error = JoinLines(errTask.IsCompleted ? errTask.Result : "");
                if (error.Length > 0)
                {
                    output = (output.Length > 0 ? output + ";" : "") + error;
                }

                if (!getAllLines)
                {
                    int p = output.IndexOf(';');
                    return p > 0 ? output.Substring(0, p) : output;
                }
                return output;
            }
            finally
            {
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                outRead.Dispose();
                errRead.Dispose();
            }
        }

        /// <summary>
        /// When running as SYSTEM the account is logged on with new network credentials and the
        /// process is started with CreateProcessAsUser; otherwise CreateProcessWithLogonW is used
        /// with network-only credentials.
        /// </summary>
        private void StartProcess(string commandLine, ref STARTUPINFO si, IntPtr env, out PROCESS_INFORMATION pi)
        {
            string dir = Environment.CurrentDirectory;

            if (IsSystem())
            {
                using (SafeAccessTokenHandle token = LogonNewCredentials())
                {
                    if (CreateProcessAsUser(token.DangerousGetHandle(), null, new StringBuilder(commandLine),
                        IntPtr.Zero, IntPtr.Zero, true,
                        CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, env, dir, ref si, out pi))
                    {
                        return;
                    }
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }
            }

            if (CreateProcessWithLogonW(User, Domain, Password,
                LOGON_NETCREDENTIALS_ONLY, null, new StringBuilder(commandLine),
                CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, env, dir, ref si, out pi))
            {
                return;
            }

            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessWithLogonW failed");
        }

        public T RunImpersonated<T>(Func<T> func)
        {
            using (SafeAccessTokenHandle token = LogonNewCredentials())
            {
                return WindowsIdentity.RunImpersonated(token, func);
            }
        }

        private SafeAccessTokenHandle LogonNewCredentials()
        {
            SafeAccessTokenHandle token;
            if (!LogonUser(User, Domain, Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LogonUser failed");
            }
            return token;
        }

        private static Task<string> ReadAllAsync(Stream stream)
        {
            return Task.Run(() =>
            {
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.Default, false, 4096, true))
                {
                    return reader.ReadToEnd();
                }
            });
        }

        private static string JoinLines(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                string l = line.TrimEnd('\r');
                if (l.Length == 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(l);
            }
            return sb.ToString();
        }

        // Unicode environment block ("NAME=VALUE\0...\0\0") of the current process, sorted
        // case-insensitively as CreateProcess* requires.
        private static IntPtr BuildEnvironmentBlock()
        {
            StringBuilder sb = new StringBuilder();

            IDictionary vars = Environment.GetEnvironmentVariables();
            ArrayList names = new ArrayList(vars.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (string name in names)
            {
                sb.Append(name).Append('=').Append(vars[name]).Append('\0');
            }
            sb.Append('\0');

            return Marshal.StringToHGlobalUni(sb.ToString());
        }

        #region advapi32 / kernel32

        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int LOGON_NETCREDENTIALS_ONLY = 2;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_USESTDHANDLES = 0x00000100;
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_OBJECT_0 = 0x00000000;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken,
            string lpApplicationName, StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithLogonW(string lpUsername, string lpDomain, string lpPassword,
            int dwLogonFlags, string lpApplicationName, StringBuilder lpCommandLine,
            uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        #endregion
    }
}
