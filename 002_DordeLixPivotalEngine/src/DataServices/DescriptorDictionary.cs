/*
 * Maps Id keys to strings by passing every read and write straight to one inner OrderedDictionary.
 * It can be built empty, with a starting capacity, or by reading a count of entries and then that
 * many entries from a stream. Pair-based members are implemented explicitly, so callers normally
 * use the keyed Add, Remove, TryGetValue and indexer. Keys and Values are public as lists.
 */
using Pivotal.Private.Core;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.DataServices
{
    public sealed class DescriptorDictionary : IDictionary<Id, string>
    {
        /// <summary>
        /// The only storage; no member keeps state of its own.
        /// </summary>
        private OrderedDictionary<Id, string> m_dict;

        #region Constructors

        internal DescriptorDictionary()
        {
            m_dict = new OrderedDictionary<Id, string>();
        }

        internal DescriptorDictionary(int capacity)
        {
            m_dict = new OrderedDictionary<Id, string>(capacity);
        }

        /// <summary>
        /// Reads a count first and uses it both as the capacity and as the number of entries. Each
        /// entry is an Id built from exactly Id.IdLength bytes, followed by its string. A count of
        /// 3 reads three Id/string pairs in stream order.
        /// </summary>
        internal DescriptorDictionary(StreamReaderHelper reader)
        {
            int capacity = reader.ReadInt();

            m_dict = new OrderedDictionary<Id, string>(capacity);
            for (int i = 0; i < capacity; i++)
            {
                Id id = Id.Create(reader.ReadBytes(Id.IdLength));
                string value = reader.ReadAsCRString();
                m_dict.Add(id, value);
            }
        }

        #endregion

        #region Implementation of ICollection<KeyValuePair<Id, string>>

        /// <summary>
        /// Adding a pair splits it into key and value and uses the same keyed Add as the public
        /// method.
        /// </summary>
        void ICollection<KeyValuePair<Id, string>>.Add(KeyValuePair<Id, string> item)
        {
            m_dict.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            m_dict.Clear();
        }

        bool ICollection<KeyValuePair<Id, string>>.Contains(KeyValuePair<Id, string> item)
        {
            return ((ICollection<KeyValuePair<Id, string>>)m_dict).Contains(item);
        }

        void ICollection<KeyValuePair<Id, string>>.CopyTo(KeyValuePair<Id, string>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<Id, string>>)m_dict).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return m_dict.Count; }
        }

        public bool IsReadOnly
        {
            // Always false, because Add, Remove, Clear and the indexer setter all change the inner
            // dictionary.
            get { return false; }
        }

        bool ICollection<KeyValuePair<Id, string>>.Remove(KeyValuePair<Id, string> item)
        {
            return ((ICollection<KeyValuePair<Id, string>>)m_dict).Remove(item);
        }

        #endregion

        #region Implementation of IEnumerable<KeyValuePair<Id, string>>

        IEnumerator<KeyValuePair<Id, string>> IEnumerable<KeyValuePair<Id, string>>.GetEnumerator()
        {
            return m_dict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_dict.GetEnumerator();
        }

        #endregion

        #region Implementation of IDictionary<Id, string>

        public void Add(Id key, string value)
        {
            m_dict.Add(key, value);
        }

        public bool ContainsKey(Id key)
        {
            return m_dict.ContainsKey(key);
        }

        /// <summary>
        /// The interface view and the public list property return the same inner Keys object, and
        /// likewise for Values.
        /// </summary>
        ICollection<Id> IDictionary<Id, string>.Keys
        {
            get { return m_dict.Keys; }
        }

        public IList<Id> Keys
        {
            get { return m_dict.Keys; }
        }

        public bool Remove(Id key)
        {
            return m_dict.Remove(key);
        }

        public bool TryGetValue(Id key, out string value)
        {
            return m_dict.TryGetValue(key, out value);
        }

        ICollection<string> IDictionary<Id, string>.Values
        {
            get { return m_dict.Values; }
        }

        public IList<string> Values
        {
            get { return m_dict.Values; }
        }

        public string this[Id key]
        {
            get { return m_dict[key]; }
            set { m_dict[key] = value; }
        }

        #endregion
    }
}
