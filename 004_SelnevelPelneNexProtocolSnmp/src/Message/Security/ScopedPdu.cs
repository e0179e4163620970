/*
 * Models a plaintext scoped PDU: a context engine ID, a context name and an SNMP PDU, which
 * together form one Sequence. It can be built from the three parts or parsed from bytes. When
 * parsing, TlvFactory splits the input and PdusFactory turns the fourth component into an
 * AbstractPdus. Every array and the PDU are copied on the way in and on the way out, so an
 * instance never shares state with its callers. ToTlv writes the fields in the same order the byte
 * constructor reads them.
 */
using System;
using System.Collections.Generic;

using Selnevel.PelneNex.Protocol.Snmp.Tlv;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Security
{
    /// <summary>
    /// Sequensceで囲まれたPDUを保持できるクラス
    /// </summary>
    public class ScopedPdu : IScopedPduData
    {
        /// <summary>
        /// コンテキストエンジンID
        /// </summary>
        private byte [] m_contextEngineId;
        /// <summary>
        /// コンテキスト名
        /// </summary>
        private byte [] m_contextName;
        /// <summary>
        /// Data
        /// </summary>
        private AbstractPdus m_data_in_snmpV2cFromat;

        /// <summary>
        /// コンテキストエンジンID
        /// </summary>
        public byte [] ContextEngineId
        {
            get {
                return (byte [])m_contextEngineId.Clone();
            }
        }

        /// <summary>
        /// コンテキスト名
        /// </summary>
        public byte [] ContextName
        {
            get {
                return (byte [])m_contextName.Clone();
            }
        }

        /// <summary>
        /// Data
        /// </summary>
        public AbstractPdus Data
        {
            get {
                // Hands out a clone, so changes to the returned PDU do not reach this instance.
                return (AbstractPdus)m_data_in_snmpV2cFromat.Clone();
            }
        }

        /// <summary>
        /// コンテキストエンジンID、コンテキスト名、PDUを設定するコンストラクタ
        /// </summary>
        public ScopedPdu(
            byte []        i_contextEngineId,
            byte []        i_contextName,
            AbstractPdus i_pdu
        )
        {
            // All three parts are required, but empty arrays are accepted.
            if(          i_contextEngineId == null ) { throw new ArgumentNullException(); }
            if(          i_contextName == null ) { throw new ArgumentNullException(); }
            if(          i_pdu == null ) { throw new ArgumentNullException(); }

            this.m_contextEngineId = (byte [])i_contextEngineId.Clone();
            this.m_contextName     = (byte [])i_contextName.Clone();
            this.m_data_in_snmpV2cFromat = (AbstractPdus)i_pdu.Clone();
        }

        /// <summary>
        /// バイト列を設定するコンストラクタ
        /// i_byteArray スコープ付PDUをバイト列化したもの
        /// 例外 WrongDataException
        /// 例外 Snmp.Tlv.Factory.StructureException
        /// 例外 Snmp.Tlv.Factory.UnsupportedClassException
        /// 例外 Snmp.Tlv.Factory.UnsupportedFormatException
        /// 例外 StructureException
        /// 例外 UnsupportedClassException
        /// 例外 UnsupportedFormatException　
        /// </summary>
        public ScopedPdu( byte [] i_byteArray )
        {
            // The code expects the enumeration to yield the outer Sequence first and then its
            // fields in order. The results of MoveNext are not checked; only the type of Current
            // is.
            IEnumerator<ITlvComponent>   arrayEnum = (new TlvFactory()).Create( i_byteArray ).GetEnumerator();
            arrayEnum.MoveNext();
            if( arrayEnum.Current as Sequence != null ) {
                // 先頭要素Sequence
                arrayEnum.MoveNext();

                // A non-Sequence first element ends in StructureException, and so does any
                // expected OctetString that turns out to be another type.
                if( arrayEnum.Current as OctetString != null ) {
                    // Context Engine IDの分離、取得
                    byte [] contextEngineId = (byte [])((arrayEnum.Current as OctetString).ValueArray.Clone());
                    arrayEnum.MoveNext();

                    if( arrayEnum.Current as OctetString != null ) {
                        // Context Nameの分離、取得
                        byte [] contextName = (byte [])((arrayEnum.Current as OctetString).ValueArray.Clone());
                        arrayEnum.MoveNext();

                        // PdusFactory picks the concrete PDU type from the fourth component, and
                        // its exceptions pass through unchanged because nothing here catches them.
                        AbstractPdus pdu = (new PdusFactory()).Create( arrayEnum.Current );
                        this.m_contextEngineId = (byte [])contextEngineId.Clone();
                        this.m_contextName = (byte [])contextName.Clone();
                        this.m_data_in_snmpV2cFromat = (AbstractPdus)pdu.Clone();
                    } else { throw new Factory.StructureException(); }
                } else { throw new Factory.StructureException(); }
            } else { throw new Factory.StructureException(); }
        }

        /// <summary>
        /// ディープコピー
        /// </summary>
        public object Clone()
        {
            // The arrays are copied here and again by the constructor, so the clone is fully
            // independent.
            return new ScopedPdu( (byte [])this.m_contextEngineId.Clone(), (byte [])this.m_contextName.Clone(), (AbstractPdus)this.m_data_in_snmpV2cFromat.Clone() );
        }

        /// <summary>
        /// データをTLV化する
        /// </summary>
        public ITlvComponent ToTlv()
        {
            // The order engine ID, name, PDU must match the parsing constructor so that bytes
            // produced from ToTlv can be read back.
            Sequence pduSeq     = new Sequence();
            OctetString contextEngineId    = new OctetString( m_contextEngineId );
            OctetString contextName = new OctetString( m_contextName );
            ITlvComponent pdu  = m_data_in_snmpV2cFromat.ToTlv();
            pduSeq.Add( contextEngineId );
            pduSeq.Add( contextName );
            pduSeq.Add( pdu );
            return pduSeq;
        }

        /// <summary>
        /// データの長さを返す
        /// </summary>
        public int GetLentghInByteArray()
        {
            // Builds and encodes the whole tree to count its bytes, so the result includes every
            // tag and length byte and each call costs a full serialization.
            return ToTlv().ToByteArray().Length;
        }
    }
}
