/*
 * Decodes an SNMPv1 message: a Sequence holding version INTEGER 0, a community OCTET STRING and
 * one PDU. One enumerator reads these in that order, and a type mismatch or a version other than 0
 * throws StructureException. The PDU node goes to PdusFactory, and its result is attached to the
 * message through RegisterPdu.
 */
using System.Collections.Generic;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This Class has function which generates DataObject of an SNMPv1 message
  /// from ASN.1-formated byte array.
  /// </summary>
  public class SnmpV1MessageFactory : ISnmpMessageFactory
  {
    /// <summary>
    /// Create SNMP message
    /// </summary>
    /// <param name="i_snmpMessageByteArray">SNMP message byte array</param>
    /// <returns><c>SNMP message</c> inheriting <c>ISnmpMessage</c> interface</returns>
    public ISnmpMessage Create(byte[] i_snmpMessageByteArray)
    {
      TlvFactory tlvFactory = new TlvFactory();
      Sequence tlvMessageNode = (Sequence)tlvFactory.Create(i_snmpMessageByteArray);

      IEnumerator<ITlvComponent> tlvMsgNodeEnumerator = tlvMessageNode.GetEnumerator();
      tlvMsgNodeEnumerator.MoveNext();
      if (tlvMsgNodeEnumerator.Current is Sequence)
      {
        tlvMsgNodeEnumerator.MoveNext();
        if (tlvMsgNodeEnumerator.Current is Integer)
        {
          // The version is checked again here, so a direct call with a version 3 message fails
          // with StructureException rather than NotSupportedException.
          if (((Integer)tlvMsgNodeEnumerator.Current).Value == 0)
          {
            tlvMsgNodeEnumerator.MoveNext();
            if (tlvMsgNodeEnumerator.Current is OctetString)
            {
              byte[] communityValueArray = ((OctetString)tlvMsgNodeEnumerator.Current).ValueArray;

              // This moves onto the PDU node. PdusFactory starts its own enumeration from that
              // node, so only the node itself is passed on.
              tlvMsgNodeEnumerator.MoveNext();
              SnmpV1Message message = new SnmpV1Message(communityValueArray);

              PdusFactory pdusFactory = new PdusFactory();

              AbstractPdus pdu = pdusFactory.Create(tlvMsgNodeEnumerator.Current);
              message.RegisterPdu(pdu);

              return message;
            }
            else throw new StructureException();
          }
          else throw new StructureException();
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }
  }
}
