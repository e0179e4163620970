/*
 * Represents an SNMPv3 message before a security model is applied. It holds the header fields, the
 * security parameters, the context engine ID, the context name and a PDU, all in plaintext. It is
 * built without a PDU, so RegisterPdu has to run before Pdu, AddVarBind or GetLentghInByteArray
 * can succeed. It cannot be encoded itself, because ToTlv and ToByteArray are compile errors that
 * throw. GetLentghInByteArray only measures the size the encoded message would have, by assembling
 * the same layout as SnmpV3CommunicationFormatMessage.ToTlv with a plaintext ScopedPdu.
 */
using System;

using Selnevel.PelneNex.Protocol.Snmp.Tlv;

using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.Security;

namespace Selnevel.PelneNex.Protocol.Snmp.Message
{
    /// <summary>
    /// SNMP通信用メッセージクラス
    /// </summary>
    public class SnmpV3PlainFormatMessage : ISnmpMessage
    {
        /// <summary>
        /// バイト列の最大長
        /// </summary>
        public const int MAX_BINARY_LENGTH = 2147483647;
        /// <summary>
        /// Snmpのバージョン
        /// </summary>
        private const int m_snmpVersion = 3;
        /// <summary>
        /// SNMPメッセージIDフィールドのデータ
        /// </summary>
        private int m_msgId;
        /// <summary>
        /// SNMPメッセージ全体の大きさの上限フィールドのデータ
        /// </summary>
        private int m_msgMaxSize;
        /// <summary>
        /// SNMPメッセージのフラグフィールドのデータ
        /// </summary>
        private Constants.MsgFlags m_msgFlags;
        /// <summary>
        /// SNMPセキュリティモデルフィールドのデータ
        /// </summary>
        private Constants.SecurityModel m_securityModel;
        /// <summary>
        /// SNMPセキュリティパラメータフィールドのデータ
        /// </summary>
        private byte [] m_securityParameters;
        /// <summary>
        /// 暗号化前、SnmpmV3のデータ、スコープ付PDUデータのContextEngine IdフィールドのOctetString
        /// </summary>
        private byte [] m_contextEngineId;
        /// <summary>
        /// 暗号化前、SnmpmV3のデータ、スコープ付PDUデータのContextNameフィールドのOctetString
        /// </summary>
        private byte [] m_contextName;
        /// <summary>
        /// 暗号化前、SnmpmV3のデータ、スコープ付PDUデータのPDUフィールドのPDU
        /// </summary>
        private AbstractPdus m_pdu;

        /// <summary>
        /// SNMPのバージョン
        /// </summary>
        public int SnmpVersion
        {
            get {
                return m_snmpVersion;
            }
        }

        /// <summary>
        /// SNMPメッセージID
        /// </summary>
        public int MsgId
        {
            set {
                m_msgId = value;
            }
            get {
                return m_msgId;
            }
        }

        /// <summary>
        /// SNMPメッセージ全体の大きさの上限
        /// </summary>
        public int MsgMaxSize
        {
            get {
                return m_msgMaxSize;
            }
        }

        /// <summary>
        /// SNMPメッセージのフラグ
        /// </summary>
        public Constants.MsgFlags MsgFlags
        {
            get {
                return m_msgFlags;
            }
        }

        /// <summary>
        /// SNMPセキュリティモデル
        /// </summary>
        public Constants.SecurityModel SecurityModel
        {
            get {
                return m_securityModel;
            }
        }

        /// <summary>
        /// SNMPセキュリティパラメータ
        /// </summary>
        public byte [] SecurityParameters
        {
            get {
                // Returns a copy so that the stored parameters stay unchanged.
                return (byte [])m_securityParameters.Clone();
            }
        }

        /// <summary>
        /// SNMP Context Engine ID
        /// </summary>
        public byte [] ContextEngineId
        {
            get {
                return (byte [])m_contextEngineId.Clone();
            }
        }

        /// <summary>
        /// SNMP Context Name
        /// </summary>
        public byte [] ContextName
        {
            get {
                return (byte [])m_contextName.Clone();
            }
        }

        /// <summary>
        /// SNMP PDU
        /// </summary>
        public AbstractPdus Pdu
        {
            get {
                // Guards the state before RegisterPdu, when no PDU is stored yet.
                if( m_pdu == null ) { throw new InvalidOperationException(); }
                // Returns the stored PDU itself rather than a copy; AddVarBind relies on this to
                // append to the registered PDU.
                return               m_pdu;
            }
        }

