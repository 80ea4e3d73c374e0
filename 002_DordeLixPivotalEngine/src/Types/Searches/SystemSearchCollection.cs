/*
 * Gives indexed, id-keyed and name-keyed access to a set of SystemSearch objects from one of two
 * private backends. The COM-backed SystemHelper fetches each item from the server collection on
 * demand, wrapping it with SystemSearch.Create and converting COMExceptions. The stream-backed
 * ProxyHelper reads a count and that many search records up front and stores them keyed by both
 * name and id. The outer class only forwards to the helper that its constructor chose. The static
 * Create factories are the only way to build an instance, and they return null for null input.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using DordeLix.Pivotal.Engine.Common;

    using global::Pivotal.Core;
    using global::Pivotal.Interop.Com;
    using global::Pivotal.Private.Common;
    using global::Pivotal.Private.Core;

    /// <summary>
    /// Represents a collection of SystemSearch objects.
    /// </summary>
    public class SystemSearchCollection : IEnumerable<SystemSearch>
    {
        #region Nested type: IHelper

        /// <summary>
        /// IHelper Interface. Declares the possible delegate functions.
        /// </summary>
        private interface IHelper
        {
            #region Properties

            /// <summary>
            /// The COM collection behind the searches; null when the collection was read from a
            /// stream.
            /// </summary>
            IRSearches IRSearches { get; }

            int Count { get; }

            #endregion

            #region Methods

            SystemSearch this[int index] { get; }

            SystemSearch this[Id id] { get; }

            SystemSearch this[string name] { get; }

            IEnumerator<SystemSearch> GetEnumerator();

            #endregion
        }

        #endregion

        #region Nested type: ProxyHelper

        /// <summary>
        /// Proxy Helper Class. Delegate functions that talk to CWS.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Stores each search under its position, name and id, so the three indexers below each
            /// have a key to look up.
            /// </summary>
            private PivotalCollection<SystemSearch> m_systemSearches;

            #region Constructors and Destructors

            /// <summary>
            /// The stream starts with an int count, followed by that many search records that
            /// SystemSearch.Create reads one after another. A count of 0 gives an empty collection;
            /// the reader must be positioned at the count when this runs.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                int count = reader.ReadInt();
                m_systemSearches = new PivotalCollection<SystemSearch>(count);
                for (int ix = 0; ix < count; ix++)
                {
                    SystemSearch systemSearch = SystemSearch.Create(reader, userProfile);
                    // Name and Id are read from the search just built, so both keys come from the
                    // record itself.
                    m_systemSearches.Add(systemSearch, systemSearch.Name, systemSearch.Id);
                }
            }

            #endregion

            #region Properties

            public IRSearches IRSearches
            {
                get
                {
                    // A stream-built collection has no COM object behind it.
                    return null;
                }
            }

            public int Count
            {
                get
                {
                    return m_systemSearches.Count;
                }
            }

            #endregion

            #region Indexers

            public SystemSearch this[int index]
            {
                get
                {
                    return m_systemSearches[index];
                }
            }

            public SystemSearch this[Id id]
            {
                get
                {
                    return m_systemSearches[id];
                }
            }

            public SystemSearch this[string name]
            {
                get
                {
                    return m_systemSearches[name];
                }
            }

            #endregion

            #region Methods

            public IEnumerator<SystemSearch> GetEnumerator()
            {
                return m_systemSearches.GetEnumerator();
            }

            #endregion
        }

        #endregion

        #region Nested type: SystemHelper

        /// <summary>
        /// System Helper Class. Delegate functions that talk to COM server objects.
        /// </summary>
        private class SystemHelper : IHelper
        {
            /// <summary>
            /// Only this reference is kept; counts and items are always fetched live through it.
            /// </summary>
            private IRSearches m_searches;

            #region Constructors and Destructors

            internal SystemHelper(IRSearches searches)
            {
                m_searches = searches;
            }

            #endregion

            #region Properties

            public IRSearches IRSearches
            {
                get
                {
                    return m_searches;
                }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_searches.Count;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            #endregion

            #region Indexers

            public SystemSearch this[int index]
            {
                get
                {
                    try
                    {
                        // SystemSearch.Create runs on the fetched COM item at each access, unlike
                        // the stream helper, which returns the objects it stored.
                        return SystemSearch.Create(m_searches[index]);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SystemSearch this[Id id]
            {
                get
                {
                    // Checked before ToByteArray is called, so a null id gives an
                    // ArgumentNullException naming the parameter rather than a failure inside the
                    // call.
                    if (id == null)
                    {
                        throw new ArgumentNullException("id");
                    }
                    try
                    {
                        // The COM collection is keyed by the id's byte form, not its string form.
                        return SystemSearch.Create(m_searches[id.ToByteArray()]);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SystemSearch this[string name]
            {
                get
                {
                    // A name that parses as an id hex string is rejected, so lookups by id must go
                    // through the Id indexer and are never confused with a name.
                    if (Id.IsIdHexString(name))
                    {
                        throw new ArgumentException(CoreResource.NameMustBeName, "name");
                    }
                    try
                    {
                        return SystemSearch.Create(m_searches[name]);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            #endregion

            #region Methods

            public IEnumerator<SystemSearch> GetEnumerator()
            {
                try
                {
                    // Items are wrapped lazily as the COM enumerator yields them, with
                    // SystemSearch.Create passed as the conversion for each IRSearch.
                    return
                        new GenericWrapperEnumerator<SystemSearch, IRSearch>(SystemSearch.Create, m_searches.GetEnumerator());
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            #endregion
        }

        #endregion

        #region Constructors and Destructors

        private SystemSearchCollection()
        {
        }

        private SystemSearchCollection(IRSearches searches)
        {
            // COM backend: nothing is read until a member is called.
            m_helper = new SystemHelper(searches);
        }

        private SystemSearchCollection(StreamReaderHelper reader, UserProfile userProfile)
        {
            // Stream backend: the whole collection is read from the reader here.
            m_helper = new ProxyHelper(reader, userProfile);
        }

        #endregion

        #region Fields

        // ReSharper disable once InconsistentNaming
        private IHelper m_helper;

        #endregion

        #region Properties

        /// <summary>
        /// Lets engine code reach the COM collection; it is null for stream-built instances.
        /// </summary>
        internal IRSearches IRSearches
        {
            get
            {
                return m_helper.IRSearches;
            }
        }

        /// <summary>
        /// Gets the number of objects in the collection.
        /// </summary>
        /// <value>The number of objects in the collection.</value>
        public int Count
        {
            get
            {
                // The system helper already converts its own COM failures; this catch converts any
                // COMException that still escapes from the helper.
                try
                {
                    return m_helper.Count;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Gets the SystemSearch by index.
        /// </summary>
        /// <value>The SystemSearch at the specified index.</value>
        /// <param name="index">An <see cref="int">integer</see> value between 0 and Count - 1.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">The value of a specified parameter is out of range.</exception>
        public SystemSearch this[int index]
        {
            get
            {
                // Lookups forward to the helper without extra checks, so argument validation and
                // the handling of a missing key depend on which backend is active.
                return m_helper[index];
            }
        }

        /// <summary>
        /// Gets the SystemSearch by ID.
        /// </summary>
        /// <value>The SystemSearch with the specified ID.</value>
        /// <param name="id">The ID of the SystemSearch in the collection.</param>
        /// <exception cref="System.ArgumentNullException">ID is null.</exception>
        public SystemSearch this[Id id]
        {
            get
            {
                return m_helper[id];
            }
        }

        /// <summary>
        /// Gets the SystemSearch by name.
        /// </summary>
        /// <value>The SystemSearch with the specified name.</value>
        /// <param name="name">The name of the SystemSearch in the collection.</param>
        /// <exception cref="System.ArgumentException">
        /// Name property cannot contain an ID. Please use the IdIdentifiedType.
        /// </exception>
        public SystemSearch this[string name]
        {
            get
            {
                return m_helper[name];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// See <see cref="IEnumerable{T}.GetEnumerator"/>
        /// </summary>
        public IEnumerator<SystemSearch> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// See <see cref="IEnumerable.GetEnumerator"/>
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator returns the same helper enumerator as the generic one.
            return m_helper.GetEnumerator();
        }

        #endregion

        #region Other Members

        /// <summary>
        /// A null COM collection gives null, not an empty collection.
        /// </summary>
        internal static SystemSearchCollection Create(IRSearches searches)
        {
            if (searches == null)
            {
                return null;
            }
            return new SystemSearchCollection(searches);
        }

        /// <summary>
        /// Only the reader is checked for null; a null userProfile is passed on to
        /// SystemSearch.Create for each record.
        /// </summary>
        internal static SystemSearchCollection Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null)
            {
                return null;
            }
            return new SystemSearchCollection(reader, userProfile);
        }

        #endregion
    }
}
