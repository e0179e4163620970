/*
 * Turns one varbind TLV, a Sequence of an OBJECT IDENTIFIER name followed by a value, into a typed
 * VarBind object, and also offers a lighter structural check. Create walks the node with one
 * enumerator, reads the name, then picks the VarBind class whose name matches the value's TLV
 * type. A wrong layout throws StructureException, while an unmatched value type throws
 * NotSupportedException, so callers such as PdusFactory can see either kind. ValidateStructure
 * checks the layout without building anything.
 */
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This Class has function which generates DataObject of VarBind
  /// from TLV.
  /// </summary>
  public class VarBindFactory
  {
    /// <summary>
    /// Create VarBind
    /// </summary>
    /// <param name="i_tlvNode"><c>TLV</c></param>
    /// <returns><c>VarBind</c> which inherits <c>AbstractVarBind</c> class</returns>

    public AbstractVarBind Create(ITlvComponent i_tlvNode)
    {
      System.Collections.Generic.IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvNode.GetEnumerator();
      // The first element is the varbind node itself, which must be a Sequence; the next is its
      // first child, the name.
      tlvNodeEnumerator.MoveNext();
      if (tlvNodeEnumerator.Current is Tlv.Sequence)
      {
        tlvNodeEnumerator.MoveNext();
        if (tlvNodeEnumerator.Current is Tlv.ObjectIdentifier)
        {
          uint[] objectIdentifierValueArray = ((Tlv.ObjectIdentifier)tlvNodeEnumerator.Current).ValueArray;
          // Moves to the value child; nothing after it in the Sequence is read.
          tlvNodeEnumerator.MoveNext();

          if (tlvNodeEnumerator.Current is Tlv.Counter32)
          {
            return new VarBind.Counter32(
              objectIdentifierValueArray
              , ((Tlv.Counter32)tlvNodeEnumerator.Current).Value);
          }
          else if (tlvNodeEnumerator.Current is Tlv.Counter64)
          {
            return new VarBind.Counter64(
              objectIdentifierValueArray
              , ((Tlv.Counter64)tlvNodeEnumerator.Current).Value);
          }
          else if (tlvNodeEnumerator.Current is Tlv.Gauge32)
          {
            return new VarBind.Gauge32(
              objectIdentifierValueArray
              , ((Tlv.Gauge32)tlvNodeEnumerator.Current).Value);
          }
          else if (tlvNodeEnumerator.Current is Tlv.Integer)
          {
            return new VarBind.Integer(
              objectIdentifierValueArray
              , ((Tlv.Integer)tlvNodeEnumerator.Current).Value);
          }
          else if (tlvNodeEnumerator.Current is Tlv.IpAddress)
          {
            return new VarBind.IpAddress(
              objectIdentifierValueArray
              , ((Tlv.IpAddress)tlvNodeEnumerator.Current).ValueArray);
          }
          else if (tlvNodeEnumerator.Current is Tlv.Null)
          {
            // Null, NoSuchObject, NoSuchInstance and EndOfMibView carry no value, so only the name
            // is stored.
            return new VarBind.Null(
              objectIdentifierValueArray);
          }
          else if (tlvNodeEnumerator.Current is Tlv.ObjectIdentifier)
          {
            // An OBJECT IDENTIFIER value yields two OID arrays: the name and the value.
            return new VarBind.ObjectIdentifier(
              objectIdentifierValueArray
              , ((Tlv.ObjectIdentifier)tlvNodeEnumerator.Current).ValueArray);
          }
          else if (tlvNodeEnumerator.Current is Tlv.OctetString)
          {
            return new VarBind.OctetString(
              objectIdentifierValueArray
              , ((Tlv.OctetString)tlvNodeEnumerator.Current).ValueArray);
          }
          else if (tlvNodeEnumerator.Current is Tlv.Opaque)
          {
            return new VarBind.Opaque(
              objectIdentifierValueArray
              , ((Tlv.Opaque)tlvNodeEnumerator.Current).ValueArray);
          }
          else if (tlvNodeEnumerator.Current is Tlv.TimeTicks)
          {
            return new VarBind.TimeTicks(
              objectIdentifierValueArray
              , ((Tlv.TimeTicks)tlvNodeEnumerator.Current).Value);
          }
          else if (tlvNodeEnumerator.Current is Tlv.NoSuchObject)
          {
            return new VarBind.NoSuchObject(
              objectIdentifierValueArray
              );
          }
          else if (tlvNodeEnumerator.Current is Tlv.NoSuchInstance)
          {
            return new VarBind.NoSuchInstance(
              objectIdentifierValueArray
              );
          }
          else if (tlvNodeEnumerator.Current is Tlv.EndOfMibView)
          {
            return new VarBind.EndOfMibView(
              objectIdentifierValueArray
              );
          }
          else
          {
            throw new System.NotSupportedException();
          }
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }

    /// <summary>
    /// Verify the structure of the VarBind TLV
    /// </summary>
    /// <param name="i_tlvNode"><c>TLV</c></param>
    public bool ValidateStructure(ITlvComponent i_tlvNode)
    {
      // Returns false instead of throwing for a non-Sequence node or a non-OBJECT IDENTIFIER name.
      // For the value, it does not test the types that Create matches; it only rejects
      // Tlv.NotSupported and constructed AbstractConstructorTlv nodes.
      System.Collections.Generic.IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvNode.GetEnumerator();
      tlvNodeEnumerator.MoveNext();
      if (tlvNodeEnumerator.Current is Tlv.Sequence)
      {
        tlvNodeEnumerator.MoveNext();
        if (tlvNodeEnumerator.Current is Tlv.ObjectIdentifier)
        {
          tlvNodeEnumerator.MoveNext();
          if (tlvNodeEnumerator.Current is Tlv.NotSupported)
          {
            return false;
          }
          else if (tlvNodeEnumerator.Current is Tlv.AbstractConstructorTlv)
          {
            return false;
          }

          // Any other value type passes, and children after the value are not checked.
          return true;
        }
        else return false;
      }
      else return false;
    }
  }
}
