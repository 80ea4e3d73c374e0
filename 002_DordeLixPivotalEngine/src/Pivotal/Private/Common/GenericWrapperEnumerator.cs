/*
 * Adapts a non-generic COM enumerator to an IEnumerator of a wrapper type, building one wrapper
 * per MoveNext through the supplied delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Pivotal.Private.Common
{
    /// <summary>Enumerates an inner (COM) enumerator, wrapping each item as it is reached.</summary>
    internal class GenericWrapperEnumerator<TWrapper, TCom> : IEnumerator<TWrapper>
    {
        internal delegate TWrapper CreateDelegate(TCom item);

        private readonly CreateDelegate m_create;
        private readonly IEnumerator m_inner;
        private TWrapper m_current;

        internal GenericWrapperEnumerator(CreateDelegate create, IEnumerator inner)
        {
            m_create = create;
            m_inner = inner;
        }

        public TWrapper Current { get { return m_current; } }

        object IEnumerator.Current { get { return m_current; } }

        public bool MoveNext()
        {
            if (!m_inner.MoveNext())
            {
                // Clears Current at the end so it holds no stale wrapper.
                m_current = default(TWrapper);
                return false;
            }
            // The cast throws InvalidCastException when an item is not a TCom; each step calls
            // m_create once, so repeated reads of Current return the same wrapper.
            m_current = m_create((TCom)m_inner.Current);
            return true;
        }

        public void Reset()
        {
            m_inner.Reset();
            m_current = default(TWrapper);
        }

        public void Dispose()
        {
            (m_inner as IDisposable)?.Dispose();
        }
    }
}
