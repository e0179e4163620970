/*
 * Holds an already encrypted scoped PDU as opaque bytes behind IScopedPduData, so a message can
 * carry it in place of a plaintext ScopedPdu. The array is copied when the object is built and
 * again on every read. Serialization wraps the whole array in one OctetString TLV.
 */
using System;

using Selnevel.PelneNex.Protocol.Snmp.Tlv;

using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security
{
    /// <summary>
    /// Sequensceで囲まれた暗号化済PDUを保持できるクラス
    /// スコープ付PDUでは、PDULenフィールドを除いて暗号化する。
    /// したがって、暗号化済PDUはスコープ付PDUのPDULenフィールドを含む、PDUフィールドの最後までのデータ
    /// </summary>
    public class EncryptedPdu : IScopedPduData
    {
        /// <summary>
        /// 暗号化済PDUデータ
        /// </summary>
        private byte [] m_encryptedPduData;

        /// <summary>
        /// 暗号化済PDUデータ
        /// </summary>
        public byte [] EncryptedPduData
        {
            get {
                // Returns a copy so that a caller cannot change the stored bytes.
                return (byte [])m_encryptedPduData.Clone();
            }
        }

        /// <summary>
        /// 暗号化済PDUデータを設定するコンストラクタ
        /// i_encryptedPduData  暗号化済PDUデータ
        /// </summary>
        public EncryptedPdu(
            byte []  i_encryptedPduData
        )
        {
            // Null is rejected here, but an empty array is accepted.
            if( i_encryptedPduData == null ) { throw new ArgumentNullException(); }
            m_encryptedPduData  = (byte [])i_encryptedPduData.Clone();
        }

        /// <summary>
        /// データをTLV化する
        /// </summary>
        public ITlvComponent ToTlv()
        {
            return new Tlv.OctetString( m_encryptedPduData );
        }

        /// <summary>
        /// データの長さを返す
        /// </summary>
        public int GetLentghInByteArray()
        {
            // Measures the encoded TLV, so the count includes the OctetString tag and length bytes
            // as well as the data.
            return ToTlv().ToByteArray().Length;
        }

        /// <summary>
        /// ディープコピー
        /// </summary>
        public object Clone()
        {
            // The property already copies the bytes and the constructor copies them again, so the
            // clone shares no array with this instance.
            return new EncryptedPdu( this.EncryptedPduData );
        }
    }
}
