using System.Runtime.InteropServices;
using System.Text;

namespace NorsaFen
{
	/// <summary>
	/// NorsaFen.ini (and, by file name, SYNEBEX_Service.ini) through the kernel32 profile calls.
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

		public string IniReadValue(string Section, string Key)
		{
			return IniReadValue(this.path, Section, Key, "");
		}

		public string IniReadValue(string Section, string Key, string Default)
		{
			return IniReadValue(this.path, Section, Key, Default);
		}

		public string IniReadValue(string Filename, string Section, string Key, string Default)
		{
			StringBuilder temp = new StringBuilder(1024);
			GetPrivateProfileString(Section, Key, Default, temp, 1024, Filename);
			return temp.ToString();
		}
	}
}
