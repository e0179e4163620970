/*
 * Turns a PDU TLV subtree into a PDU object. Create tests the node's own TLV type and routes it to
 * one of three builders: one for the trap layout, one for GetBulk, and createPdu for every other
 * PDU type, which all share the request-id, error-status and error-index layout. Each builder
 * walks the children in a fixed order with a fresh enumerator and throws StructureException on the
 * first child of the wrong type. It then passes the varbind list node to createVarBindList, which
 * hands each element to VarBindFactory. createPduInstance tests the node type a second time to
 * pick the concrete class for the shared layout, and ValidateStructure reports whether Create
 * succeeds.
 */
using System.Collections.Generic;
using Selnevel.PelneNex.Protocol.Snmp.Message.Pdu;
using Selnevel.PelneNex.Protocol.Snmp.Message.VarBind;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This Class has function which generates DataObject of PDUs
  /// from TLV.
  /// </summary>
  public class PdusFactory
  {
    /// <summary>
    /// Create PDU
    /// </summary>
    /// <param name="i_tlvPdusNode"><c>TLV</c></param>
    /// <returns><c>PDU</c> inheriting <c>AbstractPdus</c> class</returns>

    public AbstractPdus Create(ITlvComponent i_tlvPdusNode)
    {
      // The enumerator yields the PDU node itself first, so one MoveNext is enough to test the
      // node's own TLV type; no child is read here.
      IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvPdusNode.GetEnumerator();
      tlvNodeEnumerator.MoveNext();
      if (tlvNodeEnumerator.Current is Tlv.GetResponsePdu)
      {
        // Request, response, inform, report and SNMPv2 trap PDUs share one layout, so all of them
        // go to createPdu, which later tests the type again to choose the class.
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.GetRequestPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.GetNextRequestPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.SetRequestPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.TrapPdu)
      {
        // The trap PDU has its own field layout (enterprise OID, agent address, generic and
        // specific trap, time stamp) and so its own builder.
        return createTrapPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.InformRequestPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.ReportPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.SNMPv2TrapPdu)
      {
        return createPdu(i_tlvPdusNode);
      }
      else if (tlvNodeEnumerator.Current is Tlv.GetBulkPdu)
      {
        // GetBulk uses the second and third INTEGER slots as non-repeaters and max-repetitions, so
        // it needs its own builder.
        return createGetBulkPdu(i_tlvPdusNode);
      }

      // Any TLV type not matched above, including a plain Sequence, is rejected as a structure
      // error.
      throw new StructureException();
    }

    /// <summary>
    /// Verify the structure of the PDU TLV
    /// </summary>
    /// <param name="i_tlvPdusNode"><c>TLV</c></param>
    public bool ValidateStructure(ITlvComponent i_tlvPdusNode)
    {
      try
      {
        // The full PDU, with all its varbinds, is built and then discarded. Any exception yields
        // false, not only StructureException; for example, an unknown varbind value type raises
        // NotSupportedException from VarBindFactory.
        Create(i_tlvPdusNode);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Reads the three leading INTEGER children in order; a non-INTEGER child at any of these
    /// positions throws StructureException. No value is range-checked, and errorStatus is cast to
    /// Constants.ErrorStatus as it is, so an out-of-range number becomes an undefined enum value.
    /// </summary>
    private AbstractPdus createPdu(ITlvComponent i_tlvPdusNode)
    {
      IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvPdusNode.GetEnumerator();
      // The first MoveNext lands on the PDU node itself, and the second moves to its first child,
      // the request-id.
      tlvNodeEnumerator.MoveNext();

      tlvNodeEnumerator.MoveNext();
      int requestId = 0;

      if (tlvNodeEnumerator.Current is Tlv.Integer)
      {
        requestId = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
        tlvNodeEnumerator.MoveNext();

        int errorStatus = 0;
        if (tlvNodeEnumerator.Current is Tlv.Integer)
        {
          errorStatus = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
          tlvNodeEnumerator.MoveNext();

          int errorIndex = 0;
          if (tlvNodeEnumerator.Current is Tlv.Integer)
          {
            errorIndex = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
            // After the error-index, the enumerator sits on the varbind list node, which
            // createVarBindList enumerates again from its own root.
            tlvNodeEnumerator.MoveNext();

            List<AbstractVarBind> varBindList = createVarBindList(tlvNodeEnumerator.Current);

            // The original PDU node, not the enumerator, is passed so that its TLV type can select
            // the concrete class.
            return createPduInstance(i_tlvPdusNode
                      , requestId
                      , (Constants.ErrorStatus)errorStatus
                      , errorIndex
                      , varBindList);
          }
          else throw new StructureException();
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }

    /// <summary>
    /// Follows the same walk as createPdu, but stores the second and third INTEGER children as
    /// non-repeaters and max-repetitions and builds a GetBulk directly. For example, children 7, 0,
    /// 10 give request-id 7, non-repeaters 0 and max-repetitions 10.
    /// </summary>
    private AbstractPdus createGetBulkPdu(ITlvComponent i_tlvPdusNode)
    {
      IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvPdusNode.GetEnumerator();
      tlvNodeEnumerator.MoveNext();

      tlvNodeEnumerator.MoveNext();
      int requestId = 0;

      if (tlvNodeEnumerator.Current is Tlv.Integer)
      {
        requestId = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
        tlvNodeEnumerator.MoveNext();

        int nonRepeaters = 0;
        if (tlvNodeEnumerator.Current is Tlv.Integer)
        {
          nonRepeaters = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
          tlvNodeEnumerator.MoveNext();

          int maxRepetitions = 0;
          if (tlvNodeEnumerator.Current is Tlv.Integer)
          {
            maxRepetitions = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
            tlvNodeEnumerator.MoveNext();

            List<AbstractVarBind> varBindList = createVarBindList(tlvNodeEnumerator.Current);

            return new GetBulk(requestId
                      , nonRepeaters
                      , maxRepetitions
                      , varBindList);
          }
          else throw new StructureException();
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }

    /// <summary>
    /// Expects the children in this order: OBJECT IDENTIFIER enterprise, IpAddress agent address,
    /// INTEGER generic trap, INTEGER specific trap, TimeTicks time stamp, then the varbind list.
    /// Each mismatch throws StructureException, and genericTrapValue is cast to
    /// Constants.GenericTrap without a range check.
    /// </summary>
    private AbstractPdus createTrapPdu(ITlvComponent i_tlvPdusNode)
    {
      IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvPdusNode.GetEnumerator();
      tlvNodeEnumerator.MoveNext();

      tlvNodeEnumerator.MoveNext();
      uint[] enterpriseValueArray = null;
      if (tlvNodeEnumerator.Current is Tlv.ObjectIdentifier)
      {
        enterpriseValueArray = ((Tlv.ObjectIdentifier)tlvNodeEnumerator.Current).ValueArray;
        tlvNodeEnumerator.MoveNext();

        byte[] agentAddressValueArray = null;
        if (tlvNodeEnumerator.Current is Tlv.IpAddress)
        {
          agentAddressValueArray = ((Tlv.IpAddress)tlvNodeEnumerator.Current).ValueArray;
          tlvNodeEnumerator.MoveNext();

          int genericTrapValue = 0;
          if (tlvNodeEnumerator.Current is Tlv.Integer)
          {
            genericTrapValue = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
            tlvNodeEnumerator.MoveNext();

            int specificTrapValue = 0;
            if (tlvNodeEnumerator.Current is Tlv.Integer)
            {
              specificTrapValue = ((Tlv.Integer)tlvNodeEnumerator.Current).Value;
              tlvNodeEnumerator.MoveNext();

              uint timeStampValue = 0;
              if (tlvNodeEnumerator.Current is Tlv.TimeTicks)
              {
                timeStampValue = ((Tlv.TimeTicks)tlvNodeEnumerator.Current).Value;
                tlvNodeEnumerator.MoveNext();

                List<AbstractVarBind> varBindList = createVarBindList(tlvNodeEnumerator.Current);

                return new Pdu.Trap(enterpriseValueArray
                          , agentAddressValueArray
                          , (Constants.GenericTrap)genericTrapValue
                          , specificTrapValue
                          , timeStampValue
                          , varBindList);
              }
              else throw new StructureException();
            }
            else throw new StructureException();
          }
          else throw new StructureException();
        }
        else throw new StructureException();
      }
      else throw new StructureException();
    }

    /// <summary>
    /// The node must be a Sequence; an empty Sequence yields an empty list rather than an error.
    /// </summary>
    private List<AbstractVarBind> createVarBindList(ITlvComponent i_tlvVarBindListNode)
    {
      IEnumerator<ITlvComponent> tlvNodeEnumerator = i_tlvVarBindListNode.GetEnumerator();
      tlvNodeEnumerator.MoveNext();

      List<AbstractVarBind> varBindList = new List<AbstractVarBind>();
      if (tlvNodeEnumerator.Current is Tlv.Sequence)
      {
        // MoveNext returns false when the Sequence has no children, and in that case the loop is
        // skipped.
        if (tlvNodeEnumerator.MoveNext())
        {
          VarBindFactory varBindFactory = new VarBindFactory();

          // Each pass builds one VarBind from the current node and then calls SkipChildren; the
          // loop stops when SkipChildren returns false. The enumerator must be a
          // Tlv.Enumerator.DepthFirstOrder, or the cast throws InvalidCastException.
          do
          {
            varBindList.Add(varBindFactory.Create(tlvNodeEnumerator.Current));
          } while (((Tlv.Enumerator.DepthFirstOrder)tlvNodeEnumerator).SkipChildren());
        }

        return varBindList;
      }
      else throw new StructureException();
    }

    /// <summary>
    /// Chooses the concrete PDU class from the node's TLV type and passes the shared fields through
    /// unchanged.
    /// </summary>
    private AbstractPdu createPduInstance(ITlvComponent i_tlvPduNode
              , int i_requestId
              , Constants.ErrorStatus i_errorStatus
              , int i_errorIndex
              , IList<AbstractVarBind> i_varBindList)
    {
      if (i_tlvPduNode is Tlv.GetResponsePdu)
      {
        return new Pdu.GetResponse(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.GetRequestPdu)
      {
        return new Pdu.GetRequest(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.GetNextRequestPdu)
      {
        return new Pdu.GetNextRequest(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.SetRequestPdu)
      {
        return new Pdu.SetRequest(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.TrapPdu)
      {
        // Create sends trap and GetBulk nodes to their own builders, so createPdu never reaches
        // this branch or the GetBulk one below; both throw ArgumentException rather than
        // StructureException.
        throw new System.ArgumentException();
      }
      else if (i_tlvPduNode is Tlv.InformRequestPdu)
      {
        return new Pdu.InformRequest(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.ReportPdu)
      {
        return new Pdu.Report(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.SNMPv2TrapPdu)
      {
        return new Pdu.SNMPv2Trap(i_requestId
                    , i_errorStatus
                    , i_errorIndex
                    , i_varBindList);
      }
      else if (i_tlvPduNode is Tlv.GetBulkPdu)
      {
        throw new System.ArgumentException();
      }

      throw new StructureException();
    }
  }
}
