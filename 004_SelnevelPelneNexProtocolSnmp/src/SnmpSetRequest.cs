/*
 * Builds one SNMP variable binding, which pairs an OID with a typed value, for a SET request and
 * keeps it for the SNMP client to send. Every constructor ends in createVarBind. The string-OID
 * forms first convert the dotted OID through Utility.StringOidToUintArray, and the Encoding forms
 * first turn the text into bytes and use OCTETSTRING. createVarBind checks that the boxed value
 * has exactly the CLR type the chosen SNMP type expects, then builds the matching VarBind
 * subclass; a mismatch throws instead of converting. The result is read through the internal
 * VarBind property, which SnmpV1.SetRequest_Unicast adds to its SET PDU.
 */
using System;
using System.Net;
using System.Text;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;

namespace Selnevel.PelneNex.Protocol.Snmp
{
    /// <summary>
    /// SET要求用クラス
    /// </summary>
    public class SnmpSetRequest
    {
        /// <summary>
        /// VarBind(oidとvalue)
        /// </summary>
        private AbstractVarBind m_varBind;

        /// <summary>
        /// Set once by a constructor and not null afterwards, because createVarBind either returns
        /// a new object or throws.
        /// </summary>
        internal AbstractVarBind VarBind
        {
            get { return this.m_varBind; }
        }

        /// <summary>
        /// 変数の値名を表す
        /// </summary>
        public enum VarBindType
        {
            /// <summary>
            /// 整数型
            /// </summary>
            INTEGER = 0x02,

            /// <summary>
            /// 文字列型
            /// </summary>
            OCTETSTRING = 0x04,

            /// <summary>
            /// NULL値
            /// </summary>
            NULL = 0x05,

            /// <summary>
            /// 識別子型
            /// </summary>
            OBJECTIDENTIFIRE = 0x06,

            /// <summary>
            /// IPアドレス型
            /// </summary>
            IPADDRESS = 0x40,

            /// <summary>
            /// 正整数型
            /// </summary>
            COUNTER32 = 0x41,

            /// <summary>
            /// can increase or decrease.
            /// </summary>
            GAUGE32 = 0x42,

            /// <summary>
            /// 経過時間型 
            /// </summary>
            TIMETICKS = 0x43,

            /// <summary>
            /// Opaque型 
            /// </summary>
            OPAQUE = 0x44,

            /// <summary>
            /// 64bit正整数 
            /// </summary>
            COUNTER64 = 0x46,

            /// <summary>
            /// 真偽値型
            /// </summary>
            BOOLEAN = 0x01,

            /// <summary>
            /// MIBビューの終端
            /// </summary>
            ENDOFMIBVIEW = 0x82
        }

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="i_objectIdentifier">OID</param>
        /// <param name="i_varBindType">パラメータの種類</param>
        /// <param name="i_value">変数</param>
        public SnmpSetRequest(uint[] i_objectIdentifier, VarBindType i_varBindType, object i_value)
        {
            // All validation happens in createVarBind, so a null OID or value, a wrongly typed
            // value, or an unsupported type code throws here and no partly built request is left
            // behind.
            this.m_varBind = createVarBind(i_objectIdentifier, i_varBindType, i_value);
        }

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="i_objectIdentifier">OID</param>
        /// <param name="i_stringEncoding">文字エンコーディング</param>
        /// <param name="i_octetString">文字列</param>
        public SnmpSetRequest(uint[] i_objectIdentifier, Encoding i_stringEncoding, string i_octetString)
            : this(i_objectIdentifier, VarBindType.OCTETSTRING, (object)i_stringEncoding.GetBytes(i_octetString))
        {
        }

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="i_objectIdentifier">OID</param>
        /// <param name="i_varBindType">パラメータの種類</param>
        /// <param name="i_value">変数</param>
        public SnmpSetRequest(string i_objectIdentifier, VarBindType i_varBindType, object i_value)
        {
            uint[] oidUInt;
            // A string OID the converter rejects raises ArgumentException before the value is
            // looked at; the value is only checked afterwards, in createVarBind.
            if (!Utility.StringOidToUintArray(i_objectIdentifier, out oidUInt))
            {
                throw new ArgumentException();
            }

            this.m_varBind = createVarBind(oidUInt, i_varBindType, i_value);
        }

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="i_objectIdentifier">OID</param>
        /// <param name="i_stringEncoding">文字エンコーディング</param>
        /// <param name="i_octetString">文字列</param>
        public SnmpSetRequest(string i_objectIdentifier, Encoding i_stringEncoding, string i_octetString)
            : this(i_objectIdentifier, VarBindType.OCTETSTRING, (object)i_stringEncoding.GetBytes(i_octetString))
        {
        }

