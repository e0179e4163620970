/*
 * Wraps one decoded variable binding and exposes its OID and value as plain .NET types. Each
 * TryParse method tests the wrapped object's runtime type with `as`. On a match it returns the
 * value, with arrays as copies, and true; otherwise it stores the matching PARSEFAILED constant
 * and returns false. The string forms of octet strings and OIDs reuse the byte-array and
 * uint-array conversions, and OID text always goes through Utility.UintArrayToOidString.
 * VarBindToString turns any of the supported types into display text.
 */
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using System;
using System.Text;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    /// <summary>
    /// SNMPバインディングを扱うクラス
    /// </summary>
    public class SnmpVarBind
    {
        #region Constants
        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（int）
        /// </summary>
        public const int PARSEFAILED_INT = 0;

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（uint）
        /// </summary>
        public const uint PARSEFAILED_UINT = 0;

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（ulong）
        /// </summary>
        public const ulong PARSEFAILED_ULONG = 0;

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（string）
        /// </summary>
        public const string PARSEFAILED_STRING = "";

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（byte[]）
        /// </summary>
        public const byte[] PARSEFAILED_BYTEARRAY = null;

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（uint[]）
        /// </summary>
        public const uint[] PARSEFAILED_UINTARRAY = null;

        /// <summary>
        /// 解析失敗時に格納される公開型のデフォルト値（IPAddress）
        /// </summary>
        public const System.Net.IPAddress PARSEFAILED_IPADDRESS = null;
        #endregion

        #region Instance Attributes
        /// <summary>
        /// The only state, set by the internal constructor and read by every property and method.
        /// Instances can therefore be created only inside this assembly, around a varbind that has
        /// already been decoded.
        /// </summary>
        AbstractVarBind m_varBind = null;
        #endregion

        #region Public Properties
        /// <summary>
        /// StringのOIDを取得する
        /// </summary>
        public string OidString
        {
            get
            {
                string oidString;
                // Yields "" rather than throwing when the OID array is null or empty, because
                // UintArrayToOidString rejects both.
                if (Utility.UintArrayToOidString(m_varBind.Oid, out oidString)) { return oidString; }
                return PARSEFAILED_STRING;
            }
        }

        /// <summary>
        /// uint型の配列で表されたOIDを取得する
        /// </summary>
        public uint[] OidUIntArray { get { return (uint[])m_varBind.Oid.Clone(); } }

        /// <summary>
        /// オブジェクトで表されたVarBindの値を取得する
        /// </summary>
        public object Value { get { return m_varBind.ValueObject; } }
        #endregion

        #region CTOR
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_varBind">内部で利用するVarBind</param>
        internal SnmpVarBind(AbstractVarBind i_varBind)
        {
            // Keeps the same reference that was passed in, not a copy.
            m_varBind = i_varBind;
        }
        #endregion

        #region Public Methods
		/// <summary>
        /// Integer型をint型に変換する（Integer型以外はFalse）
		/// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_INTが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseIntegerToInt(out int o_value)
        {
            // `as` gives null for any other varbind type and also when m_varBind is null, so both
            // end in the failure branch with 0.
            Integer integerData = m_varBind as Integer;
            if (integerData != null) { o_value = integerData.Value; return true; }
            else { o_value = PARSEFAILED_INT; return false; }
        }

        /// <summary>
        /// OCTET STRING型をbyte[]に変換する（OCTET STRING以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_BYTEARRAYが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseOctetStringToByteArray(out byte[] o_value)
        {
            OctetString octetString = m_varBind as OctetString;
            if (octetString != null)
            {
                // An OCTET STRING whose ValueArray is null still counts as a failure; otherwise
                // the clone gives the caller an array of its own.
                if (octetString.ValueArray != null) { o_value = (byte[])octetString.ValueArray.Clone(); return true; }
                else { o_value = PARSEFAILED_BYTEARRAY; return false; }
            }
            else { o_value = PARSEFAILED_BYTEARRAY; return false; }
        }

        /// <summary>
        /// OCTET STRING型を指定したエンコードに従ってstringに変換する（OCTET STRING以外はFalse）
        /// </summary>
        /// <param name="i_stringEncoding">string変換時のエンコード</param>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_STRINGが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseOctetStringToString(System.Text.Encoding i_stringEncoding, out string o_value)
        {
            byte[] tempByteArray;
            // Reuses the byte-array conversion, so a non-OCTET STRING or null contents fail the
            // same way. For example, bytes 0x41 0x42 under an ASCII encoding give "AB".
            // i_stringEncoding must not be null, since GetString is called on it.
            if (this.TryParseOctetStringToByteArray(out tempByteArray))
            {
                if (tempByteArray != null) { o_value = i_stringEncoding.GetString(tempByteArray); return true; }
                else { o_value = PARSEFAILED_STRING; return false; }
            }
            else { o_value = PARSEFAILED_STRING; return false; }
        }

        /// <summary>
        /// OBJECT IDENTIFIER型をuint[]に変換する（OBJECT IDENTIFIER以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_UINTARRAYが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseObjectIdentifierToUintArray(out uint[] o_value)
        {
            ObjectIdentifier objectIdentifierData = m_varBind as ObjectIdentifier;
            if (objectIdentifierData != null)
            {
                if (objectIdentifierData.ValueArray != null) { o_value = (uint[])objectIdentifierData.ValueArray.Clone(); return true; }
                else { o_value = PARSEFAILED_UINTARRAY; return false; }
            }
            else { o_value = PARSEFAILED_UINTARRAY; return false; }
        }

        /// <summary>
        /// OBJECT IDENTIFIER型をstringに変換する（OBJECT IDENTIFIER以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_STRINGが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseObjectIdentifierToString(out string o_value)
        {
            uint[] tempUintArray; bool parseSuccess;
            if (this.TryParseObjectIdentifierToUintArray(out tempUintArray))
            {
                if (tempUintArray != null) { parseSuccess = Utility.UintArrayToOidString(tempUintArray, out o_value); ; }
                else { o_value = PARSEFAILED_STRING; parseSuccess = false; }
            }
            else { o_value = PARSEFAILED_STRING; parseSuccess = false; }
            return parseSuccess;
        }

        /// <summary>
        /// IP ADDRESS型をIPAddressに変換する（IP ADDRESS以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_IPADDRESSが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseIpAddressToIPAddress(out System.Net.IPAddress o_value)
        {
            IpAddress ipAddressData = m_varBind as IpAddress;
            if (ipAddressData != null)
            {
                // IPAddress(byte[]) builds an IPv4 address from 4 bytes and an IPv6 address from
                // 16; any other length throws ArgumentException instead of returning false.
                if (ipAddressData.ValueArray != null) { o_value = new System.Net.IPAddress(ipAddressData.ValueArray); return true; }
                else { o_value = PARSEFAILED_IPADDRESS; return false; }
            }
            else { o_value = PARSEFAILED_IPADDRESS; return false; }
        }

        /// <summary>
        /// Counter32型をuint型に変換する（Counter32型以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_UINTが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseCounter32ToUint(out uint o_value)
        {
            Counter32 counter32Data = m_varBind as Counter32;
            // The out value on failure is 0, which looks the same as a real zero counter, so
            // callers must check the returned bool.
            if (counter32Data != null) { o_value = counter32Data.Value; return true; }
            else { o_value = PARSEFAILED_UINT; return false; }
        }

        /// <summary>
        /// Gauge32型をuint型に変換する（Gauge32型以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_UINTが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseGauge32ToUint(out uint o_value)
        {
            Gauge32 gauge32Data = m_varBind as Gauge32;
            if (gauge32Data != null) { o_value = gauge32Data.Value; return true; }
            else { o_value = PARSEFAILED_UINT; return false; }
        }

        /// <summary>
        /// TimeTicks型をuint型に変換する（TimeTicks型以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_UINTが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseTimeTicksToUint(out uint o_value)
        {
            TimeTicks timeTicksData = m_varBind as TimeTicks;
            // The tick count is returned as stored, with no conversion to seconds or TimeSpan.
            if (timeTicksData != null) { o_value = timeTicksData.Value; return true; }
            else { o_value = PARSEFAILED_UINT; return false; }
        }

        /// <summary>
        /// Opaque型をbyte[]に変換する（Opaque型以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_BYTEARRAYが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseOpaqueToByteArray(out byte[] o_value)
        {
            Opaque opaqueData = m_varBind as Opaque;
            if (opaqueData != null)
            {
                // Same contract as the OCTET STRING case: a null ValueArray fails, otherwise the
                // caller gets a clone.
                if (opaqueData.ValueArray != null) { o_value = (byte[])opaqueData.ValueArray.Clone(); return true; }
                else { o_value = PARSEFAILED_BYTEARRAY; return false; }
            }
            else { o_value = PARSEFAILED_BYTEARRAY; return false; }
        }

        /// <summary>
        /// Counter64型をulong型に変換する（Counter64型以外はFalse）
        /// </summary>
        /// <param name="o_value">変換結果(変換失敗ならPARSEFAILED_ULONGが格納される)</param>
        /// <returns>変換成否</returns>
        public bool TryParseCounter64ToUlong(out ulong o_value)
        {
            Counter64 counter64Data = m_varBind as Counter64;
            // The only TryParse with a 64-bit result; a 32-bit counter does not succeed here.
            if (counter64Data != null) { o_value = counter64Data.Value; return true; }
            else { o_value = PARSEFAILED_ULONG; return false; }
        }

        /// <summary>
        /// 指定したエンコードに従ってこのVarBindの値をStringに変換する
        /// </summary>
        /// <param name="i_encoding">解析に利用するエンコード</param>
        /// <returns>文字列に変換されたこのvarbind</returns>
        public string VarBindToString(System.Text.Encoding i_encoding)
        {
            // All nine casts are tried first, and the chain below returns on the first non-null
            // one. A varbind matching none of them, or a null m_varBind, falls through to "".
            // Opaque values print as hex only, for example "01-FF".
            Integer integerData = m_varBind as Integer;
            OctetString octetStringData = m_varBind as OctetString;
            ObjectIdentifier objectIdentifierData = m_varBind as ObjectIdentifier;
            IpAddress ipAddressData = m_varBind as IpAddress;
            Counter32 counter32Data = m_varBind as Counter32;
            Gauge32 gauge32Data = m_varBind as Gauge32;
            TimeTicks timeTicksData = m_varBind as TimeTicks;
            Opaque opaqueData = m_varBind as Opaque;
            Counter64 counter64Data = m_varBind as Counter64;

            if (integerData != null) { return integerData.Value.ToString(); }
            else if (octetStringData != null)
            {
                // An octet string prints as decoded text followed by the hyphenated hex of the
                // same bytes, so non-printable bytes stay visible. For example, 0x41 0x42 under
                // ASCII gives "AB(41-42)".
                string str = i_encoding.GetString(octetStringData.ValueArray);
                string hex = BitConverter.ToString(octetStringData.ValueArray);
                return str + "(" + hex + ")";
            }
            else if (objectIdentifierData != null)
            {
                string oidString;
                if (Utility.UintArrayToOidString(objectIdentifierData.ValueArray, out oidString)) { return oidString; }
                return PARSEFAILED_STRING;
            }
            else if (ipAddressData != null) { return new System.Net.IPAddress(ipAddressData.ValueArray).ToString(); }
            else if (counter32Data != null) { return counter32Data.Value.ToString(); }
            else if (gauge32Data != null) { return gauge32Data.Value.ToString(); }
            else if (timeTicksData != null) { return timeTicksData.Value.ToString(); }
            else if (opaqueData != null) { return BitConverter.ToString(opaqueData.ValueArray); }
            else if (counter64Data != null) { return counter64Data.Value.ToString(); }
            // Reached when m_varBind is none of the nine types tested above.
            return PARSEFAILED_STRING;
        }
        #endregion
    }
}
