using System.Text;
using System;

namespace SYNEBEX_Service
{
    internal static class Base64Helper
    {

        /// <summary>Encodes a UTF-8 string as base64.</summary>
        public static string EncodeString(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Decodes a string <b>EncodeString</b> produced; an empty input gives an empty string.
        /// </summary>
        public static string DecodeString(string s)
        {
            // Null is treated as empty. Text that is not base64 throws a FormatException.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>Encodes raw bytes as base64.</summary>
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data);
        }


        /// <summary>Decodes base64 back to raw bytes.</summary>
        public static byte[] Decode(string s)
        {
             // This throws a FormatException on text that is not base64, and throws on null.
             return Convert.FromBase64String(s);
        }

    }
}
