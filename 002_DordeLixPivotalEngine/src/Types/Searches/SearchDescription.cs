/*
 * Describes one saved search (id, name, display name, type, owner and access) through one of two
 * private backends chosen by the constructor. The COM-backed SystemHelper reads each value live
 * from the server object on every call and turns any COMException into the engine's own exception.
 * The stream-backed ProxyHelper reads a whole record from a StreamReaderHelper once, in a fixed
 * field order, and then serves the stored values. Every public and internal member of the outer
 * class only forwards to whichever helper was chosen. Both helpers map search behavior and
 * read-only state by the same rules, so callers see the same results from either source.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Runtime.InteropServices;

    using DordeLix.Pivotal.Engine.Common;

    using global::Pivotal.Interop.Com;
    using global::Pivotal.Private.Common;
    using global::Pivotal.Private.Core;

    /// <summary>
    /// Describes a search by name, id, behavior type, etc...
    /// </summary>
    public abstract class SearchDescription
    {
        #region Nested type: IHelper

        /// <summary>
        /// IHelper Interface. Declares the possible delegate functions.
        /// </summary>
        private interface IHelper
        {
            #region Properties

            /// <summary>
            /// The underlying COM object; the stream-backed helper has none and returns null.
            /// </summary>
            IRSearchDescription IRSearchDescription { get; }

            bool IsRefinement { get; }

            string CreatedByEmployeeName { get; }

            Id CreatedByUserId { get; }

            bool ReadOnly { get; }

            Id Id { get; }

            string Name { get; }

            string DisplayName { get; }

            SearchType SearchType { get; }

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
            /// Filled once by the stream constructor and never changed afterwards, so the stream
            /// helper's getters cannot fail or go stale against the server.
            /// </summary>
            private Id      m_searchId;
            private string  m_name;
            private string  m_displayName;
            private SearchType     m_searchType;
            private AccessType     m_accessType;
            private bool    m_refinement;
            private string  m_createdByEmployeeName;
            private Id      m_createdByUserId;
            private bool    m_ownedByCurrentUser;

            /// <summary>
            /// Each read moves the reader forward, so the order of reads must match the layout the
            /// server writes. Removing or reordering any read, even one whose value is not stored,
            /// shifts every later field.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader)
            {
                m_searchId = Id.Create(reader.ReadBytes(Id.IdLength));

                // Name is taken as sent, while the next two strings only compete for DisplayName.
                m_name = reader.ReadAsCRString();

                string unNamespaceName = reader.ReadAsCRString();
                string displayName = reader.ReadAsCRString();
                // When the flag is true, DisplayName is the explicit display string; when it is
                // false, DisplayName falls back to the third string in the record.
                bool hasDisplayString = reader.ReadBool();

                // Use DisplayName if it has one, otherwise Name
                if (hasDisplayString)
                    m_displayName = displayName;
                else
                    m_displayName = unNamespaceName;

                bool isGlobal = reader.ReadBool();

                // The behavior is sent as an int. SearchQuick becomes Quick, SearchInclude becomes
                // FullText, and any other value, including one not defined in the enum, becomes
                // Normal.
                SearchBehaviorEnum behavior = (SearchBehaviorEnum)reader.ReadInt();

                if (behavior == SearchBehaviorEnum.SearchQuick)
                    m_searchType = SearchType.Quick;
                else if (behavior == SearchBehaviorEnum.SearchInclude)
                    m_searchType = SearchType.FullText;
                else
                    m_searchType = SearchType.Normal;

                bool isPublic = reader.ReadBool();

                // Cast straight from the int on the stream with no range check; ReadOnly compares
                // it only against PublicReadWrite.
                m_accessType = (AccessType)reader.ReadInt();

                m_ownedByCurrentUser = reader.ReadBool();

                m_createdByUserId = Id.Create(reader.ReadBytes(Id.IdLength));

                m_createdByEmployeeName = reader.ReadAsCRString();

                m_refinement = reader.ReadBool();

                // Reads a trailing Id-length block and does not keep it, so the reader ends past
                // the end of this record.
                reader.ReadBytes(Id.IdLength);
            }

            #region Properties

            /// <summary>
            /// Stream-built descriptions have no COM object behind them, so this is always null
            /// here.
            /// </summary>
            public IRSearchDescription IRSearchDescription
            {
                get
                {
                    return null;
                }
            }

            public bool IsRefinement
            {
                get
                {
                    return m_refinement;
                }
            }

            public string CreatedByEmployeeName
            {
                get
                {
                    return m_createdByEmployeeName;
                }
            }

            public Id CreatedByUserId
            {
                get
                {
                    return m_createdByUserId;
                }
            }

            public bool ReadOnly
            {
                get
                {
                    // A search you own is never read-only. Otherwise it is editable only when its
                    // access is PublicReadWrite. For example, a search owned by someone else with
                    // any other access type returns true.
                    return !m_ownedByCurrentUser && m_accessType != AccessType.PublicReadWrite;
                }
            }

            public Id Id
            {
                get
                {
                    return m_searchId;
                }
            }

            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            public string DisplayName
            {
                get
                {
                    return m_displayName;
                }
            }

            public SearchType SearchType
            {
                get
                {
                    return m_searchType;
                }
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
            /// Kept as the private interface because the private_ members used below exist only
            /// there; the cast in the constructor throws InvalidCastException for an object that
            /// does not implement it.
            /// </summary>
            private IPrivate_SearchDescription m_searchDescription;

            internal SystemHelper(IRSearchDescription searchDescription)
            {
                m_searchDescription = (IPrivate_SearchDescription)searchDescription;
            }

            #region Properties

            public IRSearchDescription IRSearchDescription
            {
                get
                {
                    return m_searchDescription;
                }
            }

            public bool IsRefinement
            {
                get
                {
                    try
                    {
                        // Every getter in this helper asks the COM object each time and rethrows a
                        // COMException as the converted engine exception, so values reflect the
                        // server's current state.
                        return m_searchDescription.private_IsRefinement;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string CreatedByEmployeeName
            {
                get
                {
                    try
                    {
                        return m_searchDescription.private_CreatedByEmployeeName;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Id CreatedByUserId
            {
                get
                {
                    try
                    {
                        return Id.Create(m_searchDescription.private_CreatedByUserId);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool ReadOnly
            {
                get
                {
                    try
                    {
                        // Ownership is checked first and wins, which keeps the same rule as the
                        // stream helper's ReadOnly.
                        if (m_searchDescription.IsOwnedByCurrentUser)
                            return false;

                        return m_searchDescription.AccessType != AccessTypeEnum.PublicReadWrite;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Id Id
            {
                get
                {
                    try
                    {
                        // The raw id from the COM object is wrapped through Id.Create with a false
                        // second argument, while CreatedByUserId uses the one-argument overload.
                        return Id.Create(m_searchDescription.Id, false);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return m_searchDescription.private_Name;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string DisplayName
            {
                get
                {
                    try
                    {
                        return m_searchDescription.private_DisplayName;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SearchType SearchType
            {
                get
                {
                    try
                    {
                        // Uses the same mapping as the stream helper, but Behavior may be read
                        // from the COM object twice when the first test fails.
                        if (m_searchDescription.Behavior == SearchBehaviorEnum.SearchQuick)
                            return SearchType.Quick;
                        else if (m_searchDescription.Behavior == SearchBehaviorEnum.SearchInclude)
                            return SearchType.FullText;
                        else
                            return SearchType.Normal;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            #endregion
        }

        #endregion

        #region Fields

        // ReSharper disable once InconsistentNaming
        private IHelper m_helper;
        #endregion

        #region Constructors and Destructors

        internal SearchDescription()
        {
        }

        /// <summary>
        /// Chooses the live COM backend; all later reads go to the server object.
        /// </summary>
        internal SearchDescription(IRSearchDescription searchDescription)
            : base()
        {
            m_helper = new SystemHelper(searchDescription);
        }

        /// <summary>
        /// Chooses the stream backend, which consumes one full description record from the reader
        /// at construction.
        /// </summary>
        internal SearchDescription(StreamReaderHelper reader)
            : base()
        {
            m_helper = new ProxyHelper(reader);
        }
        #endregion

        #region Internals

        /// <summary>
        /// Exposes the COM object to engine code; it is null for stream-built instances.
        /// </summary>
        internal IRSearchDescription IRSearchDescription
        {
            get
            {
                return m_helper.IRSearchDescription;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// These internal getters give engine code fields that have no public property on this
        /// class; each one forwards to the helper.
        /// </summary>
        internal bool GetIsRefinement()
        {
            return m_helper.IsRefinement;
        }

        internal string GetCreatedByEmployeeName()
        {
            return m_helper.CreatedByEmployeeName;
        }

        internal Id GetCreatedByUserId()
        {
            return m_helper.CreatedByUserId;
        }

        internal bool GetReadOnly()
        {
            return m_helper.ReadOnly;
        }

        internal SearchType GetSearchType()
        {
            return m_helper.SearchType;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the search ID.
        /// </summary>
        /// <value>The search ID.</value>
        public Id Id
        {
            get
            {
                return m_helper.Id;
            }
        }

        /// <summary>
        /// Gets the search name.
        /// </summary>
        /// <value>The search name.</value>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }
        }

        /// <summary>
        /// Gets the search display name.
        /// </summary>
        /// <value>The search display name.</value>
        public string DisplayName
        {
            get
            {
                return m_helper.DisplayName;
            }
        }

        #endregion
    }
}
