/*
 * Base for TLV leaves that have no children: Add throws, HasChild is false and the child list is
 * empty. Subclasses set m_DataType and supply ToByteArray, and length and enumeration are built on
 * those.
 */
using System;
using System.Collections.Generic;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Enumerator;
using System.Collections;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public abstract class AbstractPrimitiveTlv : ITlvComponent
    {
        protected Constants.TagId m_DataType;
        protected TlvBitConverter m_tlvBitConverter = new TlvBitConverter();
        public abstract byte[] ToByteArray();

        public void Add(ITlvComponent i_iTlvComponent)
        {
            throw new InvalidOperationException();
        }
        public bool HasChild()
        {
            return false;
        }
        public IList<ITlvComponent> GetChildrenList()
        {
            // Returns a new empty list on each call, so adding to the returned list has no effect
            // on this node.
            return new List<ITlvComponent>();
        }

        public int GetDataType()
        {
            return (int)m_DataType;
        }

        public int GetLentghInByteArray()
        {
            return ToByteArray().Length;
        }

        public IEnumerator<ITlvComponent> GetEnumerator()
        {
            return new DepthFirstOrder(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new InvalidOperationException();
        }

    }
}
