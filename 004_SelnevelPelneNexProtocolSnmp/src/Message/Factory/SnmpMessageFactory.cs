/*
 * Reads the version field of an encoded SNMP message and hands decoding to a version-specific
 * factory. Create parses the bytes into a TLV tree and checks that the root is a Sequence whose
 * first child is an INTEGER. CreateSubFactory then maps version 0 to SnmpV1MessageFactory and
 * version 3 to SnmpV3MessageFactory. The chosen factory receives the original byte array and
 * parses it again from the start.
 */
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This Class has function which generates DataObject of an SNMP message
  /// from ASN.1-formated byte array.
  /// </summary>
  public class SnmpMessageFactory : ISnmpMessageFactory
  {
    /// <summary>
    /// Create SNMP message
    /// </summary>
    /// <param name="i_snmpMessageByteArray">SNMP message byte array</param>
    /// <returns><c>SNMP message</c> inheriting <c>ISnmpMessage</c> interface</returns>
    public ISnmpMessage Create(byte[] i_snmpMessageByteArray)
    {
      Tlv.Factory.TlvFactory tlvFactory = new Tlv.Factory.TlvFactory();
      // The cast throws InvalidCastException if the top-level TLV is not a Sequence.
      Tlv.Sequence tlvMessageNode = (Tlv.Sequence)tlvFactory.Create(i_snmpMessageByteArray);

      IEnumerator<Tlv.ITlvComponent> tlvMsgNodeEnumerator = tlvMessageNode.GetEnumerator();
      tlvMsgNodeEnumerator.MoveNext();
      if (tlvMsgNodeEnumerator.Current is Tlv.Sequence)
      {
        tlvMsgNodeEnumerator.MoveNext();
        if (tlvMsgNodeEnumerator.Current is Tlv.Integer)
        {
          ISnmpMessageFactory subFactory = CreateSubFactory(tlvMsgNodeEnumerator.Current);
          return subFactory.Create(i_snmpMessageByteArray);
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }

    private ISnmpMessageFactory CreateSubFactory(Tlv.ITlvComponent i_tlvVersionNode)
    {
      Tlv.Integer tlvVersionNode = i_tlvVersionNode as Tlv.Integer;
      if (tlvVersionNode != null)
      {
        // Any other version number, for example 1, throws NotSupportedException; a non-INTEGER
        // node throws StructureException.
        if (tlvVersionNode.Value == 0)
        {
          return new SnmpV1MessageFactory();
        }
        else if (tlvVersionNode.Value == 3)
        {
          return new SnmpV3MessageFactory();
        }
        else throw new System.NotSupportedException("");
      }
      else throw new StructureException();
    }
  }
}
