namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Collections.Generic;

    using DordeLix.Pivotal.Engine.Common;
    using DordeLix.Pivotal.Engine.Types.Database;

    using global::Pivotal.Interop.Com;
    using global::Pivotal.Private.Common;
    using global::Pivotal.Private.Core;

    /// <summary>
    /// Represents a UserSearch view.
    /// </summary>
    public class UserSearch : Search
    {
        #region Nested type: IHelper

        /// <summary>
        /// IHelper Interface. Declares the possible delegate functions.
        /// </summary>
        private interface IHelper
        {
            #region Methods

            void Save(UserProfile userProfile);

            #endregion
        }

        #endregion

        #region Nested type: ProxyHelper

        /// <summary>
        /// Proxy Helper Class. Delegate functions that talk to CWS.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private UserSearch m_parentClass;

            internal ProxyHelper(UserSearch parent)
            {
                m_parentClass = parent;
            }

            #region Methods

            public void Save(UserProfile userProfile)
            {
                StreamWriterHelper writer;
                byte[] criteriaData;

                using (writer = new StreamWriterHelper())
                {
                    // Parameter values are added in SearchParameters order, so the server must
                    // read them back in that same order.
                    SearchCriteria criteria = m_parentClass.CreateSearchCriteria();

                    foreach (SearchParameter parameter in m_parentClass.SearchParameters)
                    {
                        criteria.ParameterValues.Add(parameter.Value);
                    }

                    // The search string is only sent for Quick and FullText searches. Unlike the
                    // COM path, IncludeChildTables is not sent.
                    if (m_parentClass.SearchType == SearchType.Quick ||
                        m_parentClass.SearchType == SearchType.FullText)
                    {
                        criteria.SearchString = m_parentClass.SearchString;
                    }

                    criteria.WriteToStream(writer);

                    // The bytes are taken while the writer is still open, before the using block
                    // disposes it.
                    criteriaData = writer.ToArray(false);
                }

                object[] inputParams =
                    new object[]
                    {
                            (int)m_parentClass.DefaultPermissions,
                            criteriaData,
                            m_parentClass.Name
                    };

                // No argument is by-reference. The array length must match the three input
                // parameters.
                bool[] byRef = new bool[3];

                using (StreamReaderHelper readerHelper =
                    new StreamReaderHelper(
                        userProfile.SystemProxyHelper.CallServerMethod(false, userProfile, "SaveUserSearch", inputParams, byRef) as byte[]))
                {
                    // The server reply replaces this instance's state, for example a newly
                    // assigned ID.
                    m_parentClass.Update(readerHelper, userProfile);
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
            private UserSearch m_parentClass;

            internal SystemHelper(UserSearch parent)
            {
                m_parentClass = parent;
            }

            #region Methods

            public void Save(UserProfile userProfile)
            {
                IPrivate_UserProfile userProfComObj = (IPrivate_UserProfile)userProfile.IRUserProfile;
                SearchCriteria criteria = m_parentClass.CreateSearchCriteria();
                IPrivate_SearchCriteria criteriaComObj =
                                            criteria.IRSearchCriteria as IPrivate_SearchCriteria;

                foreach (SearchParameter parameter in m_parentClass.SearchParameters)
                {
                    // Each assignment appears to add the next positional parameter, so order must
                    // follow SearchParameters.
                    criteriaComObj.Parameter = parameter.Value;
                }

                if (m_parentClass.SearchType == SearchType.Quick)
                {
                    criteriaComObj.QuickSearchString = m_parentClass.SearchString;
                }
                else if (m_parentClass.SearchType == SearchType.FullText)
                {
                    criteriaComObj.FullTextSearchString = m_parentClass.SearchString;
                    // For FullText only, IncludeChildTables is sent to the server as
                    // UseSearchSource.
                    criteriaComObj.UseSearchSource = m_parentClass.IncludeChildTables;
                }

                // Managed criteria state must be pushed to the COM object before it is passed to
                // the save call.
                criteria.DumpToUnmanaged();

                IRSearch newSearch =
                    userProfComObj.private_SaveUserSearch(
                        m_parentClass.Name,
                        m_parentClass.DefaultPermissions,
                        (IRSearchCriteria)criteriaComObj);

                // The saved COM search replaces this instance's state.
                m_parentClass.Update(newSearch);
            }

            #endregion
        }

        #endregion

        #region Constructors and Destructors

        private UserSearch()
        {
        }

        private UserSearch(IRSearch search)
            : base(search)
        {
            m_helper = new SystemHelper(this);
        }

        private UserSearch(StreamReaderHelper reader, UserProfile userProfile)
            : base(reader, userProfile)
        {
            m_helper = new ProxyHelper(this);
        }

        private UserSearch(UserProfile userProfile, Search search)
            : base(userProfile, search)
        {
            // A copy built for the proxy path uses the proxy helper, even when its base is built
            // from the source search.
            m_helper = new ProxyHelper(this);
        }

        #endregion

        #region Fields

        // ReSharper disable once InconsistentNaming
        private IHelper m_helper;

        #endregion
        #region Methods

        private void CopyProperties(Search source)
        {
            SearchType = source.SearchType;
            SearchString = source.SearchString;
            QuickSearchCompareType = source.QuickSearchCompareType;
            FullTextSearchCompareType = source.FullTextSearchCompareType;
            IncludeChildTables = source.IncludeChildTables;
            ConditionsOperator = source.ConditionsOperator;

            // Conditions are rebuilt as new objects, so later edits on either search do not affect
            // the other. Column and value references are still shared.
            foreach (SearchCondition condition in source.Conditions)
            {
                Conditions.Add(
                    new SearchCondition(condition.Column, condition.Operator, condition.Value));
            }

            RefinementsOperator = source.RefinementsOperator;
            // Refinement IDs are added to the target's existing list without clearing it first, so
            // any entries already there are kept.
            foreach (Id refinementId in source.Refinements)
            {
                Refinements.Add(refinementId);
            }

            BaseSearchId = source.BaseSearchId;
            // Copies the internal definition, which avoids going through the public
            // AdvancedDefinition getter of the source.
            AdvancedDefinition = source.InternalAdvancedDefinition;
        }
        #endregion

        internal void Save(UserProfile userProfile)
        {
            m_helper.Save(userProfile);
        }

        #region Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public new string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        /// <summary>
        /// Gets or sets the search table.
        /// </summary>
        /// <value>The search table.</value>
        public new Table Table
        {
            get
            {
                return base.Table;
            }
            set
            {
                base.Table = value;
            }
        }

        /// <summary>
        /// Gets the created by employee name.
        /// </summary>
        /// <value>The created by employee name.</value>
        public new string CreatedByEmployeeName
        {
            get
            {
                return base.CreatedByEmployeeName;
            }
        }

        /// <summary>
        /// Gets the edited by employee name.
        /// </summary>
        /// <value>The edited by employee name.</value>
        public string EditedByEmployeeName
        {
            get
            {
                return base.EditedByEmployeeName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value>True if this instance is read only; otherwise, False.</value>
        public bool IsReadOnly
        {
            get
            {
                // Uses the same rule as SearchDescription.ReadOnly: owned, or PublicReadWrite,
                // means editable.
                return !IsOwnedByCurrentUser && DefaultPermissions != AccessType.PublicReadWrite;
            }
        }

        /// <summary>
        /// Gets the collection of parameters.
        /// </summary>
        /// <value>The collection of SearchParameter objects.</value>
        public override SearchParameterCollection SearchParameters
        {
            get
            {
                // When an advanced definition is present, its parameters take the place of the
                // base search's parameters.
                if (InternalAdvancedDefinition != null)
                {
                    return InternalAdvancedDefinition.SearchParameters;
                }
                else
                {
                    return base.SearchParameters;
                }
            }
        }

        /// <summary>
        /// Gets or sets the default permissions.
        /// </summary>
        /// <value>The default permissions.</value>
        public new AccessType DefaultPermissions
        {
            get
            {
                return base.DefaultPermissions;
            }
            set
            {
                base.DefaultPermissions = value;
            }
        }

        /// <summary>
        /// Gets the ID of the created by user.
        /// </summary>
        /// <value>The ID of the created by user.</value>
        public new Id CreatedByUserId
        {
            get
            {
                return base.CreatedByUserId;
            }
        }

        /// <summary>
        /// Gets or sets the type of the search.
        /// </summary>
        /// <value>The type of the search.</value>
        public new SearchType SearchType
        {
            get
            {
                return base.SearchType;
            }
            set
            {
                base.SearchType = value;
            }
        }

        /// <summary>
        /// Gets the search conditions.
        /// </summary>
        /// <value>The search conditions.</value>
        public new IList<SearchCondition> Conditions
        {
            get
            {
                return base.Conditions;
            }
        }

        /// <summary>
        /// Gets or sets the conditions operator type.
        /// </summary>
        /// <value>The conditions operator type.</value>
        public new LogicalOperatorType ConditionsOperator
        {
            get
            {
                return base.ConditionsOperator;
            }
            set
            {
                base.ConditionsOperator = value;
            }
        }

        /// <summary>
        /// Gets or sets the search string.
        /// </summary>
        /// <value>The search string.</value>
        public new string SearchString
        {
            get
            {
                return base.SearchString;
            }
            set
            {
                base.SearchString = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the quick search compare.
        /// </summary>
        /// <value>The type of the quick search compare.</value>
        public new QuickSearchCompareType QuickSearchCompareType
        {
            get
            {
                return base.QuickSearchCompareType;
            }
            set
            {
                base.QuickSearchCompareType = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the full text search compare.
        /// </summary>
        /// <value>The type of the full text search compare.</value>
        public new FullTextSearchCompareType FullTextSearchCompareType
        {
            get
            {
                return base.FullTextSearchCompareType;
            }
            set
            {
                base.FullTextSearchCompareType = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [include child tables].
        /// </summary>
        /// <value>True if [include child tables] is set; otherwise False.</value>
        public new bool IncludeChildTables
        {
            get
            {
                return base.IncludeChildTables;
            }
            set
            {
                base.IncludeChildTables = value;
            }
        }

        /// <summary>
        /// Gets the collection of refinements.
        /// </summary>
        /// <value>The collection of refinements.</value>
        public new IList<Id> Refinements
        {
            get
            {
                return base.Refinements;
            }
        }

        /// <summary>
        /// Gets the refinement permissions.
        /// </summary>
        /// <value>The refinement permissions.</value>
        public new RefinementPermissionsCollection RefinementPermissions
        {
            get
            {
                return base.RefinementPermissions;
            }
        }

        /// <summary>
        /// Gets or sets the refinements operator.
        /// </summary>
        /// <value>The refinements operator.</value>
        public new LogicalOperatorType RefinementsOperator
        {
            get
            {
                return base.RefinementsOperator;
            }
            set
            {
                base.RefinementsOperator = value;
            }
        }

        /// <summary>
        /// Gets or sets the advanced definition.
        /// </summary>
        /// <value>The advanced definition.</value>
        public new QueryRootRNode AdvancedDefinition
        {
            get
            {
                return base.AdvancedDefinition;
            }
            set
            {
                base.AdvancedDefinition = value;
            }
        }

        #endregion

        #region Other Members

        internal static UserSearch Create(IRSearch search)
        {
            if (search == null)
            {
                return null;
            }
            return new UserSearch(search);
        }

        internal static UserSearch Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null || userProfile == null)
            {
                return null;
            }
            return new UserSearch(reader, userProfile);
        }

        #endregion

        internal static UserSearch CreateNew(IPrivate_UserProfile userProfile, Search search)
        {
            // The COM duplicate gives the server-side copy, and the managed properties are then
            // copied over it.
            UserSearch newSearch = Create(userProfile.private_DuplicateSearch(search.IRSearch));

            if (newSearch != null)
            {
                newSearch.CopyProperties(search);
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(UserProfile userProfile, Search search)
        {
            UserSearch newSearch = new UserSearch(userProfile, search);

            // A constructor never returns null, so this check always passes.
            if (newSearch != null)
            {
                newSearch.CopyProperties(search);
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(IPrivate_System system, Search search)
        {
            UserSearch newSearch = Create(system.private_DuplicateSearch(search.IRSearch));

            if (newSearch != null)
            {
                newSearch.CopyProperties(search);
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(IPrivate_UserProfile userProfile, Table table)
        {
            UserSearch newSearch = Create(userProfile.private_CreateNewSearch());

            if (newSearch != null)
            {
                newSearch.Table = table;
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(UserProfile userProfile, Table table)
        {
            // Passes a null reader into the stream constructor; the base must accept this for a
            // blank search.
            UserSearch newSearch = new UserSearch(null, userProfile);

            if (newSearch != null)
            {
                newSearch.Table = table;
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(IPrivate_System system, Table table)
        {
            UserSearch newSearch = Create(system.private_CreateNewSearch());

            if (newSearch != null)
            {
                newSearch.Table = table;
            }

            return newSearch;
        }

        internal static UserSearch CreateNew(UserProfile userProfile)
        {
            return new UserSearch(null, userProfile);
        }
    }
}
