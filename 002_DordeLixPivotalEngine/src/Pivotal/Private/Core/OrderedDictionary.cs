/*
 * Pairs a Dictionary for lookups with a List of keys that records insertion order; every mutator
 * updates both, so enumeration, Keys and Values follow the order in which keys were first added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pivotal.Private.Core
{
    /// <summary>A dictionary that keeps insertion order; Keys and Values are lists with matching positions.</summary>
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_dict;
        private readonly List<TKey> m_keys;

        public OrderedDictionary() : this(0) { }

        public OrderedDictionary(int capacity)
        {
            m_dict = new Dictionary<TKey, TValue>(capacity);
            m_keys = new List<TKey>(capacity);
        }

        public int Count { get { return m_dict.Count; } }

        public IList<TKey> Keys { get { return m_keys.AsReadOnly(); } }

        /// <summary>
        /// Builds a new list from m_keys on every read, so each read costs O(n) and returns a
        /// snapshot that later changes do not show.
        /// </summary>
        public IList<TValue> Values { get { return m_keys.Select(k => m_dict[k]).ToList().AsReadOnly(); } }

        ICollection<TKey> IDictionary<TKey, TValue>.Keys { get { return Keys; } }

        ICollection<TValue> IDictionary<TKey, TValue>.Values { get { return Values; } }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly { get { return false; } }

        public TValue this[TKey key]
        {
            get { return m_dict[key]; }
            set
            {
                // Assigning to an existing key keeps its original position; only a new key is
                // appended.
                if (!m_dict.ContainsKey(key))
                    m_keys.Add(key);
                m_dict[key] = value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            // Dictionary.Add throws on a duplicate key before m_keys is touched, so the list never
            // holds the same key twice.
            m_dict.Add(key, value);
            m_keys.Add(key);
        }

        public bool ContainsKey(TKey key) { return m_dict.ContainsKey(key); }

        public bool TryGetValue(TKey key, out TValue value) { return m_dict.TryGetValue(key, out value); }

        public bool Remove(TKey key)
        {
            if (!m_dict.Remove(key))
                return false;
            // List.Remove scans the keys, so removal is O(n).
            m_keys.Remove(key);
            return true;
        }

        public void Clear()
        {
            m_dict.Clear();
            m_keys.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Adding or removing during enumeration changes m_keys and makes the list enumerator
            // throw; replacing the value of an existing key does not.
            foreach (TKey key in m_keys)
                yield return new KeyValuePair<TKey, TValue>(key, m_dict[key]);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) { Add(item.Key, item.Value); }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).Contains(item);
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (var pair in this)
                array[arrayIndex++] = pair;
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes the entry only when both the key and the value match, using the dictionary's
            // pair comparison.
            return ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);
        }
    }
}