        /// <summary>
        /// バインド変数を作成します
        /// </summary>
        /// <param name="i_objectIdentifier">oid</param>
        /// <param name="i_varBindType">パラメータの種類</param>
        /// <param name="i_value">パラメータの値</param>
        /// <returns>バインド変数</returns>
        private AbstractVarBind createVarBind(uint[] i_objectIdentifier, VarBindType i_varBindType, object i_value)
        {
            // チェック
            if (null == i_objectIdentifier)
            {
                throw new ArgumentNullException();
            }

            // Both nulls are refused before the type is examined, so even VarBindType.NULL needs
            // some non-null value, which that case then ignores.
            if (null == i_value)
            {
                throw new ArgumentNullException();
            }

            // i_typeに対応したオブジェクトを作成し,返す
            AbstractVarBind varBind;

            // BOOLEAN and ENDOFMIBVIEW are declared in the enum but have no case here, so they
            // fall to default and throw NotSupportedException, as does any integer cast to
            // VarBindType that matches no member.
            switch (i_varBindType)
            {
                case VarBindType.INTEGER:
                    // The is test matches only a boxed int. Passing 5L or 5u with INTEGER throws
                    // ArgumentException instead of being converted.
                    if (!(i_value is int))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Integer(i_objectIdentifier, (int)i_value);
                    break;
                case VarBindType.OCTETSTRING:
                    // Only a byte array is accepted. Text reaches this case through the Encoding
                    // constructors, which call GetBytes first, so with UTF-8 the string "ab"
                    // arrives as two bytes.
                    if (!(i_value is byte[]))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.OctetString(i_objectIdentifier, (byte[])i_value);
                    break;
                case VarBindType.NULL:
                    // The value was only null-checked and is otherwise unused; this varbind
                    // carries the OID alone.
                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Null(i_objectIdentifier);
                    break;
                case VarBindType.OBJECTIDENTIFIRE:
                    // Two value forms are accepted: a ready uint[], or a dotted string converted
                    // the same way as the request OID. A string the converter rejects, or any
                    // other type, throws ArgumentException.
                    if (i_value is uint[])
                    {
                        varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.ObjectIdentifier(i_objectIdentifier, (uint[])i_value);
                    }
                    else if (i_value is string)
                    {
                        uint[] objectIdentifierValue;
                        if (Utility.StringOidToUintArray((string)i_value, out objectIdentifierValue))
                        {
                            varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.ObjectIdentifier(i_objectIdentifier, objectIdentifierValue);
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    else
                    {
                        throw new ArgumentException();
                    }

                    break;
                case VarBindType.IPADDRESS:
                    if (!(i_value is IPAddress))
                    {
                        throw new ArgumentException();
                    }

                    // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, and either array is
                    // passed on as is.
                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.IpAddress(i_objectIdentifier, ((IPAddress)i_value).GetAddressBytes());

                    break;
                case VarBindType.COUNTER32:
                    // COUNTER32, GAUGE32 and TIMETICKS all demand a boxed uint, so a plain literal
                    // 100 (an int) fails the test and throws, while 100u passes.
                    if (!(i_value is uint))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Counter32(i_objectIdentifier, (uint)i_value);
                    break;
                case VarBindType.GAUGE32:
                    if (!(i_value is uint))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Gauge32(i_objectIdentifier, (uint)i_value);
                    break;
                case VarBindType.TIMETICKS:
                    if (!(i_value is uint))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.TimeTicks(i_objectIdentifier, (uint)i_value);
                    break;
                case VarBindType.OPAQUE:
                    // Handled like OCTETSTRING: only raw bytes are accepted, and there is no
                    // Encoding constructor for this type.
                    if (!(i_value is byte[]))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Opaque(i_objectIdentifier, (byte[])i_value);
                    break;
                case VarBindType.COUNTER64:
                    // Needs a boxed ulong. For example, 10u or 10L throws here while 10UL passes.
                    if (!(i_value is ulong))
                    {
                        throw new ArgumentException();
                    }

                    varBind = new Selnevel.PelneNex.Protocol.Snmp.Message.VarBind.Counter64(i_objectIdentifier, (ulong)i_value);
                    break;
                default:
                    throw new NotSupportedException();
            }

            return varBind;
        }
    }
}
