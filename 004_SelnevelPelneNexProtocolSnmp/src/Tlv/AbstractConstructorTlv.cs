/*
 * Base for TLV nodes that contain other TLV nodes. ToByteArray serializes every child recursively
 * and joins the results into the value, beta. It then puts the tag bytes (gamma) and the length of
 * beta (alpha) in front, giving tag, length, value order. Children come from Add or, in
 * subclasses, from m_tlvFactory, and the generic enumerator walks them depth first.
 */
using Selnevel.PelneNex.Protocol.Snmp.Tlv.Factory;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv
{
    public abstract class AbstractConstructorTlv : ITlvComponent
    {

        /// <summary>
        /// Set by each subclass constructor; cast to uint, it picks the tag bytes written at the
        /// start of the output.
        /// </summary>
        protected Constants.TagId m_DataType;
        /// <summary>
        /// The live list returned by GetChildrenList, so additions through either path show up in
        /// the next ToByteArray. Subclass constructors may replace it with a list built by the
        /// factory.
        /// </summary>
        protected IList<ITlvComponent> m_childrenList = new List<ITlvComponent>();
        protected TlvFactory m_tlvFactory = new TlvFactory();

        public void Add(ITlvComponent i_iTlvComponent)
        {
            m_childrenList.Add(i_iTlvComponent);
        }

        public bool HasChild()
        {
            if (m_childrenList.Count != 0) { return true;}
            else { return false; }
        }

        public IList<ITlvComponent> GetChildrenList()
        {
            return m_childrenList;
        }

        public int GetDataType()
        {
            return (int)m_DataType;
        }

        /// <summary>
        /// Encodes the whole subtree again on every call, so the cost grows with the size of the
        /// tree.
        /// </summary>
        public int GetLentghInByteArray()
        {
            return this.ToByteArray().Length;
        }

        public byte[] ToByteArray()
        {
            Utility.TlvBitConverter bitConverter = new Utility.TlvBitConverter();

            // 子を配列に入れて、合計の長さを測る。子の配列はβの長さ計算に必要
            List<byte[]> tempChildrenByteArrays = new List<byte[]>();
            int tempBetaLength = 0;
            if (this.HasChild())
            {
                // Children are serialized before anything else because alpha encodes beta's total
                // size. For example, children of 3 and 4 bytes give a 7-byte beta, and alpha
                // encodes 7.
                var tempIterator = this.GetChildrenList().GetEnumerator();
                while (tempIterator.MoveNext())
                {
                    var temp = tempIterator.Current.ToByteArray();
                    tempChildrenByteArrays.Add(temp);
                    tempBetaLength += temp.Length;
                }
            }

            // βの作成
            byte[] beta = new byte[tempBetaLength];
            {
                int tempLengthCounter = 0;
                var tempIterator = tempChildrenByteArrays.GetEnumerator();
                while (tempIterator.MoveNext())
                {
                    var tempByteArray = tempIterator.Current;
                    for (int i = 0; i < tempByteArray.Length; i++)
                    {
                        beta[tempLengthCounter + i] = tempByteArray[i];
                    }

                    tempLengthCounter += tempByteArray.Length;
                }
            }

            // α,γ,の作成
            byte[] alpha = bitConverter.GetBytesFromLength((uint)beta.Length);
            byte[] gamma = bitConverter.GetBytesFromTagId((uint)this.m_DataType);

            // αβγを結合してreturn
            byte[] result = new byte[gamma.Length + alpha.Length + beta.Length];
            {
                for (int i = 0; i < gamma.Length; i++)
                {
                    result[i] = gamma[i];
                }
                for (int i = 0; i < alpha.Length; i++)
                {
                    result[gamma.Length + i] = alpha[i];
                }
                for (int i = 0; i < beta.Length; i++)
                {
                    result[gamma.Length + alpha.Length + i] = beta[i];
                }
            }

            return result;
        }

        public IEnumerator<ITlvComponent> GetEnumerator()
        {
            return new Enumerator.DepthFirstOrder(this);
        }

        /// <summary>
        /// Throws InvalidOperationException, so iteration works only through
        /// IEnumerable&lt;ITlvComponent&gt;. A foreach over a variable typed as non-generic
        /// IEnumerable fails.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new InvalidOperationException();
        }

    }
}
