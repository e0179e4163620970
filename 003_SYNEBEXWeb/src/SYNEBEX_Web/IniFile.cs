using System.Runtime.InteropServices;
using System.Text;

namespace SYNEBEX_Web
{
    /// <summary>
    /// An INI file read and written through the kernel32 profile calls.
    /// </summary>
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
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        /// <summary>Returns "" when the key is missing; long values (the encrypted JWTKey) come back whole.</summary>
        public string IniReadValue(string Section, string Key)
        {
            for (int size = 1024; ; size *= 4)
            {
                StringBuilder temp = new StringBuilder(size);
                int length = GetPrivateProfileString(Section, Key, "", temp, size, this.path);
                if (length < size - 1) return temp.ToString();
            }
        }
    }
}
