/*
 * Represents an SNMPv3 message after the security model has been applied, ready to be encoded for
 * sending. It keeps the header fields, the security parameters and an IScopedPduData, which may be
 * a plaintext ScopedPdu or an EncryptedPdu. ToTlv nests these as the version, a header Sequence,
 * the parameters and the scoped data. Input arrays and the scoped data are copied at construction,
 * and MsgId is the only field with a setter. The PDU-editing members are marked as compile errors
 * and throw, because the PDU may be encrypted and cannot be read or changed here.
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
    public class SnmpV3CommunicationFormatMessage : ISnmpMessage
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
        /// 暗号化後、復号化前、SnmpmV3のデータ、スコープ付PDUデータ
        /// </summary>
        private IScopedPduData m_iScopedPduData;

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
                // The value is stored exactly as passed in; nothing compares it with the encoded
                // length.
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
                // Returns a copy, so the stored parameters cannot be changed through this
                // property.
                return (byte [])m_securityParameters.Clone();
            }
        }

        /// <summary>
        /// スコープ付PDUデータ(暗号化前後のどちらか)
        /// </summary>
        public IScopedPduData ScopedPduData {
            get {
                // Returns the stored object itself, not a clone like the one the constructor makes
                // on the way in.
                return m_iScopedPduData;
            }
        }

        /// <summary>
        /// 暗号化処理後のScopedPduDataのPDUは閲覧できないので、このI/Fは使えません
        /// </summary>
        [Obsolete("暗号化処理後のScopedPduDataのPDUは閲覧できないので、このI/Fは使えません", true)]
        public AbstractPdus Pdu
        {
            get {
                // The Obsolete error flag blocks direct calls at compile time; a call that still
                // gets here, for example by reflection, throws.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// セキュリティ有効化後情報を設定するコンストラクタ
        /// </summary>
        public SnmpV3CommunicationFormatMessage(
            int                i_msgId,
            int                i_msgMaxSize,
            Constants.MsgFlags i_msgFlags,
            Constants.SecurityModel i_securityModel,
            byte [] i_securityParameters,
            IScopedPduData i_iScopedPduData
        )
        {
            if(           i_securityParameters == null) { throw new ArgumentNullException(); }
            // Header integers and enums are stored as given with no range check; only the two
            // references are tested for null.
            if(                      i_iScopedPduData == null) { throw new ArgumentNullException(); }

            m_msgId            = i_msgId           ;
            m_msgMaxSize       = i_msgMaxSize      ;
            m_msgFlags         = i_msgFlags        ;
            m_securityModel    = i_securityModel   ;
            m_securityParameters      = (byte [])i_securityParameters.Clone()     ;
            // Clone returns object, so the copy is cast back to IScopedPduData, and the caller's
            // instance is not kept.
            m_iScopedPduData   = (IScopedPduData)i_iScopedPduData.Clone()  ;
        }

        /// <summary>
        /// 暗号化処理後のScopedPduDataにはPDUは登録できないので、このI/Fは使えません
        /// </summary>
        [Obsolete("暗号化処理後のScopedPduDataにはPDUは登録できないので、このI/Fは使えません", true)]
        public void RegisterPdu(AbstractPdus i_pdu)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// 暗号化処理後のScopedPduDataにはVarBindを追加できないので、このI/Fは使えません
        /// </summary>
        [Obsolete("暗号化処理後のScopedPduDataにはVarBindを追加できないので、このI/Fは使えません", true)]
        public bool AddVarBind(VarBind.AbstractVarBind i_varBind,out int o_resultByteLength)
        {
            // The out parameter is never assigned because the method always throws before it can
            // return.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// シーケンス
        /// 　整数          バージョン=3
        /// 　シーケンス    SNMPヘッダデータ
        /// 　　　整数　　メッセージID
        /// 　　　整数　　メッセージ全体の大きさの上限
        /// 　　　.節6.2.2.1.1.5 参照
        /// 　　　オクテット列 フラグ
        /// 　　　　　　　　　　 リプライ可能	報告	暗号化	認証
        /// 　　　　　　　　 0  =     0               +    0   +   0
        /// 　　　　　　　　 1  =     0               +    0   +   1
        /// 　　　　　　　　 3  =     0               +    1   +   1
        /// 　　　　　　　　 4  =     1               +    0   +   0
        /// 　　　　　　　　 5  =     1               +    0   +   1
        /// 　　　　　　　　 7  =     1               +    1   +   1
        /// 　　　整数　　セキュリティモデル (占有されている値
        /// 　　　　　　 0 	セキュリティなし
        /// 　　　　　　 1 	SNMPv1
        /// 　　　　　　 2 	SNMPv2c
        /// 　　　　　　 3 	USM
        /// 　オクテット列　セキュリティパラメータ
        /// 　スコープ付PDU
        /// </summary>
        public ITlvComponent ToTlv()
        {
            Sequence snmpMsgTlv   = new Sequence();
            Integer  versionTlv   = new Integer( m_snmpVersion );
            Sequence headerDataTlv = new Sequence();
            Integer  msgIdTlv         = new Integer( m_msgId       );
            Integer  msgMaxSizeTlv    = new Integer( m_msgMaxSize  );
            // Flags go out as a one-byte OctetString. The enum is cast to byte, so a flag value of
            // 5, for example, becomes the single byte 0x05.
            OctetString msgFlagsTlv   = new OctetString( new byte[] { (byte)m_msgFlags } );
            // The security model is written as the integer value of its enum.
            Integer  secModelTlv      = new Integer( (int)m_securityModel );
            OctetString secParamTlv   =  new OctetString( m_securityParameters );
            headerDataTlv.Add( msgIdTlv      );
            headerDataTlv.Add( msgMaxSizeTlv );
            headerDataTlv.Add( msgFlagsTlv   );
            headerDataTlv.Add( secModelTlv   );
            // The stored data decides the shape of this element: a ScopedPdu yields a Sequence,
            // and an EncryptedPdu yields a single OctetString.
            ITlvComponent globalDataTlv = this.m_iScopedPduData.ToTlv();

            // The order of these appends sets the order on the wire, so moving them changes the
            // encoding.
            snmpMsgTlv.Add( versionTlv    );
            snmpMsgTlv.Add( headerDataTlv );
            snmpMsgTlv.Add( secParamTlv   );
            snmpMsgTlv.Add( globalDataTlv );
            return snmpMsgTlv;
        }

        /// <summary>
        /// バイト列の長さを返す
        /// </summary>
        public int GetLentghInByteArray()
        {
            // Builds the full TLV tree just to count its bytes, so each call costs a complete
            // encoding.
            return ToTlv().GetLentghInByteArray();
        }

        /// <summary>
        /// byte型配列に変換した値を返す
        /// </summary>
        public byte [] ToByteArray()
        {
            // The TLV tree is built twice here, once to measure it and once to encode it.
            if( GetLentghInByteArray() > MAX_BINARY_LENGTH ) { throw new InvalidOperationException(); }
            return ToTlv().ToByteArray();
        }
    }
}
