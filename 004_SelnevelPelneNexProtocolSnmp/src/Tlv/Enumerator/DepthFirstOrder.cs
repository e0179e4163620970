using Selnevel.PelneNex.Protocol.Snmp.Tlv.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Selnevel.PelneNex.Protocol.Snmp.Tlv.Enumerator
{
    /// <summary>
    /// TLV iterator with depth first order
    /// </summary>
    public class DepthFirstOrder : System.Collections.Generic.IEnumerator<ITlvComponent>
    {
        /// <summary>
        /// The list of the iterator that is used for iterating
        /// </summary>
        private Stack<IEnumerator<ITlvComponent>> m_childrenIteratorStack;

        /// <summary>
        /// The current component
        /// </summary>
        private ITlvComponent m_currentComponent;

        /// <summary>
        /// The initial component
        /// </summary>
        private readonly ITlvComponent m_initialComponent;

        /// <summary>
        /// The initial stack item
        /// </summary>
        private readonly IEnumerator<ITlvComponent> m_initialStackItem;

        /// <summary>
        /// Gets the current TLV.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        /// <exception cref="System.InvalidOperationException">MoveNext method must be called beforehand or all the Tlv components are iterated.</exception>
        public ITlvComponent Current
        {
            get
            {
                if (m_currentComponent != null)
                {
                    return m_currentComponent;
                }

                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets the current TLV.
        /// </summary>
        /// <value>
        /// The current.
        /// </value>
        /// <exception cref="System.InvalidOperationException">MoveNext method must be called beforehand or all the Tlv components are iterated.</exception>
        object System.Collections.IEnumerator.Current
        {
            get
            {
                if (m_currentComponent != null)
                {
                    return m_currentComponent;
                }

                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DepthFirstOrder"/> class.
        /// </summary>
        /// <param name="i_iTlvComponent">The i i TLV component.</param>
        public DepthFirstOrder(ITlvComponent i_iTlvComponent)
        {
            // NOTE: Visitor will receive only the child of Sequence

            m_initialComponent = new Tlv.Sequence();
            // The argument is wrapped in a new Sequence so the root itself is returned first. This
            // is why the depth is counted from the stack size.
            m_initialComponent.Add(i_iTlvComponent);

            m_initialStackItem = m_initialComponent.GetChildrenList().GetEnumerator();

            m_childrenIteratorStack = new Stack<IEnumerator<ITlvComponent>>();
            m_childrenIteratorStack.Push(m_initialStackItem);

            m_currentComponent = null;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the enumerator was successfully advanced to the next element; <c>false</c> if the enumerator has passed the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            // Repeat to iterate while the iterator stack is not empty
            while (this.m_childrenIteratorStack.Count != 0)
            {
                // An exhausted enumerator is popped and not pushed again, so the walk goes back up
                // to its parent.
                var stackItem = m_childrenIteratorStack.Pop();

                if (stackItem.MoveNext())
                {
                    // Store new current element
                    m_currentComponent = stackItem.Current;

                    // Push processed item
                    m_childrenIteratorStack.Push(stackItem);

                    // Push Enumerator of the children of new current element that is processed next time
                    m_childrenIteratorStack.Push(m_currentComponent.GetChildrenList().GetEnumerator());

                    return true;
                }
            }

            // Current throws after the end, as it does before the first MoveNext.
            m_currentComponent = null;
            return false;
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            m_childrenIteratorStack.Clear();

            // Reset on the List enumerator restarts it, and all the child enumerators are dropped.
            m_initialStackItem.Reset();
            m_childrenIteratorStack.Push(m_initialStackItem);

            m_currentComponent = null;
        }

        /// <summary>
        /// Skips the children of the current element and advances to the next element.
        /// </summary>
        /// <returns><c>true</c> if the enumerator was advanced; <c>false</c> if all elements are iterated.</returns>
        public bool SkipChildren()
        {
            // Discard the enumerator of the children of the current element
            if (this.m_childrenIteratorStack.Count != 0)
            {
                // The top of the stack is the children enumerator of the current element, so
                // popping it skips the whole subtree.
                this.m_childrenIteratorStack.Pop();

                return this.MoveNext();
            }
            else
            {
                m_currentComponent = null;
                return false;
            }
        }

        /// <summary>
        /// Gets the depth. (the minimum depth is 0 as a root)
        /// </summary>
        /// <returns>depth of the current element</returns>
        public int GetDepth()
        {
            // The root has two enumerators on the stack, the wrapper and its own children, which
            // gives depth 0. Each nested level adds one.
            return m_childrenIteratorStack.Count - 2;
        }
    }
}
