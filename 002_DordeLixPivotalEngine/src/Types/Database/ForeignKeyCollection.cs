/*
 * Exposes a set of foreign keys by position, by the column on their foreign-key side, and by
 * enumeration. A private helper chosen at creation supplies every answer. One helper wraps a live
 * IRFields collection and builds a new ForeignKey on each request, converting COM failures. The
 * other copies a supplied list into its own storage, together with a dictionary from column Id to
 * position. Both factories return null for null input, and ItemByColumn rejects a null column
 * before either helper is reached.
 */
#region Namespaces

using System;
using System.Collections;
using System.Collections.Generic;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

#endregion

namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// A collection of objects of type <see cref="ForeignKey"/>.
    /// </summary>
    public class ForeignKeyCollection : IEnumerable<ForeignKey>
    {
        #region Private data

        /// <summary>
        /// Assigned only by the constructors that take arguments. Count, the indexer, ItemByColumn
        /// and enumeration all forward to it.
        /// </summary>
        private IHelper m_helper;

        #endregion

        #region Private Constructors

        private ForeignKeyCollection()
        {
        }

        private ForeignKeyCollection(IRFields fields)
        {
            m_helper = new SystemHelper(fields);
        }

        private ForeignKeyCollection(List<ForeignKey> foreignKeys)
        {
            m_helper = new ProxyHelper(foreignKeys);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Creates a ForeignKeyCollection instance.
        /// </summary>
        /// <param name="fields">The corresponding Pivotal-specific collection of foreign keys.</param>
        /// <returns>A new instance.</returns>
        internal static ForeignKeyCollection Create(IRFields fields)
        {
            // A null fields object gives a null collection, not an empty one.
            if (fields == null)
            {
                return null;
            }

            return new ForeignKeyCollection(fields);
        }

        internal static ForeignKeyCollection Create(List<ForeignKey> foreignKeys)
        {
            if (foreignKeys == null)
            {
                return null;
            }

            return new ForeignKeyCollection(foreignKeys);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the number of foreign keys in the collection.
        /// </summary>
        public int Count => m_helper.Count;

        /// <summary>
        /// Gets a <see cref="ForeignKey"/> by index.
        /// </summary>
        /// <value>The <see cref="ForeignKey"/> at the specified index.</value>
        public ForeignKey this[int index] => m_helper[index];

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a ForeignKey from the collection by its corresponding column.
        /// <para>Will throw an exception if no corresponding ForeignKey is found.</para>
        /// </summary>
        public ForeignKey ItemByColumn(Column column)
        {
            // Null is rejected here, so neither helper ever reads the Id of a missing column.
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            return m_helper.ItemByColumn(column);
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator{T}"/> for the collection.
        /// </returns>
        public IEnumerator<ForeignKey> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// Non-generic enumeration hands back the same helper enumerator as the generic version.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
// ReSharper disable once ArrangeMethodOrOperatorBody
            return m_helper.GetEnumerator();
        }

        #endregion

        private class SystemHelper : IHelper
        {
            private readonly IRFields m_fields;

            internal SystemHelper(IRFields fields)
            {
                m_fields = fields;
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_fields.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ForeignKey this[int index]
            {
                get
                {
                    try
                    {
                        // ForeignKey.Create makes a new wrapper on each call, so two reads of the
                        // same index give two distinct objects over the same field.
                        return ForeignKey.Create(m_fields[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ForeignKey ItemByColumn(Column column)
            {
                try
                {
                    // The column is matched by its Id, passed to the collection's indexer as a
                    // byte array.
                    return ForeignKey.Create(m_fields[column.Id.ToByteArray()]);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IEnumerator<ForeignKey> GetEnumerator()
            {
                try
                {
                    // ForeignKey.Create is supplied as the conversion applied to each IRField that
                    // the underlying COM enumerator yields.
                    return new GenericWrapperEnumerator<ForeignKey, IRField>(ForeignKey.Create, m_fields.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Works on a snapshot: the constructor copies the given list, so later changes to the
        /// caller's list do not reach this collection.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private readonly List<ForeignKey> m_foreignKeys;
            private readonly Dictionary<Id, int> m_id2index;

            internal ProxyHelper(List<ForeignKey> foreignKeys)
            {
                m_foreignKeys = new List<ForeignKey>(foreignKeys.Count);
                m_id2index = new Dictionary<Id, int>(foreignKeys.Count);
                // Each key's position is recorded under its column Id. For keys on columns A and
                // B, the map becomes A→0 and B→1. Dictionary.Add throws ArgumentException when two
                // keys share a column Id, so duplicates stop construction.
                foreach (var foreignKey in foreignKeys)
                {
                    m_foreignKeys.Add(foreignKey);
                    m_id2index.Add(foreignKey.Column.Id, m_foreignKeys.Count - 1);
                }
            }

            public int Count => m_foreignKeys.Count;

            public ForeignKey this[int index]
            {
                get
                {
                    // The range is checked here so the exception names the index parameter. Valid
                    // indexes run from 0 to Count - 1.
                    if ((index < 0) || (index >= m_foreignKeys.Count))
                    {
                        throw new ArgumentOutOfRangeException(nameof(index));
                    }

                    return m_foreignKeys[index];
                }
            }

            public ForeignKey ItemByColumn(Column column)
            {
                // An unknown column throws ArgumentException instead of returning null, as the
                // public ItemByColumn documentation states.
                if (!m_id2index.TryGetValue(column.Id, out var index))
                {
// ReSharper disable once NotResolvedInText
                    throw new ArgumentException(CoreResource.ItemIdNotFound, nameof(column));
                }

                return m_foreignKeys[index];
            }

            /// <summary>
            /// Enumerates the private copy directly, in the order the keys were supplied.
            /// </summary>
            public IEnumerator<ForeignKey> GetEnumerator()
            {
                return m_foreignKeys.GetEnumerator();
            }
        }

        /// <summary>
        /// Shared by the live and in-memory implementations, so the outer class can forward to
        /// either one without knowing which it holds.
        /// </summary>
        private interface IHelper
        {
            int Count { get; }

            ForeignKey this[int index] { get; }
            ForeignKey ItemByColumn(Column column);

            IEnumerator<ForeignKey> GetEnumerator();
        }
    }
}
