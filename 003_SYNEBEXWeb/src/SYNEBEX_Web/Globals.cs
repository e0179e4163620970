/*
 * Holds process-wide helpers: the data folder from configuration, and credentials and settings
 * read from SYNEBEX_Web.ini beside the application binaries. Secret ini values are written by
 * EncryptS and read back by DecryptS, both keyed with the password PL derives. EncryptS puts a
 * random 12-character hex key in front, RC4-encrypts the text with that key, then RC4-encrypts the
 * whole with the password and hex-encodes it. DecryptS removes these layers in reverse order.
 * JALNOLIOPath needs Startup to have stored the configuration first.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace SYNEBEX_Web
{
    internal static class Globals
    {
        public static string PL()
        {
            // Derives the password for the ini secrets by hex-decoding the constant and running it
            // through RC4 with the key "x", so every call returns the same result.
            return SYNEBEX_Web.Globals.RC4(SYNEBEX_Web.Globals.FromHexDump("KEY_HEX_PLACEHOLDER"), "x");
        }

        /// <summary>
        /// Reads Paths:JALNOLIOFolder through Startup.Configuration, which stays null until the
        /// Startup constructor has run.
        /// </summary>
        public static string JALNOLIOPath()
        {
            // Get JALNOLIO path from appsettings.json
            var JALNOLIOPath = Startup.Configuration.GetSection("Paths:JALNOLIOFolder").Value;
            
            // Startup.ConfigureServices sets the current directory to the application base when
            // this setting is empty, so the fallback is the parent of the application folder: a
            // base of C:\app\bin gives C:\app\.
            if (string.IsNullOrEmpty(JALNOLIOPath))
            {
                string outputPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, ".." + Path.DirectorySeparatorChar));
                JALNOLIOPath = outputPath;
            }
            return (JALNOLIOPath);
        }

        /// <summary>
        /// Each ini reader opens SYNEBEX_Web.ini from AppContext.BaseDirectory again on every call,
        /// so edits to the file show on the next read.
        /// </summary>
        public static string AdminUser()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "AdminUser");
            return tmp;
        }

        public static bool EMCAPIEnabled()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Settings", "EnableEMCAPI");
            // Only the exact value "1" enables the API; "true", " 1" or an empty entry give false.
            bool status = (tmp=="1");
            return status;
        }

        public static string UserUser()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "UserUser");
            return tmp;
        }

        public static string AdminPassword()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "AdminPass");
            // An empty entry comes back empty, because DecryptS returns empty input unchanged.
            tmp = DecryptS(tmp, PL());
            return tmp;
        }

        public static string JWTKey()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "JWTKey");
            tmp = DecryptS(tmp, PL());
            return tmp;
        }

        public static string DecryptS(string text, string password)
        {
            // Decrypt string
            if (string.IsNullOrEmpty(text)) return (text);

            string tmp1 = SYNEBEX_Web.Globals.RC4(SYNEBEX_Web.Globals.FromHexDump(text), password);
            // The first 12 characters are the inner key that EncryptS wrote. If the outer
            // plaintext is shorter than that, Substring throws, and this method does not catch it.
            string tmp = tmp1.Substring(0, 12);
            tmp1 = tmp1.Substring(12);

            // The remainder is hex text; it is decoded and run through RC4 with the inner key to
            // recover the original value.
            string tmp2 = SYNEBEX_Web.Globals.RC4(SYNEBEX_Web.Globals.FromHexDump(tmp1), tmp);
            return (tmp2);
        }

        public static string EncryptS(string text, string password)
        {
            // Encrypt string
            if (!string.IsNullOrEmpty(text))
            {
                string tmp = GenerateRandomHexString();

                // Inner layer: the hex of the text encrypted with the random key, placed after
                // that key so DecryptS can split it off at character 12.
                string tmp1 = tmp + SYNEBEX_Web.Globals.ToHexDump(SYNEBEX_Web.Globals.RC4(text, tmp));
                tmp1 = SYNEBEX_Web.Globals.ToHexDump(SYNEBEX_Web.Globals.RC4(tmp1, password));

                return tmp1;
            }
            return "";
        }

        public static string UserPassword()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "UserPass");
            tmp = DecryptS(tmp, PL());
            return tmp;
        }

        public static string CertPass()
        {
            IniFile iniFile;
            var basedir = AppContext.BaseDirectory;
            iniFile = new IniFile(Path.Combine(basedir, "SYNEBEX_Web.ini"));
            string tmp = iniFile.IniReadValue("Credentials", "CertificatePass");
            tmp = DecryptS(tmp, PL());
            return tmp;
        }

        /// <summary>
        /// Picks 6 letters with the cryptographic RandomNumberGenerator and writes each as its
        /// two-digit character code, giving 12 characters; 'a' adds "61" and 'Z' adds "5A".
        /// </summary>
        public static string GenerateRandomHexString()
        {
            string allowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            StringBuilder hex = new StringBuilder();

            for (int i = 0; i < 6; i++)
            {
                char randomChar = allowedChars[RandomNumberGenerator.GetInt32(allowedChars.Length)];
                hex.Append(((int)randomChar).ToString("X2"));
            }

            return hex.ToString();
        }

        /// <summary>
        /// RC4 key scheduling over a 256-entry table, then one keystream value per input character,
        /// combined with it by CryptXor. Key characters enter by their char code. An empty key
        /// divides by zero and a null input throws; both are caught, and the input is returned
        /// unchanged.
        /// </summary>
        public static string RC4(string input, string key)
        {
            try
            {
                StringBuilder result = new StringBuilder();
                int x, y;
                int j = 0;
                int[] box = new int[256];

                for (int i = 0; i < 256; i++)
                {
                    box[i] = i;
                }

                for (int i = 0; i < 256; i++)
                {
                    j = (key[i % key.Length] + box[i] + j) % 256;
                    x = box[i];
                    box[i] = box[j];
                    box[j] = x;
                }

                j = 0;
                y = 0;

                for (int i = 0; i < input.Length; i++)
                {
                    y = (y + 1) % 256;
                    j = (box[y] + j) % 256;
                    x = box[y];
                    box[y] = box[j];
                    box[j] = x;
                    result.Append((char)SYNEBEX_Web.Globals.CryptXor((int)input[i], box[(box[y] + box[j]) % 256]));
                }

                return result.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return input;
            }
        }

        public static int CryptXor(int X1, int X2)
        {
            // Equal values return X1 rather than zero, so CryptXor(65, 65) is 65; any other pair
            // is a plain XOR, so CryptXor(65, 3) is 66.
            if (X1 == X2) return (X1);

            return (X1 ^ X2);
        }

        public static string ToHexDump(string str)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char c in str)
            {
                // "X2" sets a minimum width: 'A' gives "41", and a character above 0xFF gives more
                // than two digits.
                sb.Append(Convert.ToInt32(c).ToString("X2"));
            }

            return sb.ToString();
        }

        public static string FromHexDump(string hexString)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The array is used only for its length, so an odd-length string loses its last
                // digit: "41424" decodes to "AB".
                byte[] bytes = new byte[hexString.Length / 2];

                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append((char)Convert.ToInt32(hexString.Substring(i * 2, 2), 16));
                }

                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                // Invalid hex such as "ZZ", or a null argument, ends here, and the input is
                // returned unchanged.
                Console.WriteLine("Error: " + ex.Message);
                return hexString;
            }
        }
    }
}
