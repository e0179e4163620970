using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;
using Integer = Selnevel.PelneNex.Protocol.Snmp.Tlv.Integer;

namespace Selnevel.PelneNex.Protocol.Snmp.Message
{
    /// <summary>
    /// Version 1 message: a sequence of version 0, the community octet string and one PDU, limited
    /// to MAX_BINARY_LENGTH bytes when encoded.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification="Instantiated by factory class."), 
    SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification="this class will be used by many people.")]
    public class SnmpV1Message : ISnmpMessage, ITlvConvertable
    {
        /// <summary>
        /// for the maximum length of UDP transmission message.
        /// </summary>
        public const int MAX_BINARY_LENGTH = 484; 

        private const int m_snmpVersion = 0x0;
        private byte[] m_community;
        private AbstractPdus m_pdu;

        public int SnmpVersion => m_snmpVersion;
        public AbstractPdus Pdu
        {
            get
            {
                if (m_pdu == null)
                {
                    throw new InvalidOperationException();
                }
                return m_pdu;
            }
        }

        /// <summary>
        /// SnmpV1Message method
        /// </summary>
        /// <param name="i_communty">community byte array</param>
        /// <exception cref="ArgumentNullException">i_communityがNullの場合。</exception>
        public SnmpV1Message(byte[] i_communty)
        {
            if (i_communty == null)
            {
                throw new ArgumentNullException();
            }
            // Takes a copy, so later changes to the caller's array do not reach the message.
            m_community = (byte[])i_communty.Clone();
        }

        /// <summary>
        /// v1 method
        /// </summary>
        /// <param name="i_communty">community string</param>
        /// <param name="i_encoding">the encoding of the byte sequence.</param>
        /// <exception cref="ArgumentNullException">i_communtyがNULLの場合。</exception>
        public SnmpV1Message(string i_communty, Encoding i_encoding)
            : this(i_encoding.GetBytes(i_communty))
        {
        }

        /// <summary>
        /// Register SNMP pdu.
        /// </summary>
        /// <param name="i_pdu">SNMP pdu.</param>
        /// <exception cref="ArgumentNullException">i_pduがNullの場合。</exception>
        public void RegisterPdu(AbstractPdus i_pdu)
        {
            if (i_pdu == null)
            {
                throw new ArgumentNullException();
            }

            // Keeps a clone, so var binds added to the caller's PDU after this call are not sent.
            m_pdu = (AbstractPdus)i_pdu.Clone();
        }

        /// <summary>
        /// SnmpV1Message method
        /// </summary>
        /// <returns>community byte array</returns>
        public byte[] GetCommunityName()
        {
            return (byte[])m_community.Clone();
        }

        /// <summary>
        /// v1 method
        /// </summary>
        /// <param name="i_encoding">the encoding of the byte sequence.</param>
        /// <returns>community string</returns>
        /// <exception cref="ArgumentNullException">i_encodingがNULLの場合。</exception>
        public string GetCommunityName(Encoding i_encoding)
        {
            if (i_encoding == null)
            {
                throw new ArgumentNullException();
            }

            return i_encoding.GetString(m_community);
        }

        /// <summary>
        /// add specified VarBind.
        /// </summary>
        /// <param name="i_varBind">varBind to add.</param>
        /// <param name="o_resultByteLength">resulting bytelength.</param>
        /// <returns>true if the varBind was added, false otherwise.</returns>
        /// <exception cref="ArgumentNullException">i_varBindがNullのとき</exception>
        public bool AddVarBind(AbstractVarBind i_varBind, out int o_resultByteLength)
        {
            if (i_varBind == null)
            {
                throw new ArgumentNullException();
            }

            // The limit is strict: a var bind that would make the message exactly 484 bytes is
            // refused. Needs a registered PDU, because Pdu throws until one is set.
            if (GetLentghInByteArray() + i_varBind.GetLentghInByteArray() < MAX_BINARY_LENGTH)
            {
                Pdu.AddVarBind(i_varBind);
                o_resultByteLength = GetLentghInByteArray();
                return true;
            }
            o_resultByteLength = GetLentghInByteArray();
            return false;
        }

        /// <summary>
        /// convert to tlv.
        /// </summary>
        /// <returns>the tlv.</returns>
        public ITlvComponent ToTlv()
        {
            var baseSeq = new Sequence();
            var version = new Integer(m_snmpVersion);
            var comu = new Tlv.OctetString(m_community);
            ITlvComponent pdu = Pdu.ToTlv();

            baseSeq.Add(version);
            baseSeq.Add(comu);
            baseSeq.Add(pdu);
            return baseSeq;
        }

        /// <summary>
        /// get the bytelength.
        /// </summary>
        /// <returns>the bytelength.</returns>
        public int GetLentghInByteArray()
        {
            // Builds the whole TLV on every call, so the cost grows with the message size.
            return ToTlv().GetLentghInByteArray();
        }

        /// <summary>
        /// convert to the array.
        /// </summary>
        /// <returns>the byte aray.</returns>
        public byte[] ToByteArray()
        {
            // Throws rather than truncate when the encoded message is over 484 bytes.
            if (MAX_BINARY_LENGTH < GetLentghInByteArray())
            {
                throw new InvalidOperationException();
            }

            return ToTlv().ToByteArray();
        }
    }
}
