/*
 * Decodes an SNMPv3 message into a SnmpV3CommunicationFormatMessage, without parsing the security
 * parameters or the scoped PDU. One enumerator walks the tree in order: the message Sequence,
 * version INTEGER 3, and a header Sequence with message id, maximum size, flags and security
 * model. It then reads the security parameters OCTET STRING and finally the scoped PDU data. Each
 * type mismatch, or a version other than 3, throws StructureException. The privacy bit in the
 * flags decides whether the last node is kept as a plaintext ScopedPdu or as encrypted bytes.
 */
using System.Collections.Generic;
using Selnevel.PelneNex.Protocol.Snmp.Message.Security;
using Selnevel.PelneNex.Protocol.Snmp.Tlv;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This Class has function which generates DataObject of an SNMPv3 message
  /// from ASN.1-formated byte array.
  /// </summary>
  public class SnmpV3MessageFactory : ISnmpMessageFactory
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
          if (((Integer)tlvMsgNodeEnumerator.Current).Value == 3)
          {
            tlvMsgNodeEnumerator.MoveNext();
            if (tlvMsgNodeEnumerator.Current is Sequence)
            {
              tlvMsgNodeEnumerator.MoveNext();
              if (tlvMsgNodeEnumerator.Current is Integer)
              {
                int messageId = ((Integer)tlvMsgNodeEnumerator.Current).Value;
                tlvMsgNodeEnumerator.MoveNext();
                if (tlvMsgNodeEnumerator.Current is Integer)
                {
                  int messageMaxSize = ((Integer)tlvMsgNodeEnumerator.Current).Value;
                  tlvMsgNodeEnumerator.MoveNext();
                  if (tlvMsgNodeEnumerator.Current is OctetString)
                  {
                    // Only the first byte of the flags OCTET STRING is used; an empty string
                    // throws IndexOutOfRangeException rather than StructureException.
                    Constants.MsgFlags messageFlags = (Constants.MsgFlags)((OctetString)tlvMsgNodeEnumerator.Current).ValueArray[0];
                    tlvMsgNodeEnumerator.MoveNext();
                    if (tlvMsgNodeEnumerator.Current is Integer)
                    {
                      // The security model number is cast to Constants.SecurityModel without
                      // checking that it names a defined member.
                      Constants.SecurityModel securityModel = (Constants.SecurityModel)((Integer)tlvMsgNodeEnumerator.Current).Value;
                      tlvMsgNodeEnumerator.MoveNext();
                      if (tlvMsgNodeEnumerator.Current is OctetString)
                      {
                        // Clone gives the message its own copy of the security parameter bytes,
                        // which are not decoded here.
                        byte[] securityParam = (byte[])((OctetString)tlvMsgNodeEnumerator.Current).ValueArray.Clone();

                        tlvMsgNodeEnumerator.MoveNext();
                        IScopedPduData scopedPduData;
                        // When the privacy bit is clear, the node is re-encoded with ToByteArray,
                        // whatever its TLV type, and passed whole to ScopedPdu. When the bit is
                        // set, the node must be an OCTET STRING, and only a copy of its contents
                        // becomes the EncryptedPdu.
                        if ((messageFlags & (Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag) != (Constants.MsgFlags)Constants.MsgFlagsBit.PrivFlag)
                        {
                          scopedPduData = new ScopedPdu(tlvMsgNodeEnumerator.Current.ToByteArray());
                        }
                        else
                        {
                          OctetString tlvEncScopedPdu = tlvMsgNodeEnumerator.Current as OctetString;
                          if (tlvEncScopedPdu == null)
                          {
                            throw new StructureException();
                          }
                          byte[] encScopedPdu = (byte[])tlvEncScopedPdu.ValueArray.Clone();

                          tlvMsgNodeEnumerator.MoveNext();
                          scopedPduData = new EncryptedPdu(encScopedPdu);
                        }

                        // messageId and messageMaxSize are stored as read, with no range check.
                        return new SnmpV3CommunicationFormatMessage(
                                    messageId
                                    , messageMaxSize
                                    , messageFlags
                                    , securityModel
                                    , securityParam
                                    , scopedPduData
                                   );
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
