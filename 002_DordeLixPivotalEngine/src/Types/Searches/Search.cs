namespace DordeLix.Pivotal.Engine.Types.Searches
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;

	using global::Pivotal.Core;
	using global::Pivotal.Private.Common;
	using global::Pivotal.Private.Core;
	using global::Pivotal.Private.Client;

	using global::Pivotal.Interop.Com;

	using Engine.Common;
 
	using Engine.Types;
	using Database;

	/// <summary>
	/// Contains information about a Pivotal search object.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Allows the user to constrain which records are retrieved from the database. Refer to the DordeLix.Pivotal.Engine.Common.UserProfile class
	/// for information on retrieving a Search object.
	/// </para>
	/// <para>
	/// To create a new search definition, right-click on a table in the Directory Tree panel and choose "Add New Search".
	/// </para>
	/// </remarks>
	public abstract class Search : IMetadataItem
	{
		/// <summary>
		/// The helper for this class.
		/// </summary>
		private IHelper m_helper;

		/// <summary>
		/// Serves as the default constructor for the <see cref="Search"/> class.
		/// </summary>
		/// <exclude/>
		internal Search()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Search"/> class based on an stream of information that contains the
		/// search information.
		/// </summary>
		/// <param name="reader">The stream containing the search information.</param>
		/// <param name="userProfile">Provides the running context.</param>
		/// <exclude/>
		internal Search(StreamReaderHelper reader, UserProfile userProfile)
		{
			// Proxy-backed instance: its state comes only from the serialized stream and the user
			// profile, with no COM object behind it.
			m_helper = new ProxyHelper(reader, userProfile, this);
		}

		/// <summary>
		/// Creates a instance of the <see cref="Search"/> from an existing Search object.
		/// </summary>
		/// <param name="userProfile">Provides the running context.</param>
		/// <param name="search">The source search.</param>
		/// <exclude/>
		internal Search(UserProfile userProfile, Search search)
		{
			// This builds a proxy copy of an existing search. Its parameters are cloned, so
			// changes to them do not affect the source.
			m_helper = new ProxyHelper(userProfile, search, this);
		}

		/// <summary>
		/// Creates a new instance of the <see cref="Search"/> class based on a Pivotal Core Search object.
		/// </summary>
		/// <param name="search">The Core search object.</param>
		/// <exclude/>
		internal Search(IRSearch search)
		{
			// COM-backed instance: most identity and audit values are read live from the COM
			// search, while the editable fields are captured once at construction.
			m_helper = new SystemHelper(search, this);
		}

		/// <exclude/>
		internal void Update(IRSearch search)
		{
			// Replacing the helper discards any cached parameters, conditions and advanced tree,
			// along with any local edits.
			m_helper = new SystemHelper(search, this);
		}

		/// <exclude/>
		internal void Update(StreamReaderHelper reader, UserProfile userProfile)
		{
			// As with the COM overload, this rebuilds all state from the stream, and earlier edits
			// are lost.
			m_helper = new ProxyHelper(reader, userProfile, this);
		}

		/// <exclude/>
		internal IRSearch IRSearch
		{
			get
			{
				return m_helper.IRSearch;
			}
		}

		/// <exclude/>
		internal IRQuery2 IRQuery
		{
			get
			{
				return m_helper.IRQuery;
			}
		}

		/// <exclude/>
		internal Id BaseSearchId
		{
			get
			{
				return m_helper.BaseSearchId;
			}
			set
			{
				m_helper.BaseSearchId = value;
			}
		}

		/// <exclude/>
		internal string GetDisplayName()
		{
			return m_helper.DisplayName;
		}

		/// <exclude/>
		internal bool GetRefinement()
		{
			return m_helper.Refinement;
		}

		/// <exclude/>
		internal bool GetIsActive()
		{
			return m_helper.IsActive;
		}

		/// <exclude/>
		internal string CreatedByEmployeeName
		{
			get
			{
				return m_helper.CreatedByEmployeeName;
			}
		}

		/// <exclude/>
		internal string EditedByEmployeeName
		{
			get
			{
				return m_helper.EditedByEmployeeName;
			}
		}

		/// <exclude/>
		internal bool IsOwnedByCurrentUser
		{
			get
			{
				return m_helper.IsOwnedByCurrentUser;
			}
		}

		/// <exclude/>
		internal Id CreatedByUserId
		{
			get
			{
				return m_helper.CreatedByUserId;
			}
		}

		/// <exclude/>
		internal short SearchResultsLimit
		{
			get
			{
				return m_helper.SearchResultsLimit;
			}
		}

		/// <exclude/>
		internal Id DefaultSearchResultsListId
		{
			get
			{
				return m_helper.DefaultSearchResultsListId;
			}
		}

		/// <summary>
		/// Gets the search ID for this object.
		/// </summary>
		/// <seealso cref="IMetadataItem.Id"/>
		public Id Id
		{
			get
			{
				return m_helper.Id;
			}
		}

		/// <summary>
		/// Gets the name of the search.
		/// </summary>
		/// <seealso cref="IMetadataItem.Name"/>
		public string Name
		{
			get
			{
				return m_helper.Name;
			}
			internal set
			{
				m_helper.Name = value;
			}
		}

		/// <summary>
		/// Gets the base table.  This is the data source for the search.
		/// </summary>
		public Table Table
		{
			get
			{
				return m_helper.Table;
			}
			internal set
			{
				// A null table is rejected before the helper is reached. The proxy setter would
				// otherwise dereference the table while looking up its security settings.
				if (null == value)
				{
					throw new ArgumentNullException("value");
				}

				m_helper.Table = value;
			}
		}

		/// <summary>
		/// Gets a read-only collection of search parameters for the search.
		/// </summary>
		/// <remarks>
		/// This collection represents the set of search parameters as defined by the bookmark or "saved query" for this search.
		/// After executing a search, this list of search parameters may be different then the list of search parameters
		/// that are included in the SearchResults object as those may have had values assigned to them during the execution
		/// of the search.
		/// </remarks>
		/// <returns>The read-only collection of search parameters.</returns>
		public virtual SearchParameterCollection SearchParameters
		{
			get
			{
				// For COM-backed searches the collection is created lazily on first access.
				return InternalSearchParameters;
			}
		}

		/// <summary>
		/// Creates a SearchCriteria object that supplies parameters for the Search.
		/// </summary>
		/// <returns>The criteria.</returns>
		/// <remarks>
		/// <para>
		/// SearchCriteria may be used by the caller to programmatically execute the search.
		/// </para>
		/// </remarks>
		public SearchCriteria CreateSearchCriteria()
		{
			return m_helper.CreateSearchCriteria();
		}

		/// <exclude/>
		internal SearchParameterCollection InternalSearchParameters
		{
			get
			{
				return m_helper.InternalSearchParameters;
			}
		}

		/// <exclude/>
		public QueryRootRNode AdvancedDefinition
		{
			get
			{
				return m_helper.AdvancedDefinition;
			}
			set
			{
				m_helper.AdvancedDefinition = value;
			}
		}

		/// <summary>
		/// Gets the default access to this search.
		/// </summary>
		/// <exclude/>
		internal AccessType DefaultPermissions
		{
			get
			{
				return m_helper.DefaultPermissions;
			}
			set
			{
				m_helper.DefaultPermissions = value;
			}
		}

		/// <exclude/>
		internal IList<SearchCondition> Conditions
		{
			get
			{
				return m_helper.Conditions;
			}
		}

		/// <exclude/>
		internal LogicalOperatorType ConditionsOperator
		{
			get
			{
				return m_helper.ConditionsOperator;
			}
			set
			{
				m_helper.ConditionsOperator = value;
			}
		}

		/// <exclude/>
		internal string SearchString
		{
			get
			{
				return m_helper.SearchString;
			}
			set
			{
				m_helper.SearchString = value;
			}
		}

		/// <exclude/>
		internal SearchType SearchType
		{
			get
			{
				return m_helper.SearchType;
			}
			set
			{
				m_helper.SearchType = value;
			}
		}

		/// <exclude/>
		internal FullTextSearchCompareType FullTextSearchCompareType
		{
			get
			{
				return m_helper.FullTextSearchCompareType;
			}
			set
			{
				m_helper.FullTextSearchCompareType = value;
			}
		}

		/// <exclude/>
		internal bool IncludeChildTables
		{
			get
			{
				return m_helper.IncludeChildTables;
			}
			set
			{
				m_helper.IncludeChildTables = value;
			}
		}

		/// <exclude/>
		internal QuickSearchCompareType QuickSearchCompareType
		{
			get
			{
				return m_helper.QuickSearchCompareType;
			}
			set
			{
				m_helper.QuickSearchCompareType = value;
			}
		}

		/// <exclude/>
		internal IList<Id> Refinements
		{
			get
			{
				return m_helper.Refinements;
			}
		}

		/// <exclude/>
		internal RefinementPermissionsCollection RefinementPermissions
		{
			get
			{
				return m_helper.RefinementPermissions;
			}
		}

		/// <exclude/>
		internal LogicalOperatorType RefinementsOperator
		{
			get
			{
				return m_helper.RefinementsOperator;
			}
			set
			{
				m_helper.RefinementsOperator = value;
			}
		}

		/// <exclude/>
		internal QueryRootRNode InternalAdvancedDefinition
		{
			// Returns only the cached tree and never triggers a load, so it is null until
			// AdvancedDefinition has been read or set.
			get
			{
				return m_helper.InternalAdvancedDefinition;
			}
		}
		
		#region SearchSandbox

		/// <summary>
		/// Private class to house all the common properties
		/// </summary>
		private class SearchSandbox
		{
			internal string m_name;
			internal AccessType m_accessType;
			internal IList<SearchCondition> m_conditions;
			internal LogicalOperatorType m_conditionsOperator;
			internal string m_searchString;
			internal SearchType m_searchType;
			internal FullTextSearchCompareType m_fullTextCompare;
			internal bool m_includeChildTables;
			internal QuickSearchCompareType m_quickSearchCompare;
			internal QueryRootRNode m_queryObjectModel;
			internal IList<Id> m_refinements;
			internal LogicalOperatorType m_refinementsOperator;
			internal SearchParameterCollection m_searchParameters;
			internal Id m_baseSearchId;
			internal RefinementPermissionsCollection m_refinementPermissionsCollection;

			/// <summary>
			/// Initializes a new instance of the <see cref="SearchSandbox"/> class by an existing search.
			/// </summary>
			internal SearchSandbox(IRSearch search)
			{
				try
				{
					// The private interface is needed for the name, access type, refinements and
					// XML settings, which the public IRSearch does not expose.
					IPrivate_Search privateSearch = (IPrivate_Search)search;
					IRQuery query = search.Query;
					
					m_refinementPermissionsCollection = new RefinementPermissionsCollection();

					// A search with no query leaves m_baseSearchId null. LoadAdvancedDefinition
					// then falls back to the search's own id.
					if (null != query)
					{
						m_baseSearchId = Id.Create(query.QueryId);
					}

					m_name = privateSearch.SearchName;

					m_accessType = privateSearch.private_AccessType;

					m_conditions = new List<SearchCondition>(privateSearch.NumberConditions);

					for (int i = 0; i < privateSearch.NumberConditions; i++)
					{
						IRSearchCondition condition = privateSearch.GetCondition(i);

						// Null conditions returned by the COM object are skipped, so the list may
						// hold fewer items than NumberConditions.
						if (condition != null)
						{
							m_conditions.Add(new SearchCondition(
								Column.Create(condition.Field),
								(ConditionOperator)(condition.Operation + 1),
								condition.Value));
						}
					}

					// A single flag selects the operator, so all conditions in a search share one
					// operator.
					m_conditionsOperator = privateSearch.OrCondition ? LogicalOperatorType.Or : LogicalOperatorType.And;

					m_refinements = new List<Id>(privateSearch.private_NumberRefinementSearches);

					for (int i = 0; i < privateSearch.private_NumberRefinementSearches; i++)
					{
						Id refinementId = Id.Create(privateSearch.private_GetRefinementSearchId(i));

						// Refinement ids that convert to null are dropped, so the list can be
						// shorter than the reported count.
						if (refinementId != (Id)null)
						{
							m_refinements.Add(refinementId);
						}
					}

					m_refinementsOperator = privateSearch.private_OrRefinements ? LogicalOperatorType.Or : LogicalOperatorType.And;

					// Only the settings block for the active behavior is read. The unused compare
					// types and the search string keep their defaults. A Normal search leaves the
					// search string null here.
					if (privateSearch.Behavior == SearchBehaviorEnum.SearchQuick)
					{
						m_searchType = SearchType.Quick;

						QuickSearchSetting quickSearchSetting = privateSearch.GetQuickSetting();
						m_quickSearchCompare = quickSearchSetting.Type;
						m_searchString = quickSearchSetting.Value;
					}
					else if (privateSearch.Behavior == SearchBehaviorEnum.SearchInclude)
					{
						m_searchType = SearchType.FullText;

						FullTextSearchSetting fullTextSetting = privateSearch.GetFullTextSetting();

						m_includeChildTables = fullTextSetting.UsesSearchSource;
						m_fullTextCompare = fullTextSetting.Type;
						m_searchString = fullTextSetting.Value;
					}
					else
					{
						m_searchType = SearchType.Normal;
					}

					// Newlines are removed from the XML settings before parsing.
					string xmlString = privateSearch.private_XMLSettings(true);
					xmlString = xmlString.Replace("\n", "");

					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(xmlString);

					XmlNodeList refinementNodes = xmlDoc.SelectNodes("/refinementPermissions/refinementPermission");

					foreach(XmlNode refinementNode in refinementNodes)
					{
						// Permission nodes that have no child elements are skipped. A node with
						// children is expected to contain rid, searchName, isVisible and
						// isScriptable.
						if (refinementNode.ChildNodes != null &&
							refinementNode.ChildNodes.Count > 0)
						{
							Id rid = Id.Create(refinementNode["rid"].InnerText);
							string searchName = refinementNode["searchName"].InnerText;
							// Only the exact lowercase text "true" counts as true. Any other text,
							// including "True", gives false.
							bool isVisible = (refinementNode["isVisible"].InnerText == "true" ? true : false);
							bool isScriptable = (refinementNode["isScriptable"].InnerText == "true" ? true : false);

							RefinementPermission refinementPermission = new RefinementPermission(rid, searchName, isVisible, isScriptable);
							m_refinementPermissionsCollection.Add(refinementPermission);
						}
					}
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					// COM failures are translated so that callers see the engine's own exception
					// types instead of raw COMExceptions.
					throw COMExceptionConverter.Convert(e);
				}
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="SearchSandbox"/> class.
			/// </summary>
			/// <exclude/>
			internal SearchSandbox(Search search)
			{
				// The conditions, refinements and strings start empty rather than null. The
				// operators, access type and base search id keep their defaults.
				m_conditions = new List<SearchCondition>();
				m_refinements = new List<Id>();
				m_searchString = String.Empty;
				m_name = String.Empty;

				List<SearchParameter> spList = new List<SearchParameter>();

				if (search != null)
				{
					// Each parameter is rebuilt with the same column or table, value, optionality,
					// default and operator. Parameters that are neither column nor table
					// parameters are dropped from the copy.
					foreach (SearchParameter sp in search.SearchParameters)
					{
                        var srcColSp = sp as ColumnSearchParameter;
                        if (srcColSp != null)
						{
                            spList.Add(ColumnSearchParameter.Create(srcColSp.Column, srcColSp.Value, srcColSp.IsOptional, srcColSp.HasDefaultValue, srcColSp.DefaultValue, srcColSp.ParameterOperator, null));
						}
						else
						{
                            var srcTblSp = sp as TableSearchParameter;
                            if (srcTblSp != null)
							{
                                spList.Add(TableSearchParameter.Create(srcTblSp.Table, srcTblSp.Value, srcTblSp.IsOptional, srcTblSp.HasDefaultValue, srcTblSp.DefaultValue, srcTblSp.ParameterOperator, null));
							}
						}
					}
				}

				m_searchParameters = SearchParameterCollection.Create(spList);
			}

			/// <exclude/>
			internal void LoadFromStream(StreamReaderHelper reader, UserProfile userProfile)
			{
				// The stream order is fixed: parameters, quick-search block, full-text block,
				// refinements operator, a skipped refinement block, refinement ids, conditions
				// operator, conditions, permissions, then behavior. Reordering these reads
				// misaligns everything that follows.
				int parameterCount = reader.ReadInt();

				List<SearchParameter> list = new List<SearchParameter>(parameterCount);

				while (parameterCount > 0)
				{
					list.Add(ColumnSearchParameter.Create(reader, userProfile));
					parameterCount--;
				}

				m_searchParameters = SearchParameterCollection.Create(list);

				// The quick and full-text blocks are each guarded by their own flag. If both flags
				// are set, the full-text string overwrites the quick-search string.
				if (reader.ReadBool())
				{
					m_searchString = reader.ReadAsCRString();
					m_quickSearchCompare = (QuickSearchCompareType)reader.ReadInt();
				}

				if (reader.ReadBool())
				{
					m_searchString = reader.ReadAsCRString();
					m_includeChildTables = reader.ReadBool();
					m_fullTextCompare = (FullTextSearchCompareType)reader.ReadInt();
				}

				m_refinementsOperator = reader.ReadBool() ? LogicalOperatorType.Or : LogicalOperatorType.And;

				int numRefinements = reader.ReadInt();

				// Each entry of this first refinement block is eight id bytes plus one flag. All
				// of it is read and dropped so the reader reaches the refinement count that is
				// kept.
				while (numRefinements > 0)
				{
					reader.ReadBytes(8);
					reader.ReadBool();
					numRefinements--;
				}

				int refinementCount = reader.ReadInt();

				m_refinements = new List<Id>(refinementCount);

				while (refinementCount > 0)
				{
					m_refinements.Add(Id.Create(reader.ReadBytes(Id.IdLength)));
					refinementCount--;
				}

				m_conditionsOperator = reader.ReadBool() ? LogicalOperatorType.Or : LogicalOperatorType.And;

				int conditionCount = reader.ReadInt();

				m_conditions = new List<SearchCondition>(conditionCount);

				while (conditionCount > 0)
				{
					Column column = userProfile.GetColumn(Id.Create(reader.ReadBytes(Id.IdLength)));
					// The stored operator is offset by one from ConditionOperator, the same shift
					// used when conditions are read from the COM search. For example, a stored 0
					// becomes ConditionOperator value 1.
					ConditionOperator conditionOperator = (ConditionOperator)(reader.ReadInt() + 1);
					object value = reader.ReadAsObject();

					m_conditions.Add(new SearchCondition(column, conditionOperator, value));

					conditionCount--;
				}
				
				m_refinementPermissionsCollection = new RefinementPermissionsCollection();

				int permissionsCount = reader.ReadInt();

				while (permissionsCount > 0)
				{
					Id refinementId = Id.Create(reader.ReadBytes(Id.IdLength));
					string searchName = reader.ReadAsCRString();
					bool visible = reader.ReadBool();
					bool scriptable = reader.ReadBool();

					RefinementPermission refinementPermission = new RefinementPermission(refinementId, searchName, visible, scriptable);

					m_refinementPermissionsCollection.Add(refinementPermission);

					permissionsCount--;
				}

				// The search type is decided only by the trailing behavior value. Any value other
				// than include or quick falls back to Normal.
				SearchBehaviorEnum searchBehavior = (SearchBehaviorEnum)reader.ReadInt();
				m_searchType =  searchBehavior == SearchBehaviorEnum.SearchInclude ? SearchType.FullText :
					searchBehavior == SearchBehaviorEnum.SearchQuick ? SearchType.Quick :
					SearchType.Normal;
			}
		}

		#endregion SearchSandbox

		#region SystemHelper

		/// <summary>
		/// Private class that encapsulates operations for the IRSearch case.
		/// </summary>
		private class SystemHelper : IHelper
		{
			/// <summary>
			/// The core object that is being wrapped by the engine.
			/// </summary>
			private IPrivate_Search m_search;

			/// <summary>
			/// The class responsible for making all the calls supporting the queryObjectModel.
			/// </summary>
			private SearchSandbox m_sandbox;

			/// <summary>
			/// The instance of the search class that requested this helper.
			/// </summary>
			private Search m_parent;

			/// <exclude/>
			internal SystemHelper(IRSearch search, Search parent)
			{
				m_parent = parent;
				m_search = (IPrivate_Search)search;
				m_sandbox = new SearchSandbox(search);
			}

			/// <exclude/>
			public IRSearch IRSearch
			{
				get
				{
					return m_search;
				}
			}

			/// <exclude/>
			public IRQuery2 IRQuery
			{
				get
				{
					try
					{
						return (IRQuery2)m_search.Query;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public Id BaseSearchId
			{
				get
				{
					return m_sandbox.m_baseSearchId;
				}
				set
				{
					m_sandbox.m_baseSearchId = value;
				}
			}

			/// <exclude/>
			public string DisplayName
			{
				get
				{
					try
					{
						return m_search.SearchTitle;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public bool Refinement
			{
				get
				{
					try
					{
						return m_search.private_IsRefinement;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public bool IsActive
			{
				get
				{
					try
					{
						return m_search.private_IsActive;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public string CreatedByEmployeeName
			{
				get
				{
					try
					{
						return m_search.private_CreatedByEmployeeName;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public string EditedByEmployeeName
			{
				get
				{
					try
					{
						return m_search.private_EditedByEmployeeName;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public bool IsOwnedByCurrentUser
			{
				get
				{
					try
					{
						return m_search.IsOwnedByCurrentUser;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public Id CreatedByUserId
			{
				get
				{
					try
					{
						return Id.Create(m_search.private_CreatedByUserId);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public short SearchResultsLimit
			{
				get
				{
					// This value is not available for searches wrapped from the COM engine. Only
					// proxy searches carry a limit.
					throw new NotSupportedException();
				}
			}

			/// <exclude/>
			public Id DefaultSearchResultsListId
			{
				get
				{
					// COM-backed searches have no default results list id here.
					return null;
				}
			}

			/// <exclude/>
			public Id Id
			{
				get
				{
					try
					{
						return Id.Create(m_search.SearchId, false);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

			/// <exclude/>
			public string Name
			{
				get
				{
					return m_sandbox.m_name;
				}
				set
				{
					m_sandbox.m_name = value;
				}
			}

			/// <exclude/>
			public Table Table
			{
				get
				{
					try
					{
						return Table.Create(m_search.Table);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
				set
				{
					try
					{
						m_search.Table = value.IRTable;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}	
				}
			}

            /// <exclude/>
			public SearchCriteria CreateSearchCriteria()
			{
				try
				{
					return SearchCriteria.Create(m_search.private_CreateSearchCriteria(), m_parent);
				}
                catch (System.Runtime.InteropServices.COMException e)
                {
					throw COMExceptionConverter.Convert(e);
				}
			}

			/// <exclude/>
			public SearchParameterCollection InternalSearchParameters
			{
				get
				{
					// Parameters are built from the COM search on first access and cached. A value
					// already set, for example by a copy, is kept.
					if (null != m_search && null == m_sandbox.m_searchParameters)
					{
						m_sandbox.m_searchParameters = SearchParameterCollection.Create(m_search);
					}

					return m_sandbox.m_searchParameters;
				}
			}

			/// <exclude/>
			public QueryRootRNode AdvancedDefinition
			{
				get
				{
					LoadAdvancedDefinition();
					return m_sandbox.m_queryObjectModel;
				}
				set
				{
					m_sandbox.m_queryObjectModel = value;
				}
			}

			/// <exclude/>
			public AccessType DefaultPermissions
			{
				get
				{
					return m_sandbox.m_accessType;
				}
				set
				{
					m_sandbox.m_accessType = value;
				}
			}

			/// <exclude/>
			public IList<SearchCondition> Conditions
			{
				get
				{
					return m_sandbox.m_conditions;
				}
			}

			/// <exclude/>
			public LogicalOperatorType ConditionsOperator
			{
				get
				{
					return m_sandbox.m_conditionsOperator;
				}
				set
				{
					m_sandbox.m_conditionsOperator = value;
				}
			}

			/// <exclude/>
			public string SearchString
			{
				get
				{
					return m_sandbox.m_searchString;
				}
				set
				{
					m_sandbox.m_searchString = value;
				}
			}

			/// <exclude/>
			public SearchType SearchType
			{
				get
				{
					return m_sandbox.m_searchType;
				}
				set
				{
					m_sandbox.m_searchType = value;
				}
			}

			/// <exclude/>
			public FullTextSearchCompareType FullTextSearchCompareType
			{
				get
				{
					return m_sandbox.m_fullTextCompare;
				}
				set
				{
					m_sandbox.m_fullTextCompare = value;
				}
			}

			/// <exclude/>
			public bool IncludeChildTables
			{
				get
				{
					return m_sandbox.m_includeChildTables;
				}
				set
				{
					m_sandbox.m_includeChildTables = value;
				}
			}

			/// <exclude/>
			public QuickSearchCompareType QuickSearchCompareType
			{
				get
				{
					return m_sandbox.m_quickSearchCompare;
				}
				set
				{
					m_sandbox.m_quickSearchCompare = value;
				}
			}

			/// <exclude/>
			public IList<Id> Refinements
			{
				get
				{
					return m_sandbox.m_refinements;
				}
				set
				{
					m_sandbox.m_refinements = value;
				}
			}

			/// <exclude/>
			public LogicalOperatorType RefinementsOperator
			{
				get
				{
					return m_sandbox.m_refinementsOperator;
				}
				set
				{
					m_sandbox.m_refinementsOperator = value;
				}
			}

			/// <exclude/>
			public QueryRootRNode InternalAdvancedDefinition
			{
				get
				{
					return m_sandbox.m_queryObjectModel;
				}
			}

			/// <exclude/>
			public virtual RefinementPermissionsCollection RefinementPermissions
			{
				get
				{
					return m_sandbox.m_refinementPermissionsCollection;
				}
			}

			/// <exclude/>
			private void LoadAdvancedDefinition()
			{
				// The query tree is deserialized at most once. Later calls reuse the cached tree
				// until AdvancedDefinition is set again, and setting it to null causes a reload.
				if (null == m_sandbox.m_queryObjectModel)
				{
					if (BaseSearchId != null || Id != null)
					{
						// A base search id takes precedence over this search's own id when the
						// stored tree is fetched.
						Id searchId = BaseSearchId != null ? BaseSearchId : Id;

						byte[] serializedObjectModel;
						UserProfile userProfile;

						try
						{
							// The id is passed to the COM call as raw bytes, and the profile is
							// captured here for deserializing the tree.
							serializedObjectModel = (byte[])m_search.private_GetBlob(searchId.ToByteArray());
							userProfile = UserProfile.Create(m_search.private_UserProfile, null, null, null);
						}
						catch (System.Runtime.InteropServices.COMException e)
						{
							throw COMExceptionConverter.Convert(e);
						}

						// When no blob is stored, the tree stays null and the lookup runs again on
						// the next access.
						if (serializedObjectModel != null)
						{
							using (MemoryStream stream = new MemoryStream(serializedObjectModel))
							{
								CArchiveReader reader = new CArchiveReader(stream);

								m_sandbox.m_queryObjectModel = new QueryRootRNode(reader, userProfile);

								// Parameter values are copied by position into the tree's
								// parameters. Only the first min(both counts) are copied. For
								// example, with 3 search parameters and 2 tree parameters, only
								// indexes 0 and 1 are set.
								for (int i = 0; i < InternalSearchParameters.Count; i++)
								{
									if (i < InternalAdvancedDefinition.SearchParameters.Count)
									{
										InternalAdvancedDefinition.SearchParameters[i].Value = InternalSearchParameters[i].Value;
									}
								}
							}
						}
					}
				}
			}
		}

		#endregion SystemHelper

		#region ProxyHelper

		/// <summary>
		/// Private class that encapsulates operations for new Search object case.
		/// </summary>
		private class ProxyHelper : IHelper
		{
			/// <summary>
			/// The version of search serialization.
			/// </summary>
			private const short SEARCH_VERSION = 3;

			/// <summary>
			/// The user profile of the creator.
			/// </summary>
			private UserProfile m_userProfile;

			/// <summary>
			/// The identifier.
			/// </summary>
			private Id m_id;

			/// <summary>
			/// The name that should be displayed to the user.
			/// </summary>
			private string m_displayName;

			/// <summary>
			/// True when the object is a refinement.
			/// </summary>
			private bool m_refinement;

			/// <summary>
			/// True when the object is active.
			/// </summary>
			private bool m_active;

			/// <summary>
			/// The table context of this object.
			/// </summary>
			private Table m_table;

			/// <summary>
			/// The employee name of the creator of this object.
			/// </summary>
			private string m_createdByEmployeeName;

			/// <summary>
			/// Employee who last edited the record.
			/// </summary>
			private string m_editedByEmployeeName;

			/// <summary>
			/// True if I am the owner of this object.
			/// </summary>
			private bool m_isOwnedByCurrentUser;

			/// <summary>
			/// User who created the record.
			/// </summary>
			private Id m_createdByUserId;

			/// <summary>
			/// The results limit used by the created search results.
			/// </summary>
			private short m_searchResultsLimit;

			/// <summary>
			/// The default search results list id used by the created search results.
			/// </summary>
			private Id m_defaultTableSrlId;

			/// <summary>
			/// The class responsible for making all the calls supporting the queryObjectModel.
			/// </summary>
			private SearchSandbox m_sandbox;

			/// <summary>
			/// The Search object that this class is assisting.
			/// </summary>
			private Search m_parentClass;

			/// <exclude/>
			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile, Search parent)
			{
				m_parentClass = parent;

				// The sandbox starts empty and is filled from the stream only when a reader is
				// given. A null reader leaves a blank proxy search.
				m_sandbox = new SearchSandbox((Search)null);

				m_userProfile = userProfile;
				// The limit defaults to 100 and is overwritten only when a stream is read.
				m_searchResultsLimit = 100;

				// This case is for receiving a search from the Proxy.
				// Reads a search stream and creates a CSearch from the information.
				if (null != reader)
				{
					Update(reader);
				}
			}
			
			/// <exclude/>
			internal ProxyHelper(UserProfile userProfile, Search search, Search parent)
			{
				m_parentClass = parent;

				m_userProfile = userProfile;

				// The conditions, refinements, search type and advanced tree of the source are not
				// copied. Only its parameters, display name, table and permissions carry over.
				m_sandbox = new SearchSandbox(search);
				m_displayName = search.GetDisplayName();
				// Table is assigned through the property setter so that the default search results
				// list id is also looked up from table security.
				Table = search.Table;
				// A copied search is treated as owned by the current user, whoever owned the
				// source.
				m_isOwnedByCurrentUser = true;
				DefaultPermissions = search.DefaultPermissions;
				m_searchResultsLimit = 100;
			}

			/// <exclude/>
			private void Update(StreamReaderHelper reader)
			{
				// A stream written in any other format version is rejected before any field is
				// read, because the field layout below is fixed for this version.
				if (reader.ReadShort() != SEARCH_VERSION)
				{
					throw new InvalidDataException(CoreResource.InvalidSerializedVersion);
				}

				m_id = Id.Create(reader.ReadBytes(Id.IdLength));
				// The eight bytes read here are discarded, but they must still be consumed so that
				// every later field starts at the right offset.
				reader.ReadBytes(8);  // Sort Expression Reference no longer used, but needs to be read to maintain alignment.

				m_sandbox.m_name = reader.ReadAsCRString();
				m_displayName = reader.ReadAsCRString();

				// If the table id cannot be resolved, the exception is swallowed and m_table stays
				// null. The eight id bytes have already been consumed, so the stream stays
				// aligned.
				try
				{
					m_table = m_userProfile.GetMetaItem<Table>(Id.Create(reader.ReadBytes(Id.IdLength)));
				}
				catch (System.Exception)
				{
				}

				// The base search id and the two employee names are present only when this flag is
				// set. Otherwise they keep their defaults.
				if (reader.ReadBool())
				{
					m_sandbox.m_baseSearchId = Id.Create(reader.ReadBytes(Id.IdLength));
					m_createdByEmployeeName = reader.ReadAsCRString();
					m_editedByEmployeeName = reader.ReadAsCRString();
				}

				m_defaultTableSrlId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_searchResultsLimit = reader.ReadShort();

				// The sandbox fields sit between the search results limit and the active flag in
				// the stream, so this call must stay at this point in the sequence.
				m_sandbox.LoadFromStream(reader, m_userProfile);

				m_active = reader.ReadBool();
				m_sandbox.m_accessType = (AccessType)reader.ReadInt();
				m_isOwnedByCurrentUser = reader.ReadBool();
				m_createdByUserId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_refinement = reader.ReadBool();
			}

			/// <exclude/>
			public IRSearch IRSearch
			{
				get
				{
					// Proxy searches have no COM object, so callers must handle null here and for
					// IRQuery.
					return null;
				}
			}

			/// <exclude/>
			public IRQuery2 IRQuery
			{
				get
				{
					return null;
				}
			}

			/// <exclude/>
			public Id BaseSearchId
			{
				get
				{
					return m_sandbox.m_baseSearchId;
				}
				set
				{
					m_sandbox.m_baseSearchId = value;
				}
			}

			/// <exclude/>
			public string DisplayName
			{
				get
				{
					return m_displayName;
				}
			}

			/// <exclude/>
			public bool Refinement
			{
				get
				{
					return m_refinement;
				}
			}

			/// <exclude/>
			public bool IsActive
			{
				get
				{
					return m_active;
				}
			}

			/// <exclude/>
			public string CreatedByEmployeeName
			{
				get
				{
					return m_createdByEmployeeName;
				}
			}

			/// <exclude/>
			public string EditedByEmployeeName
			{
				get
				{
					return m_editedByEmployeeName;
				}
			}

			/// <exclude/>
			public bool IsOwnedByCurrentUser
			{
				get
				{
					return m_isOwnedByCurrentUser;
				}
			}

			/// <exclude/>
			public Id CreatedByUserId
			{
				get
				{
					return m_createdByUserId;
				}
			}

			/// <exclude/>
			public short SearchResultsLimit
			{
				get
				{
					return m_searchResultsLimit;
				}
			}

			/// <exclude/>
			public Id DefaultSearchResultsListId
			{
				get
				{
					return m_defaultTableSrlId;
				}
			}

			/// <exclude/>
			public Id Id
			{
				get
				{
					return m_id;
				}
			}

			/// <exclude/>
			public string Name
			{
				get
				{
					return m_sandbox.m_name;
				}
				set
				{
					m_sandbox.m_name = value;
				}
			}

			/// <exclude/>
			public Table Table
			{
				get
				{
					return m_table;
				}
				set
				{
					m_table = value;
					// Each assignment refreshes the default results list id from the new table's
					// security settings.
					TableSecurity tableSecurity = m_userProfile.GetMetaSettings<TableSecurity>(m_table);

					m_defaultTableSrlId = tableSecurity.DefaultSearchResultsListId;
				}
			}

			/// <exclude/>
			public SearchCriteria CreateSearchCriteria()
			{
				return SearchCriteria.Create(m_parentClass, m_userProfile);
			}

			/// <exclude/>
			public SearchParameterCollection InternalSearchParameters
			{
				get
				{
					return m_sandbox.m_searchParameters;
				}
			}

			/// <exclude/>
			public QueryRootRNode AdvancedDefinition
			{
				get
				{
					LoadAdvancedDefinition();
					return m_sandbox.m_queryObjectModel;
				}
				set
				{
					m_sandbox.m_queryObjectModel = value;
				}
			}

			/// <exclude/>
			public AccessType DefaultPermissions
			{
				get
				{
					return m_sandbox.m_accessType;
				}
				set
				{
					m_sandbox.m_accessType = value;
				}
			}

			/// <exclude/>
			public IList<SearchCondition> Conditions
			{
				get
				{
					return m_sandbox.m_conditions;
				}
			}

			/// <exclude/>
			public LogicalOperatorType ConditionsOperator
			{
				get
				{
					return m_sandbox.m_conditionsOperator;
				}
				set
				{
					m_sandbox.m_conditionsOperator = value;
				}
			}

			/// <exclude/>
			public string SearchString
			{
				get
				{
					return m_sandbox.m_searchString;
				}
				set
				{
					m_sandbox.m_searchString = value;
				}
			}

			/// <exclude/>
			public SearchType SearchType
			{
				get
				{
					return m_sandbox.m_searchType;
				}
				set
				{
					m_sandbox.m_searchType = value;
				}
			}

			/// <exclude/>
			public FullTextSearchCompareType FullTextSearchCompareType
			{
				get
				{
					return m_sandbox.m_fullTextCompare;
				}
				set
				{
					m_sandbox.m_fullTextCompare = value;
				}
			}

			/// <exclude/>
			public bool IncludeChildTables
			{
				get
				{
					return m_sandbox.m_includeChildTables;
				}
				set
				{
					m_sandbox.m_includeChildTables = value;
				}
			}

			/// <exclude/>
			public QuickSearchCompareType QuickSearchCompareType
			{
				get
				{
					return m_sandbox.m_quickSearchCompare;
				}
				set
				{
					m_sandbox.m_quickSearchCompare = value;
				}
			}

			/// <exclude/>
			public IList<Id> Refinements
			{
				get
				{
					return m_sandbox.m_refinements;
				}
				set
				{
					m_sandbox.m_refinements = value;
				}
			}

			/// <exclude/>
			public LogicalOperatorType RefinementsOperator
			{
				get
				{
					return m_sandbox.m_refinementsOperator;
				}
				set
				{
					m_sandbox.m_refinementsOperator = value;
				}
			}

			/// <exclude/>
			public QueryRootRNode InternalAdvancedDefinition
			{
				get
				{
					return m_sandbox.m_queryObjectModel;
				}
			}

			/// <exclude/>
			public virtual RefinementPermissionsCollection RefinementPermissions
			{
				get
				{
					return m_sandbox.m_refinementPermissionsCollection;
				}
			}

			/// <exclude/>
			private void LoadAdvancedDefinition()
			{
				// The proxy path reads the tree blob from the Saved_Lookups table by this search's
				// own id. It never uses BaseSearchId.
				if (null == m_sandbox.m_queryObjectModel && m_parentClass.Id != null)
				{
					// The table and both column names must exist in the metadata. Otherwise the
					// lookup fails before any data is read.
					Table table = m_userProfile.GetMetaItem<Table>("Saved_Lookups");

					byte[] serializedObjectModel = (byte[])m_userProfile.SystemProxyHelper.GetDataValue(
						m_userProfile, 
						table.Columns["Saved_Lookups_Id"],
						m_parentClass.Id,
						table.Columns["SQL_Tree_Binary"]);

					if (serializedObjectModel != null)
					{
						using (MemoryStream stream = new MemoryStream(serializedObjectModel))
						{
							CArchiveReader reader = new CArchiveReader(stream);

							m_sandbox.m_queryObjectModel = new QueryRootRNode(reader, m_userProfile);

							// Values are copied by position, and only for the indexes that exist
							// in both lists, as in the system helper.
							for (int i = 0; i < InternalSearchParameters.Count; i++)
							{
								if (i < InternalAdvancedDefinition.SearchParameters.Count)
								{
									InternalAdvancedDefinition.SearchParameters[i].Value = InternalSearchParameters[i].Value;
								}
							}
						}
					}
				}
			}
		}

		#endregion ProxyHelper

		/// <summary>
		/// Interface to abstract away whether the implementation will use the System proxy or be proxied
		/// in the Engine proxy layer.
		/// </summary>
		private interface IHelper
		{
			/// <summary>
			/// Gets the Core search that is being wrapped by this object. If null, update information.
			/// </summary>
			IRSearch IRSearch { get; }

			/// <summary>
			/// Gets the underlying query object.
			/// </summary>
			IRQuery2 IRQuery { get; }

			/// <summary>
			/// Gets the BaseSearchId value.
			/// </summary>
			Id BaseSearchId { get; set; }

            // these properties correspond to the same Properties that are available on the public class
            // Refer to their methods for a more detailed description.

            /// <exclude/>
			string DisplayName { get; }

            /// <exclude/>
			bool Refinement { get; }

            /// <exclude/>
			bool IsActive { get; }

            /// <exclude/>
			string CreatedByEmployeeName { get; }

            /// <exclude/>
			string EditedByEmployeeName { get; }

            /// <exclude/>
			bool IsOwnedByCurrentUser { get; }

            /// <exclude/>
			Id CreatedByUserId { get; }

            /// <exclude/>
			short SearchResultsLimit { get; }

            /// <exclude/>
			Id DefaultSearchResultsListId { get; }

            /// <exclude/>
			Id Id { get; }

            /// <exclude/>
			string Name { get; set; }

            /// <exclude/>
			Table Table { get; set; }

			/// <exclude/>
			SearchCriteria CreateSearchCriteria();

            /// <exclude/>
			SearchParameterCollection InternalSearchParameters { get; }

            /// <exclude/>
			QueryRootRNode AdvancedDefinition { get; set; }

            /// <exclude/>
			AccessType DefaultPermissions { get; set; }

            /// <exclude/>
			IList<SearchCondition> Conditions { get; }

            /// <exclude/>
			LogicalOperatorType ConditionsOperator { get; set; }

            /// <exclude/>
			string SearchString { get; set; }

            /// <exclude/>
			SearchType SearchType { get; set; }

            /// <exclude/>
			FullTextSearchCompareType FullTextSearchCompareType { get; set; }

            /// <exclude/>
			bool IncludeChildTables { get; set; }

            /// <exclude/>
			QuickSearchCompareType QuickSearchCompareType { get; set; }

            /// <exclude/>
			IList<Id> Refinements { get; set; }

            /// <exclude/>
			LogicalOperatorType RefinementsOperator { get; set; }

            /// <exclude/>
			QueryRootRNode InternalAdvancedDefinition { get; }

			/// <exclude/>
			RefinementPermissionsCollection RefinementPermissions { get; }
		}
	}
}
