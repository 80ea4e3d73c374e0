/*
 * Presents an indexable, enumerable list of OperationStatistics backed either by a COM collection
 * of statistics events or by an in-memory List. Create with a COM collection gives a SystemHelper,
 * which wraps each COM element in a new OperationStatistics on every index or enumeration and
 * converts COMException. Create with no argument gives a ProxyHelper holding the objects passed to
 * the internal Add. IRStatisticsEvents works only on the COM backing, and Add and Clear work only
 * on the list backing; each throws NotSupportedException on the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    public class OperationStatisticsCollection : IEnumerable<OperationStatistics>
    {
        #region Plumbing

        /// <summary>
        /// Fixed at construction, so an instance stays COM-backed or list-backed for its whole
        /// life.
        /// </summary>
        private IHelper m_helper;

        private OperationStatisticsCollection(global::Pivotal.Interop.Com.IRStatisticsEvents operations)
        {
            m_helper = new SystemHelper(operations);
        }

        private OperationStatisticsCollection()
        {
            m_helper = new ProxyHelper();
        }

        /// <summary>
        /// Creates a new instance of OperationStatisticsCollection.
        /// </summary>
        /// <param name="operations">A system object used to create an OperationStatisticsCollection.</param>
        /// <returns>A new OperationStatisticsCollection or null if operations is null.</returns>
        internal static OperationStatisticsCollection Create(global::Pivotal.Interop.Com.IRStatisticsEvents operations)
        {
            // A null COM collection gives null rather than an empty collection, so callers must
            // check the result.
            if (operations == null)
            {
                return null;
            }
            else
            {
                return new OperationStatisticsCollection(operations);
            }
        }

        /// <summary>
        /// Starts an empty list-backed collection that the engine fills through Add.
        /// </summary>
        internal static OperationStatisticsCollection Create()
        {
            return new OperationStatisticsCollection();
        }

        internal global::Pivotal.Interop.Com.IRStatisticsEvents IRStatisticsEvents
        {
            get
            {
                return m_helper.IRStatisticsEvents;
            }
        }

        /// <summary>
        /// Only list-backed collections accept additions; a COM-backed one throws
        /// NotSupportedException.
        /// </summary>
        internal void Add(OperationStatistics statistics)
        {
            m_helper.Add(statistics);
        }

        internal void Clear()
        {
            m_helper.Clear();
        }
        #endregion

        /// <summary>
        /// Gets the number of elements contained in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                return m_helper.Count;
            }
        }

        /// <summary>
        /// Gets the element at the specified index.
        /// </summary>
        /// <param name="index">The index of the OperationStatistics to get.</param>
        /// <returns>The OperationStatistics at the specified index.</returns>
        public OperationStatistics this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }

        /// <summary>
        /// Gets an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<OperationStatistics> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        #region System Helper

        private class SystemHelper : IHelper
        {
            private global::Pivotal.Interop.Com.IRStatisticsEvents m_operations;

            private SystemHelper()
            {
            }

            internal SystemHelper(global::Pivotal.Interop.Com.IRStatisticsEvents operations)
            {
                m_operations = operations;
            }

            public global::Pivotal.Interop.Com.IRStatisticsEvents IRStatisticsEvents
            {
                get
                {
                    return m_operations;
                }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        // Read from the COM object on every access; nothing is cached.
                        return m_operations.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public OperationStatistics this[int index]
            {
                get
                {
                    try
                    {
                        // Builds a new wrapper on every access, so reading one index twice gives
                        // two distinct objects over the same COM event, and a null COM element
                        // comes back as null.
                        return OperationStatistics.Create(m_operations[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public IEnumerator<OperationStatistics> GetEnumerator()
            {
                try
                {
                    // The factory passed in is OperationStatistics.Create, the same one the
                    // indexer uses. Only a COMException thrown while getting the COM enumerator is
                    // converted here.
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator<OperationStatistics, global::Pivotal.Interop.Com.IRStatisticsEvent>(OperationStatistics.Create, m_operations.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            public void Add(OperationStatistics statistics)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }
        }
        #endregion System Helper

        #region Proxy Helper

        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Holds the added objects as given; List accepts null and repeated entries and keeps
            /// insertion order for indexing.
            /// </summary>
            private List<OperationStatistics> m_statisticsCollection;

            internal ProxyHelper()
            {
                m_statisticsCollection = new List<OperationStatistics>();
            }

            public void Add(OperationStatistics statistics)
            {
                m_statisticsCollection.Add(statistics);
            }

            public void Clear()
            {
                m_statisticsCollection.Clear();
            }

            public global::Pivotal.Interop.Com.IRStatisticsEvents IRStatisticsEvents
            {
                get
                {
                    throw new NotSupportedException();
                }
            }

            public int Count
            {
                get
                {
                    return m_statisticsCollection.Count;
                }
            }

            public OperationStatistics this[int index]
            {
                get
                {
                    // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from
                    // List.
                    return m_statisticsCollection[index];
                }
            }

            public IEnumerator<OperationStatistics> GetEnumerator()
            {
                // Adding or clearing while this enumerator is in use makes its next MoveNext throw
                // InvalidOperationException.
                return m_statisticsCollection.GetEnumerator();
            }
        }
        #endregion Proxy Helper

        #region IHelper Interface

        /// <summary>
        /// Contract shared by both backings; each implements every member and throws
        /// NotSupportedException for the ones it cannot serve.
        /// </summary>
        private interface IHelper
        {
            global::Pivotal.Interop.Com.IRStatisticsEvents IRStatisticsEvents { get; }
            int Count { get; }
            OperationStatistics this[int index] { get; }

            IEnumerator<OperationStatistics> GetEnumerator();

            void Add(OperationStatistics statistics);
            void Clear();
        }

        #endregion IHelper Interface
    }
}