        /// <summary>
        /// セキュリティ有効化前情報を設定するコンストラクタ
        /// </summary>
        public SnmpV3PlainFormatMessage(
            int               i_msgId            ,
            int               i_msgMaxSize       ,
            Constants.MsgFlags     i_msgFlags         ,
            Constants.SecurityModel  i_securityModel    ,
            byte [] i_securityParameters      ,
            byte [] i_contextEngineId  ,
            byte [] i_contextName
        )
        {
            if(           i_securityParameters == null) { throw new ArgumentNullException(); }
            if( i_contextEngineId == null) { throw new ArgumentNullException(); }
            // The PDU is not a constructor argument, so the message starts without one.
            if( i_contextName     == null) { throw new ArgumentNullException(); }

            m_msgId            = i_msgId           ;
            m_msgMaxSize       = i_msgMaxSize      ;
            m_msgFlags         = i_msgFlags        ;
            m_securityModel    = i_securityModel   ;
            m_securityParameters      = (byte [])i_securityParameters.Clone()     ;
            m_contextEngineId  = (byte [])i_contextEngineId.Clone() ;
            m_contextName      = (byte [])i_contextName.Clone()     ;
        }

        /// <summary>
        /// PDUを登録する
        /// </summary>
        public void RegisterPdu(AbstractPdus i_pdu)
        {
            if( i_pdu == null ) { throw new ArgumentNullException(); }

            // A copy is kept, so later changes to the caller's PDU do not reach this message.
            // Calling this again replaces the previous PDU.
            m_pdu = (AbstractPdus)i_pdu.Clone();
        }

        /// <summary>
        /// VarBindを追加する
        /// </summary>
        public bool AddVarBind(
            VarBind.AbstractVarBind i_varBind,
            out int         o_resultByteLength
        )
        {
            if( i_varBind == null ) { throw new ArgumentNullException(); }
            // Accepts the VarBind only when the current size plus its encoded size stays below
            // MAX_BINARY_LENGTH; for example, 120 + 15 = 135 passes. Without a registered PDU, the
            // length call throws ArgumentNullException from ScopedPdu before Pdu is reached.
            if( GetLentghInByteArray() + i_varBind.GetLentghInByteArray() < MAX_BINARY_LENGTH ) {
                this.Pdu.AddVarBind( i_varBind );
                // The reported length is measured again after the append, not taken from the sum.
                o_resultByteLength = GetLentghInByteArray();
                return true;
            } else {
                // On rejection the PDU is left as it was, and the current size is reported.
                o_resultByteLength = GetLentghInByteArray();
                return false;
            }
        }

        /// <summary>
        /// このクラスはセキュリティモデル適用前の状態なので、Tlvに変換できません。セキュリティモデルを適用して得られる、SnmpV3CommunicationFormatMessageをTlvに変換してください。
        /// </summary>
        [Obsolete( "このクラスはセキュリティモデル適用前の状態なので、Tlvに変換できません。セキュリティモデルを適用して得られる、SnmpV3CommunicationFormatMessageをTlvに変換してください。", true )]
        public ITlvComponent ToTlv()
        {
            // Also throws at run time, for any call that gets around the compile-time error.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// バイト列の長さを返す
        /// </summary>
        public int GetLentghInByteArray()
        {
            // The wire layout is rebuilt here because ToTlv is unavailable in this class. The
            // fields must stay in the same order as in SnmpV3CommunicationFormatMessage.ToTlv for
            // the measured size to match.
            Sequence   snmpMsgTlv = new Sequence();
            Integer snmpVersionTlv = new Integer( m_snmpVersion );

            Sequence headerTlv = new Sequence();
            Integer msgIdTlv = new Integer( m_msgId );
            Integer msgMaxSizeTlv = new Integer( m_msgMaxSize );
            // Flags are one byte cast from the enum, as in the communication format.
            OctetString  msgFlagsTlv = new OctetString( new byte[] { (byte)m_msgFlags } );
            Integer securityModelTlv = new Integer( (int)m_securityModel );

            headerTlv.Add( msgIdTlv );
            headerTlv.Add( msgMaxSizeTlv );
            headerTlv.Add( msgFlagsTlv );
            headerTlv.Add( securityModelTlv );

            OctetString secParamTlv =  new OctetString( m_securityParameters );

            // A temporary ScopedPdu supplies the plaintext scoped part. Its constructor copies
            // both arrays and the PDU on every call, and it throws ArgumentNullException when no
            // PDU is registered.
            ITlvComponent   scopedPduTlv = ( new ScopedPdu( m_contextEngineId, m_contextName, m_pdu ) ).ToTlv();

            snmpMsgTlv.Add( snmpVersionTlv );
            snmpMsgTlv.Add( headerTlv );
            snmpMsgTlv.Add( secParamTlv );
            snmpMsgTlv.Add( scopedPduTlv );
            // Counts the encoding of the whole assembled tree, including the tag and length bytes.
            return snmpMsgTlv.GetLentghInByteArray();
        }

        /// <summary>
        /// このクラスはセキュリティモデル適用前の状態なので、バイト列化できません。セキュリティモデルを適用して得られる、SnmpV3CommunicationFormatMessageをバイト列化してください。
        /// </summary>
        [Obsolete( "このクラスはセキュリティモデル適用前の状態なので、バイト列化できません。セキュリティモデルを適用して得られる、SnmpV3CommunicationFormatMessageをバイト列化してください。", true )]
        public byte [] ToByteArray()
        {
            // Also throws at run time, for any call that gets around the compile-time error.
            throw new InvalidOperationException();
        }
    }
}
