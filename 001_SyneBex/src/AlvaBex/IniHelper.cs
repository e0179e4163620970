using System.Runtime.InteropServices;
using System.Text;

namespace AlvaBex
{
    internal static class IniHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            int nSize,
            string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool WritePrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpString,
            string lpFileName);

        private const int BufferSize = 1024;

        public static string AppIniPath => System.IO.Path.Combine(
            System.Windows.Forms.Application.StartupPath,
            Logger.AppName + ".ini");

        public static string LangIniPath => System.IO.Path.Combine(
            System.Windows.Forms.Application.StartupPath,
            Logger.AppName + "Language.ini");

        public static string GetINISetting(string fileName, string section, string key, string defaultValue)
        {
            StringBuilder buf = new StringBuilder(BufferSize);
            GetPrivateProfileString(section, key, defaultValue, buf, BufferSize, fileName);
            string result = buf.ToString();
            return result.Length > 0 ? result : defaultValue;
        }

        public static void SaveINISetting(string fileName, string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, fileName);
        }

        public static int GetINISettingInt(string fileName, string section, string key, int defaultValue)
        {
            string val = GetINISetting(fileName, section, key, defaultValue.ToString());
            if (int.TryParse(val, out int result))
                return result;
            return defaultValue;
        }

        // Convenience methods for application config file
        public static int GetMyINISettingInt(string section, string key, int defaultValue)
        {
            return GetINISettingInt(AppIniPath, section, key, defaultValue);
        }

        public static string GetMyINISetting(string section, string key, string defaultValue)
        {
            return GetINISetting(AppIniPath, section, key, defaultValue);
        }

        public static void SaveMyINISetting(string section, string key, string value)
        {
            SaveINISetting(AppIniPath, section, key, value);
        }

        // Convenience methods for language file
        public static string GetMyLangINISetting(string section, string key, string defaultValue)
        {
            return GetINISetting(LangIniPath, section, key, defaultValue);
        }

        public static void SaveMyLangINISetting(string section, string key, string value)
        {
            SaveINISetting(LangIniPath, section, key, value);
        }
    }
}
