/*
 * Represents a Trap PDU. Instead of request ID and error fields, it carries an enterprise OID, an
 * agent address, a generic trap code, a specific trap code and a timestamp, plus the var-bind list
 * kept by AbstractPdus. Both array fields are copied on the way in and again on the way out, so no
 * caller holds a reference to the arrays stored in the PDU. ToTlv encodes the five fields in that
 * order as an OID, an IP address, two integers and time ticks, followed by the var-bind sequence.
 * Clone rebuilds the Trap through the six-argument constructor.
 */
namespace Selnevel.PelneNex.Protocol.Snmp.Message.Pdu
{
    using System;
    using System.Collections.Generic;

    using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
    using Selnevel.PelneNex.Protocol.Snmp.Tlv;
    using Constants = Selnevel.PelneNex.Protocol.Snmp.Message.Constants;
    using Integer = Selnevel.PelneNex.Protocol.Snmp.Tlv.Integer;
    using ObjectIdentifier = Selnevel.PelneNex.Protocol.Snmp.Tlv.ObjectIdentifier;
    using IpAddress = Selnevel.PelneNex.Protocol.Snmp.Tlv.IpAddress;
    using TimeTicks = Selnevel.PelneNex.Protocol.Snmp.Tlv.TimeTicks;

    /// <summary>
    /// Trap PDUを表すクラス
    /// </summary>
    public class Trap : AbstractPdus
    {
        private UInt32[] m_enterprise;
        /// <summary>
        /// トラップPDUのエンタープライズプロパティ
        /// </summary>
        public UInt32[] Enterprise
        {
            // Each read returns a new copy, so changing the returned array does not alter this
            // PDU. ToTlv reads through this property as well.
            get { return (UInt32[])m_enterprise.Clone(); }
        }

        private Byte[] m_agentAddr;
        /// <summary>
        /// トラップPDUのエージェントアドレスプロパティ
        /// </summary>
        public Byte[] AgentAddr
        {
            get { return (Byte[])m_agentAddr.Clone(); }
        }

        private Constants.GenericTrap m_genericTrap;
        /// <summary>
        /// トラップPDUの汎用トラッププロパティ
        /// </summary>
        public Constants.GenericTrap GenericTrap
        {
            get { return m_genericTrap; }
        }

        private Int32 m_specificTrap;
        /// <summary>
        /// トラップPDUの特定トラッププロパティ
        /// </summary>
        public Int32 SpecificTrap
        {
            get { return m_specificTrap; }
        }

        private UInt32 m_timeStamp;
        /// <summary>
        /// トラップPDUのタイムスタンププロパティ
        /// </summary>
        public UInt32 TimeStamp
        {
            get { return m_timeStamp; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_enterprise">トラップPDUのエンタープライズ</param>
        /// <param name="i_agentAddr">トラップPDUのエージェントアドレス</param>
        /// <param name="i_genericTrap">トラップPDUの汎用トラップ</param>
        /// <param name="i_specificTrap">トラップPDUの特定トラップ</param>
        /// <param name="i_timeStamp">トラップPDUのタイムスタンプ</param>
        public Trap(UInt32[] i_enterprise, Byte[] i_agentAddr, 
            Constants.GenericTrap i_genericTrap, Int32 i_specificTrap, UInt32 i_timeStamp)
        {
            // Both arrays are copied, so later changes by the caller do not reach the PDU. A null
            // enterprise or agent address makes the Clone call here throw a
            // NullReferenceException.
            this.m_enterprise = (UInt32[])i_enterprise.Clone();
            this.m_agentAddr = (Byte[])i_agentAddr.Clone();
            this.m_genericTrap = i_genericTrap;
            this.m_specificTrap = i_specificTrap;
            this.m_timeStamp = i_timeStamp;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="i_enterprise">トラップPDUのエンタープライズ</param>
        /// <param name="i_agentAddr">トラップPDUのエージェントアドレス</param>
        /// <param name="i_genericTrap">トラップPDUの汎用トラップ</param>
        /// <param name="i_specificTrap">トラップPDUの特定トラップ</param>
        /// <param name="i_timeStamp">トラップPDUのタイムスタンプ</param>
        /// <param name="i_varBindList">トラップPDUのパラメータリスト</param>
        public Trap(UInt32[] i_enterprise, Byte[] i_agentAddr,
            Constants.GenericTrap i_genericTrap, Int32 i_specificTrap, UInt32 i_timeStamp, IList<AbstractVarBind> i_varBindList )
        {
            this.m_enterprise = (UInt32[])i_enterprise.Clone();
            this.m_agentAddr = (Byte[])i_agentAddr.Clone();
            this.m_genericTrap = i_genericTrap;
            this.m_specificTrap = i_specificTrap;
            this.m_timeStamp = i_timeStamp;
            // Unlike the arrays, the var-bind list is kept by reference, so the caller's list and
            // this PDU see the same additions.
            this.m_varBindList = i_varBindList;
        }

        /// <summary>
        /// コピーインターフェースのオーバーライド
        /// </summary>
        /// <returns>コピーされたオブジェクト</returns>
        public override Object Clone()
        {
            // The constructor copies both arrays again, so the clone never shares them with the
            // source. The var-bind list is rebuilt from GetVarBindList, giving the clone its own
            // list of the same var-bind objects.
            return new Trap(this.m_enterprise, (Byte[])this.m_agentAddr.Clone(), this.m_genericTrap, this.m_specificTrap, this.m_timeStamp, new List<AbstractVarBind>(GetVarBindList()));
        }

        /// <summary>
        /// TLV型に変換
        /// </summary>
        /// <returns>変換されたTLV型</returns>
        public override ITlvComponent ToTlv()
        {
            TrapPdu trapPdu = new TrapPdu();
            ObjectIdentifier enterPriseTlv = new ObjectIdentifier(Enterprise);
            IpAddress agentAddrTlv = new IpAddress(AgentAddr);
            // The generic trap enum is encoded as its underlying number, while the timestamp goes
            // in as a TimeTicks TLV rather than a plain integer.
            Integer genericTrapTlv = new Integer((Int32)GenericTrap);
            Integer specificTrapTlv = new Integer(SpecificTrap);
            TimeTicks timeStampTlv = new TimeTicks(TimeStamp);
            Sequence varBindsSeqTlv = new Sequence();
            AbstractVarBind[] varBinds = GetVarBindList();

            // The add order is the encoded field order: enterprise, agent address, generic trap,
            // specific trap, timestamp, then the var-bind sequence, which is present even when
            // empty.
            trapPdu.Add(enterPriseTlv);
            trapPdu.Add(agentAddrTlv);
            trapPdu.Add(genericTrapTlv);
            trapPdu.Add(specificTrapTlv);
            trapPdu.Add(timeStampTlv);
            for (int i = 0; i < varBinds.Length; i++ )
            {
                varBindsSeqTlv.Add(varBinds[i].ToTlv());
            }
            trapPdu.Add(varBindsSeqTlv);
            return trapPdu;
        }
    }
}
