/*
 * Signals that a TLV node has an unexpected type or position.
 */
using System;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  [Serializable()]
  public class StructureException : System.Exception
  {

  }
}
