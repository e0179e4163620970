using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    /// <summary>
    /// One TLV (tag, length, value); enumerating it walks the tree depth first.
    /// </summary>
    public interface ITlvComponent : IEnumerable<ITlvComponent>
    {
        void Add(ITlvComponent i_iTlvComponent);
        IList<ITlvComponent> GetChildrenList();
        int GetDataType();
        int GetLentghInByteArray();
        byte[] ToByteArray();
    }

    /// <summary>
    /// A value that converts itself into a TLV.
    /// </summary>
    public interface ITlvConvertable
    {
    }
}
