/*
 * Static helpers that convert OIDs between dotted text and uint arrays; SnmpVarBind uses them for
 * its string forms. Null or empty input gives false together with the PARSEFAILED constants
 * declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    public class Utility
    {
        /// <summary>
        /// 解析失敗時の文字列型のデフォルト値
        /// </summary>
        public const string PARSEFAILED_STRING = "";

        /// <summary>
        /// 解析失敗時のuint型の配列のデフォルト値
        /// </summary>
        public const uint[] PARSEFAILED_UINTARRAY = null;

        /// <summary>
        /// Stringで表されたOIDをuint型の配列に変換する
        /// </summary>
        /// <param name="i_stringOid">変換するStringで表されたOID</param>
        /// <param name="o_uintArrayOid">変換後のuintで表されたOID</param>
        /// <returns>変換成否</returns>
        public static bool StringOidToUintArray(string i_stringOid, out uint[] o_uintArrayOid)
        {
            if (string.IsNullOrEmpty(i_stringOid)) { o_uintArrayOid = PARSEFAILED_UINTARRAY; return false; }

            string[] tempStringOid = i_stringOid.Split('.');
            o_uintArrayOid = new uint[tempStringOid.Length];
            for (int i = 0; i < o_uintArrayOid.Length; i++)
            {
                uint tempUint;
                if (!uint.TryParse(tempStringOid[i], out tempUint)) { return false; }
                o_uintArrayOid[i] = tempUint;
            }

            return true;
        }

        /// <summary>
        /// uint型の配列で表されたOIDをStringに変換する
        /// </summary>
        /// <param name="i_uintArrayOid">変換するuintで表されたOID</param>
        /// <param name="o_stringOid">変換後のStringで表されたOID</param>
        /// <returns>変換成否</returns>
        public static bool UintArrayToOidString(uint[] i_uintArrayOid, out string o_stringOid)
        {
            if (i_uintArrayOid == null) { o_stringOid = PARSEFAILED_STRING; return false; }
            // Needed before the loop: with no elements, the trailing-dot removal below would call
            // Remove at index -1 and throw.
            if (i_uintArrayOid.Length == 0) { o_stringOid = PARSEFAILED_STRING; return false; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < i_uintArrayOid.Length; i++)
            {
                sb.Append(i_uintArrayOid[i].ToString());
                sb.Append(".");
            }
            // Drops the dot added after the last number, so "1.3.6." becomes "1.3.6".
            sb.Remove(sb.ToString().Length - 1, 1);
            o_stringOid = sb.ToString();

            return true;
        }
    }
}
