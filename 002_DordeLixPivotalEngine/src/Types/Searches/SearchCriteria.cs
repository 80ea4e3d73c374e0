/*
 * Wraps the criteria for running a search and sends them on in one of two ways. The Create
 * overload that is called picks the helper that every member forwards to. SystemHelper wraps a COM
 * IRSearchCriteria: most properties read and write straight through to it, and COMExceptions are
 * converted. ProxyHelper keeps every value in its own fields and serializes them in a fixed order
 * to a StreamWriterHelper. Selection Ids and parameter values sit in managed lists in both
 * helpers, so callers set all properties first and then call DumpToUnmanaged (system) or
 * WriteToStream (proxy). The other call is empty in each helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Class representing search criteria.
  /// </summary>
  public class SearchCriteria
  {
    /// <summary>
    /// Helper backed by a live COM criteria object. Scalar properties go to the COM object on every
    /// get and set. The selection list and parameter values are held here until DumpToUnmanaged
    /// copies them across.
    /// </summary>
    private class SystemHelper : IHelper
    {
      private IPrivate_SearchCriteria m_searchCriteria;
      /// <summary>
      /// Filled by callers through ParameterValues. Nothing here is sent to the COM object until
      /// DumpToUnmanaged runs.
      /// </summary>
      private List<object> m_parameterValues = new List<object>();
      private Search m_search;
      private SearchResultsList m_searchResultsList;
      /// <summary>
      /// Loaded from the COM object's comma-separated selection list in the constructor, then
      /// written back as one joined string by DumpToUnmanaged.
      /// </summary>
      private IList<Id> m_selectionList = new List<Id>();

      /// <summary>
      /// The cast throws InvalidCastException if the COM object does not also implement
      /// IPrivate_SearchCriteria. The results list is built from the list view the COM object
      /// already holds.
      /// </summary>
      internal SystemHelper(IRSearchCriteria searchCriteria, Search baseSearch)
      {
        m_searchCriteria = (IPrivate_SearchCriteria)searchCriteria;
        m_searchResultsList = UserSearchResultsList.Create(m_searchCriteria.ListView);

        string selectionList = m_searchCriteria.private_SelectionList;
        if (!(String.IsNullOrEmpty(selectionList)))
        {
          // Each comma-separated piece is trimmed before parsing, so "A, B" gives two Ids, A and
          // B. A null or empty string leaves the list empty.
          string[] idArray = selectionList.Split(',');
          foreach (string value in idArray)
          {
            m_selectionList.Add(Id.Create(value.Trim()));
          }
        }

        m_search = baseSearch;
      }

      /// <summary>
      /// Pushes the managed state onto the COM object in this order: selection list, parameters,
      /// conditions and their operator, refinements and their operator, search-type settings, list
      /// view, then the advanced definition. Validate runs first, so a missing results list or
      /// search fails with ArgumentException before anything is written.
      /// </summary>
      public void DumpToUnmanaged()
      {
        Validate();
        if (m_selectionList.Count > 0)
        {
          // Every Id is written in "H" format with a trailing comma, and the last comma is then
          // cut off. For Ids A and B this gives "A,B,", then "A,B". The cut runs only when the
          // list has at least one Id, so the length never goes negative.
          StringBuilder selectionList = new StringBuilder();
          foreach (Id id in m_selectionList)
          {
            selectionList.AppendFormat("{0},", id.ToString("H"));
          }

          // Remove the last comma
          selectionList.Length -= 1;
          m_searchCriteria.SelectionList = selectionList.ToString();
        }
        else
        {
          // Assigning null when the list is empty clears any selection the COM object held before.
          m_searchCriteria.SelectionList = null;
        }

        // Set the parameters
        foreach (object param in m_parameterValues)
        {
          // Parameter is assigned once per value, in list order. An Id is sent as its byte array.
          // A SearchReferenceParameter sends its column Id and then, only when a search is set,
          // its search Id as a further assignment. Any other value is passed through unchanged.
          if (typeof(Id).IsInstanceOfType(param))
            m_searchCriteria.Parameter = (param as Id).ToByteArray();
          else if (typeof(SearchReferenceParameter).IsInstanceOfType(param))
          {
            SearchReferenceParameter val = param as SearchReferenceParameter;
            m_searchCriteria.Parameter = val.Column.Id.ToByteArray(); // Column Id
            if (val.Search != null)
              m_searchCriteria.Parameter = val.Search.Id.ToByteArray(); // Search Id
          }
          else
            m_searchCriteria.Parameter = param;
        }

        // Set the conditions
        foreach (SearchCondition condition in m_search.Conditions)
        {
          // The operator's enum value is lowered by one before it goes to COM, so an operator
          // whose value is 1 is sent as 0.
          m_searchCriteria.set_Condition(condition.Column.Id.ToByteArray(),
            (int)(condition.Operator) - 1, condition.Value);
        }
        
        // True only for Or. Any other operator value sets false.
        m_searchCriteria.OrCondition = (m_search.ConditionsOperator == LogicalOperatorType.Or);
        
        // Set the refinements
        foreach (Id refinementId in m_search.Refinements)
        {
          m_searchCriteria.private_AddRefinementSearchId(refinementId.ToByteArray());
        }

        m_searchCriteria.OrRefinements = (m_search.RefinementsOperator == LogicalOperatorType.Or);

        // Set the search type
        switch (m_search.SearchType)
        {
          // Only Quick and FullText set a compare type. For any other search type, neither compare
          // type nor UseSearchSource is touched.
          case SearchType.Quick:
            m_searchCriteria.QuickSearchType = (int)m_search.QuickSearchCompareType;
            break;

          case SearchType.FullText:
            m_searchCriteria.FullTextSearchType = (int)m_search.FullTextSearchCompareType;
            m_searchCriteria.UseSearchSource = m_search.IncludeChildTables;
            break;
        }
        
        // Taken from whichever results list is current, which may have been replaced through the
        // SearchResultsList setter since construction.
        m_searchCriteria.ListView = m_searchResultsList.IRListView;

        // Set the advanced definition
        if (m_search.InternalAdvancedDefinition != null)
        {
          // The advanced definition is serialized into a memory buffer, and the buffer's bytes
          // become QueryBLOB. Only a COMException raised while assigning QueryBLOB is converted.
          // Exceptions from Serialize pass through as they are.
          using (MemoryStream ms = new MemoryStream())
          {
            CArchiveWriter writer = new CArchiveWriter(ms);

            m_search.InternalAdvancedDefinition.Serialize(writer);
            try
            {
              m_searchCriteria.QueryBLOB = ms.ToArray();
            }
            catch (COMException e)
            {
              throw COMExceptionConverter.Convert(e);
            }
          }
        }
      }

      /// <summary>
      /// Left empty: this helper only writes to its COM object.
      /// </summary>
      public void WriteToStream(StreamWriterHelper writer)
      {
      }

      /// <summary>
      /// The results list can become null through its setter, and the search comes from the caller,
      /// so both are checked here before they are used.
      /// </summary>
      private void Validate()
      {
        if (m_searchResultsList == null)
          throw new ArgumentException(CoreResource.InvalidSearchResultList);

        if (m_search == null)
          throw new ArgumentException(CoreResource.InvalidSearchCriteriaSearch);
      }

      public IRSearchCriteria IRSearchCriteria
      {
        get { return m_searchCriteria; }
      }

      /// <summary>
      /// Reads and writes the COM value on every access. Setting null passes null to the COM object
      /// rather than an empty array.
      /// </summary>
      public Id StaticListId
      {
        get
        {
          try
          {
            return Id.Create(m_searchCriteria.StaticListId, false);
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        set
        {
          try
          {
            m_searchCriteria.StaticListId = value == null ? null : value.ToByteArray();
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public IList<Id> SelectionList
      {
        get { return m_selectionList; }
      }

      /// <summary>
      /// Backed directly by the COM ResultsListLimit, so nothing is cached here.
      /// </summary>
      public int MaxRows
      {
        get
        {
          try
          {
            return m_searchCriteria.ResultsListLimit;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        set
        {
          try
          {
            m_searchCriteria.ResultsListLimit = value;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public IList<object> ParameterValues
      {
        get { return m_parameterValues; }
      }

      public SearchResultsList SearchResultsList
      {
        get { return m_searchResultsList; }
        set { m_searchResultsList = value; }
      }

      public int StartRow
      {
        get
        {
          try
          {
            return m_searchCriteria.StartRecord;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        set
        {
          try
          {
            m_searchCriteria.StartRecord = value;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Which COM string is read depends on the base search's current SearchType, so a later
      /// change of type changes which string this returns.
      /// </summary>
      public string SearchString
      {
        get
        {
          try
          {
            if (m_search.SearchType == SearchType.Quick)
              return m_searchCriteria.QuickSearchString;
            if (m_search.SearchType == SearchType.FullText)
              return m_searchCriteria.FullTextSearchString;

            return null; // Queries do not have a search string
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        // Only COMException is converted here. The InvalidOperationException for a search type
        // that has no search string reaches the caller unchanged.
        set
        {
          try
          {
            if (m_search.SearchType == SearchType.Quick)
              m_searchCriteria.QuickSearchString = value;
            else if (m_search.SearchType == SearchType.FullText)
              m_searchCriteria.FullTextSearchString = value;
            else
              throw new InvalidOperationException(CoreResource.SearchTypeMismatch);
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public bool IncludeDescriptor
      {
        get
        {
          try
          {
            return m_searchCriteria.private_IncludeDescriptor;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        set
        {
          try
          {
            m_searchCriteria.private_IncludeDescriptor = value;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public bool CountOfMatchingRecordsRequestFlag
      {
        get
        {
          try
          {
            return m_searchCriteria.CountOfMatchingRecordsRequestFlag;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
        set
        {
          try
          {
            m_searchCriteria.CountOfMatchingRecordsRequestFlag = value;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public IList<SearchCondition> Conditions
      {
        get { return m_search.Conditions; }
      }

      /// <summary>
      /// Comes from the base search, not from the COM criteria object.
      /// </summary>
      public bool HasActiveNotifications
      {
        get { return m_search.GetIsActive(); }
      }
    }

    /// <summary>
    /// Helper with no COM object. Every value is kept in fields and only leaves through
    /// WriteToStream, and DumpToUnmanaged does nothing.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      /// <summary>
      /// Written as the first value of every serialized record.
      /// </summary>
      private const short SEARCH_CRITERIA_VERSION = 4;
      private Search m_search;
      private SearchResultsList m_searchResultsList;
      private int m_searchResultsLimit;
      /// <summary>
      /// Defaults to -1 and is written as it stands when StartRow was never set.
      /// </summary>
      private int m_startRecord = -1;
      private string m_quickSearchString;
      private string m_fullTextSearchString;
      private bool m_includeDescriptor;
      private List<object> m_parameterValues = new List<object>();
      private IList<Id> m_selectionList = new List<Id>();
      private Id m_staticListId;
      private bool m_countOfMatchingRecordsRequestFlag;

      /// <summary>
      /// The search strings start empty rather than null, so WriteAsCRString always gets a string.
      /// The results limit is copied from the base search. The results list is a new user list
      /// built from the system list named by the search's DefaultSearchResultsListId. Both
      /// arguments are dereferenced, which is why the matching Create returns null for either one
      /// being null.
      /// </summary>
      internal ProxyHelper(Search baseSearch, UserProfile userProfile)
      {
        m_quickSearchString = String.Empty;
        m_fullTextSearchString = String.Empty;

        m_search = baseSearch;
       
        m_searchResultsLimit = baseSearch.SearchResultsLimit;

        SystemSearchResultsList defaultSearchResultsList =
          userProfile.GetMetaItem<SystemSearchResultsList>(baseSearch.DefaultSearchResultsListId);
        m_searchResultsList = userProfile.NewMetaItem<UserSearchResultsList>(defaultSearchResultsList);
      }

      /// <summary>
      /// Left empty: this helper has no COM object to write to.
      /// </summary>
      public void DumpToUnmanaged()
      {
      }

      /// <summary>
      /// The sequence of writes below is the record layout. Moving, adding or removing a write
      /// changes the format for anything that reads it. Validate runs first, so a missing results
      /// list or search fails before any bytes are written.
      /// </summary>
      public void WriteToStream(StreamWriterHelper writer)
      {
        // Ensure all the criteria parameters have something sensible
        Validate();
        
        writer.Write(SEARCH_CRITERIA_VERSION);
        // Eight zero bytes are written when the search has no Id, and likewise below for a missing
        // static list Id.
        if (m_search.Id == null)
          writer.Write(new byte[8]); // Write zeros for searchId
        else
          writer.Write(m_search.Id.ToByteArray());

        if (m_staticListId == null)
          writer.Write(new byte[8]); // Write zeros for staticListId
        else
          writer.Write(m_staticListId.ToByteArray()); // Write staticListId

        string selectionList;

        // Joined the same way as in SystemHelper: Ids A and B become "A,B". With no Ids an empty
        // string is written rather than null.
        if (m_selectionList.Count > 0)
        {
          StringBuilder selectionListBuilder = new StringBuilder();
          foreach (Id id in m_selectionList)
          {
            selectionListBuilder.AppendFormat("{0},", id.ToString("H"));
          }

          // Remove the last comma
          selectionListBuilder.Length -= 1;
          selectionList = selectionListBuilder.ToString();
        }
        else
        {
          selectionList = String.Empty;
        }

        writer.WriteAsCRString(selectionList);
        writer.Write(m_search.ConditionsOperator == LogicalOperatorType.Or);

        // Written as one boolean taken from the base search's active state.
        if (HasActiveNotifications)
          writer.Write(true);
        else
          writer.Write(false);

        // Write out the number of parameters
        writer.Write(m_parameterValues.Count);

        // Write each parameter using the type to 
        // determine the method to use
        foreach (object param in m_parameterValues)
        {
          // The parameter count is written first, then each value as a variant. A
          // SearchReferenceParameter writes exactly one value: its search Id when a search is set,
          // otherwise its column Id.
          if (typeof(Id).IsInstanceOfType(param))
            writer.WriteAsVariant((param as Id).ToByteArray(), false);
          else if (typeof(SearchReferenceParameter).IsInstanceOfType(param))
          {
            SearchReferenceParameter val = param as SearchReferenceParameter;
            if (val.Search != null)
              writer.WriteAsVariant(val.Search.Id.ToByteArray(), false); // Write search Id
            else
              writer.WriteAsVariant(val.Column.Id.ToByteArray(), false); // Write column Id
          }
          else
            writer.WriteAsVariant(param, false);
        }
        
        // Write out the number of conditions
        writer.Write(m_search.Conditions.Count);
        
        // Write each condition
        foreach (SearchCondition condition in m_search.Conditions)
        {
          // Each condition writes three values: the column Id bytes, the operator lowered by one
          // (enum value 3 is written as 3 - 1 = 2), and the value as a variant.
          writer.Write(condition.Column.Id.ToByteArray());
          writer.Write((int)(condition.Operator) - 1);
          writer.WriteAsVariant(condition.Value, false);
        }

        // Write the condition operator
        writer.Write(0);

        // Write out the number of refinements
        writer.Write(m_search.Refinements.Count);

        // Write each refinement
        foreach (Id id in m_search.Refinements)
        {
          // Each refinement Id is written as raw bytes after its count. The refinements operator
          // is written later, in the search-type flags.
          writer.Write(id.ToByteArray());
        }

        // Write the base table ID
        writer.Write(m_search.Table.Id.ToByteArray());

        // Write whether there is an existing Id for the search
        writer.Write(m_search.BaseSearchId != null);

        // Write the search Id if there it exists
        if (m_search.BaseSearchId != null)
          writer.Write(m_search.BaseSearchId.ToByteArray());

        // Write the search results list
        m_searchResultsList.WriteToStream(writer);

        // Write the search results limit
        writer.Write(m_searchResultsLimit);

        // Write Full-Text search metadata
        writer.WriteAsCRString(m_fullTextSearchString); // Write full-text search expression
        // The full-text compare type is written as an int even when the search is not full-text,
        // so the layout does not change with the search type.
        writer.Write((int)m_search.FullTextSearchCompareType); // Write search type
        writer.Write(m_search.IncludeChildTables); // Write use search source

        // Write unassigned data
        writer.Write(m_startRecord);
        // Written as a constant after the start record.
        writer.Write(-1);

        // Write the count of matching records flag
        writer.Write(CountOfMatchingRecordsRequestFlag == true ? (short)-1 : (short)0);

        // Write Quick search metadata
        writer.WriteAsCRString(m_quickSearchString);
        // The quick-search string and compare type are always written, whatever the search type.
        writer.Write((int)m_search.QuickSearchCompareType);

        // Write more unassigned data
        writer.Write(false);
        writer.WriteAsCRString(String.Empty);

        // Both type flags are false for any search type other than Quick and FullText.
        writer.Write(m_search.SearchType == SearchType.Quick);
        writer.Write(m_search.SearchType == SearchType.FullText);
        writer.Write(m_search.RefinementsOperator == LogicalOperatorType.Or);

        // Write the advanced definition
        if (m_search.InternalAdvancedDefinition != null)
        {
          // When there is an advanced definition, its serialized bytes go out as one variant.
          // Otherwise a null variant keeps the slot in the layout.
          using (MemoryStream ms = new MemoryStream())
          {
            CArchiveWriter adWriter = new CArchiveWriter(ms);
            
            m_search.InternalAdvancedDefinition.Serialize(adWriter);
            try
            {
              writer.WriteAsVariant(ms.ToArray(), false);
            }
            catch (COMException e)
            {
              throw COMExceptionConverter.Convert(e);
            }
          }
        }
        else
          writer.WriteAsVariant(null, false);

        // "Descriptor" column from engine
        writer.Write(m_includeDescriptor);
      }

      /// <summary>
      /// Same checks as the system helper. The results list can become null through its setter.
      /// </summary>
      private void Validate()
      {
        if(m_searchResultsList == null)
          throw new ArgumentException(CoreResource.InvalidSearchResultList);

        if(m_search == null)
          throw new ArgumentException(CoreResource.InvalidSearchCriteriaSearch);
      }

      /// <summary>
      /// Always null, because this helper wraps no COM object.
      /// </summary>
      public IRSearchCriteria IRSearchCriteria
      {
        get { return null; }
      }
      public bool CountOfMatchingRecordsRequestFlag
      {
        get { return m_countOfMatchingRecordsRequestFlag; }
        set { m_countOfMatchingRecordsRequestFlag = value; }
      }

      public Id StaticListId
      {
        get { return m_staticListId; }
        set { m_staticListId = value; }
      }

      public IList<Id> SelectionList
      {
        get { return m_selectionList; }
      }

      public int MaxRows
      {
        get { return m_searchResultsLimit; }
        set { m_searchResultsLimit = value; }
      }

      public IList<object> ParameterValues
      {
        get { return m_parameterValues; }
      }

      public SearchResultsList SearchResultsList
      {
        get { return m_searchResultsList; }
        set { m_searchResultsList = value; }
      }

      public int StartRow
      {
        get { return m_startRecord; }
        set { m_startRecord = value; }
      }

      /// <summary>
      /// Returns the string that matches the current search type, so both strings are kept and only
      /// one is exposed at a time.
      /// </summary>
      public string SearchString
      {
        get
        {
          switch (m_search.SearchType)
          {
            case SearchType.Quick:
              return m_quickSearchString;
            case SearchType.FullText:
              return m_fullTextSearchString;
            default:
              return null; // Queries do not have a search string
          }
        }
        // The value is stored but not checked for null here; the public SearchCriteria setter
        // rejects null before calling this.
        set
        {
          switch (m_search.SearchType)
          {
            case SearchType.Quick:
              m_quickSearchString = value;
              break;
            case SearchType.FullText:
              m_fullTextSearchString = value;
              break;
            default:
              throw new InvalidOperationException(CoreResource.SearchTypeMismatch);
          }
        }
      }

      public bool IncludeDescriptor
      {
        get { return m_includeDescriptor; }
        set { m_includeDescriptor = value; }
      }

      public IList<SearchCondition> Conditions
      {
        get { return m_search.Conditions; }
      }

      public bool HasActiveNotifications
      {
        get { return m_search.GetIsActive(); }
      }
    }

    /// <summary>
    /// The members both helpers must supply, so that SearchCriteria can forward every call without
    /// knowing which helper it has.
    /// </summary>
    private interface IHelper
    {
      IRSearchCriteria IRSearchCriteria { get; }
      bool CountOfMatchingRecordsRequestFlag { get; set; }
      void DumpToUnmanaged();
      void WriteToStream(StreamWriterHelper writer);
      Id StaticListId { get; set; }
      IList<Id> SelectionList { get; }
      int MaxRows { get; set; }
      IList<object> ParameterValues { get; }
      SearchResultsList SearchResultsList { get; set; }
      int StartRow { get; set; }
      string SearchString { get; set; }
      bool IncludeDescriptor { get; set; }
      IList<SearchCondition> Conditions { get; }
      bool HasActiveNotifications { get; }
    }

    /// <summary>
    /// Set once by the constructor that the chosen Create overload calls, and never reassigned.
    /// </summary>
    private IHelper m_helper;

    #region Private Constructors
    private SearchCriteria()
    {
    }

    private SearchCriteria(IRSearchCriteria searchCriteria, Search baseSearch)
    {
      m_helper = new SystemHelper(searchCriteria, baseSearch);
    }

    private SearchCriteria(Search baseSearch, UserProfile userProfile)
    {
      m_helper = new ProxyHelper(baseSearch, userProfile);
    }
    #endregion

    #region Internal Methods
    /// <summary>
    /// Returns null rather than throwing when there is no COM object to wrap.
    /// </summary>
    internal static SearchCriteria Create(IRSearchCriteria searchCriteria, Search baseSearch)
    {
      if (searchCriteria == null)
        return null;

      return new SearchCriteria(searchCriteria, baseSearch);
    }

    /// <summary>
    /// Returns null when either argument is missing, because the ProxyHelper constructor
    /// dereferences both.
    /// </summary>
    internal static SearchCriteria Create(Search baseSearch, UserProfile userProfile)
    {
      if (baseSearch == null || userProfile == null)
        return null;

      return new SearchCriteria(baseSearch, userProfile);
    }
    #endregion

    #region Internal Properties
    internal IRSearchCriteria IRSearchCriteria
    {
      get { return m_helper.IRSearchCriteria; }
    }

    internal bool CountOfMatchingRecordsRequestFlag
    {
      get { return m_helper.CountOfMatchingRecordsRequestFlag; }
      set { m_helper.CountOfMatchingRecordsRequestFlag = value; }
    }
    #endregion

    #region Internal Methods

    /// <summary>
    /// Internal method used to copy off the values stored in the SearchCriteria class,
    /// to the underlying unmanaged types.
    /// This method should be called before saving out the SearchCriteria
    /// to the unmanaged layers, but after all the properties on the SearchCriteria
    /// have been initialized.
    /// </summary>
    internal void DumpToUnmanaged()
    {
      // With a ProxyHelper this call does nothing, and with a SystemHelper WriteToStream does
      // nothing, so each helper responds to only one of the two.
      m_helper.DumpToUnmanaged();
    }

    internal void WriteToStream(StreamWriterHelper writer)
    {
      m_helper.WriteToStream(writer);
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets or sets a static list of IDs to be searched.
    /// </summary>
    public Id StaticListId
    {
      get { return m_helper.StaticListId; }
      set { m_helper.StaticListId = value; }
    }

    /// <summary>
    /// Gets a list of IDs to be searched.
    /// </summary>
    public IList<Id> SelectionList
    {
      get { return m_helper.SelectionList; }
    }

    /// <summary>
    /// Gets or sets the maximum number of results that the search will return.
    /// Zero means that there are no explicit limits.
    /// </summary>
    public int MaxRows
    {
      get { return m_helper.MaxRows; }
      set { m_helper.MaxRows = value; }
    }

    /// <summary>
    /// Gets the values of the parameters to be used by the search.  The 
    /// parameters must occur in the same order in this collection as in the
    /// search definition.
    /// </summary>
    public IList<object> ParameterValues
    {
      get { return m_helper.ParameterValues; }
    }

    /// <summary>
    /// Gets or sets the SearchResultList to be used by the search.  The list must meet the 
    /// same validation requirements as when performing a search against the user_searchresults_list table.
    /// </summary>
    public SearchResultsList SearchResultsList
    {
      get { return m_helper.SearchResultsList; }

      set { m_helper.SearchResultsList = value; }
    }

    /// <summary>
    /// Gets or sets the row at which the result set will start.  This can be used to emulate
    /// a paging search.
    /// </summary>
    public int StartRow
    {
      get { return m_helper.StartRow; }
      set { m_helper.StartRow = value; }
    }

    /// <summary>
    /// Gets or sets the search string if the search uses the quick search or full text search feature.
    /// </summary>
    public string SearchString
    {
      get { return m_helper.SearchString; }

      set
      {
        // Null is rejected here for both helpers, before the helper's type check runs.
        if (value == null)
          throw new ArgumentNullException("value");

        m_helper.SearchString = value;
      }
    }

    public bool IncludeDescriptor
    {
      get { return m_helper.IncludeDescriptor; }
      set { m_helper.IncludeDescriptor = value; }
    }

    /// <summary>
    /// Gets a collection of search conditions.
    /// </summary>
    public IList<SearchCondition> Conditions
    {
      get { return m_helper.Conditions; }
    }

    public bool HasActiveNotifications
    {
      get
      {
        return m_helper.HasActiveNotifications;
      }
    }
    #endregion
  }
}
