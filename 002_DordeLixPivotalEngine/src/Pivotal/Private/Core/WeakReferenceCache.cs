using System;
using System.Collections.Generic;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// A thread-safe cache holding its values by weak reference: a value nobody else holds may be
    /// collected, and the key then reads as missing.
    /// </summary>
    public class WeakReferenceCache<TKey, TValue> where TValue : class
    {
        private readonly Dictionary<TKey, WeakReference<TValue>> m_items = new Dictionary<TKey, WeakReference<TValue>>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (m_items)
            {
                WeakReference<TValue> reference;
                value = null;
                if (!m_items.TryGetValue(key, out reference))
                    return false;
                if (reference.TryGetTarget(out value))
                    return true;
                m_items.Remove(key);
                return false;
            }
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (m_items)
                {
                    m_items[key] = new WeakReference<TValue>(value);
                }
            }
        }
    }
}
