/*
 * Lists ServerCallStatistics entries, either as a view over a COM events collection or as an
 * in-memory list. SystemHelper wraps each COM event in a new ServerCallStatistics at the moment it
 * is indexed or enumerated. ProxyHelper stores the instances handed to Add. Count, the indexer and
 * enumeration forward to whichever helper the chosen Create overload installed.
 */
using System.Collections;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    #region ServerCallStatisticsCollection Class
    /// <summary>
    /// Represents a collection of <see cref='ServerCallStatistics'/> objects.
    /// </summary>
    /// <overloads>
    /// <summary>
    /// Represents a collection of <see cref='ServerCallStatistics'/> objects.
    /// Provides access to the individual objects contained within this collection.
    /// </summary>
    /// </overloads>
    public class ServerCallStatisticsCollection : System.Collections.Generic.IEnumerable<ServerCallStatistics>
    {
        #region Data Members
        /// <summary>
        /// Fixed by the constructor for the life of the collection.
        /// </summary>
        IHelper m_helper;
        #endregion

        #region internal
        private ServerCallStatisticsCollection()
        {
            m_helper = new ProxyHelper();
        }

        private ServerCallStatisticsCollection(global::Pivotal.Interop.Com.IRMTStatisticsEvents calls)
        {
            m_helper = new SystemHelper(calls);
        }

        internal static ServerCallStatisticsCollection Create(global::Pivotal.Interop.Com.IRMTStatisticsEvents calls)
        {
            // A null COM collection gives null rather than an empty wrapper. The parameterless
            // Create is the way to get an empty list.
            if (calls == null)
            {
                return null;
            }
            return new ServerCallStatisticsCollection(calls);
        }

        internal static ServerCallStatisticsCollection Create()
        {
            return new ServerCallStatisticsCollection();
        }

        internal global::Pivotal.Interop.Com.IRMTStatisticsEvents IRMTStatisticsEvents
        {
            get
            {
                return m_helper.IRMTStatisticsEvents;
            }
        }

        /// <summary>
        /// Add and Clear let this assembly fill or empty an in-memory collection.
        /// </summary>
        internal void Add(ServerCallStatistics serverCallStatistics)
        {
            m_helper.Add(serverCallStatistics);
        }

        internal void Clear()
        {
            m_helper.Clear();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns the number of <see cref="ServerCallStatistics"/> objects in this collection.
        /// </summary>
        /// <returns>
        /// A System.Int32 value that corresponds to the number of <see cref="ServerCallStatistics"/> objects
        /// that are a member of this collection.
        /// </returns>
        public int Count
        {
            get
            {
                // In COM mode this is read from the COM collection on every call, so it follows
                // that collection's current contents.
                return m_helper.Count;
            }
        }

        /// <summary>
        /// Returns the member of this collection at a specified index.
        /// </summary>
        /// <param name="index">The member number of this collection to return.</param>
        /// <returns>
        /// A <see cref="ServerCallStatistics"/> object that corresponds to the server statistics with
        /// the specified index value.
        /// </returns>
        public ServerCallStatistics this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }
        #endregion

        #region IEnumerable<ServerCallStatistics> Members
        /// <summary>
        /// Provides the IEnumerator object needed to implement the IEnumerable interface.
        /// </summary>
        /// <returns>
        /// An enumerator instance that provides stepwise access to the 
        /// members of this collection.
        /// </returns>
        public IEnumerator<ServerCallStatistics> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }
        #endregion

        #region IEnumerable Members
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator is the generic one, since IEnumerator<T> also implements
            // IEnumerator.
            return m_helper.GetEnumerator();
        }
        #endregion

        #region SystemHelper
        /// <summary>
        /// Reads through to the COM collection on each access, so Count and the items follow the
        /// COM object's current contents.
        /// </summary>
        class SystemHelper : IHelper
        {
            #region Data Members
            private global::Pivotal.Interop.Com.IRMTStatisticsEvents m_calls;
            #endregion

            #region private
            private SystemHelper()
            {
            }
            #endregion

            #region internal
            internal SystemHelper(global::Pivotal.Interop.Com.IRMTStatisticsEvents calls)
            {
                m_calls = calls;
            }
            #endregion

            #region IHelper Members
            public global::Pivotal.Interop.Com.IRMTStatisticsEvents IRMTStatisticsEvents
            {
                get
                {
                    return m_calls;
                }
            }
            #endregion

            #region Public Properties
            public int Count
            {
                get
                {
                    try
                    {
                        return m_calls.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public ServerCallStatistics this[int index]
            {
                get
                {
                    try
                    {
                        // Each indexer read creates a new wrapper, so two reads of the same index
                        // give different objects. A null COM item comes back as null through
                        // Create.
                        return ServerCallStatistics.Create(m_calls[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            #endregion

            #region IEnumerable<ServerCallStatistics> Members
            public void Add(ServerCallStatistics serverCallStatistics)
            {
                throw new System.NotImplementedException();
            }

            public void Clear()
            {
                throw new System.NotImplementedException();
            }

            public IEnumerator<ServerCallStatistics> GetEnumerator()
            {
                try
                {
                    // The COM enumerator is adapted by GenericWrapperEnumerator, which converts
                    // each item with ServerCallStatistics.Create.
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator<ServerCallStatistics, global::Pivotal.Interop.Com.IRMTStatisticsEvent>(
                        new global::Pivotal.Private.Common.GenericWrapperEnumerator<ServerCallStatistics, global::Pivotal.Interop.Com.IRMTStatisticsEvent>.CreateDelegate(ServerCallStatistics.Create),
                        m_calls.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }
            #endregion
        }
        #endregion

        #region ProxyHelper
        /// <summary>
        /// Holds the entries in a List, in the order they were added.
        /// </summary>
        class ProxyHelper : IHelper
        {
            #region Data Members
            private System.Collections.Generic.IList<ServerCallStatistics> m_calls;
            #endregion

            #region Internal
            internal ProxyHelper()
            {
                m_calls = new List<ServerCallStatistics>();
            }
            #endregion

            #region IHelper Members
            public global::Pivotal.Interop.Com.IRMTStatisticsEvents IRMTStatisticsEvents
            {
                get
                {
                    throw new System.NotImplementedException();
                }
            }
            #endregion

            #region Public Properties
            public int Count
            {
                get
                {
                    return m_calls.Count;
                }
            }
            public ServerCallStatistics this[int index]
            {
                get
                {
                    // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the
                    // list.
                    return m_calls[index];
                }
            }
            #endregion

            #region IEnumerable<ServerCallStatistics> Members
            public void Add(ServerCallStatistics serverCallStatistics)
            {
                // Duplicates and null are stored as given, with no check.
                m_calls.Add(serverCallStatistics);
            }

            public void Clear()
            {
                m_calls.Clear();
            }

            public IEnumerator<ServerCallStatistics> GetEnumerator()
            {
                // Calling Add or Clear during enumeration makes the List enumerator throw
                // InvalidOperationException on its next step.
                return m_calls.GetEnumerator();
            }
            #endregion
        }
        #endregion

        #region IHelper Interface
        interface IHelper
        {
            global::Pivotal.Interop.Com.IRMTStatisticsEvents IRMTStatisticsEvents { get; }
            int Count { get; }
            ServerCallStatistics this[int index] { get; }
            void Add(ServerCallStatistics serverCallStatistics);
            void Clear();
            IEnumerator<ServerCallStatistics> GetEnumerator();
        }
        #endregion
    }
    #endregion
}
