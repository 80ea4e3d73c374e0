/*
 * Serves as the base for a search results list. Id, Table, Name and DisplayName call virtual Get
 * methods whose default versions read the BaseSRL of a COM list view and convert any COMException.
 * Columns comes from the abstract GetColumns. A subclass must either override those methods or
 * assign IRListView before they run, since the defaults dereference m_listView.
 */
using System;
using System.Runtime.InteropServices;

using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Represents a search results list.</summary>
  public abstract class SearchResultsList : IMetadataItem
  {
    internal SearchResultsList() { }

    internal abstract SearchColumnCollection GetColumns();

    internal abstract void WriteToStream(StreamWriterHelper writer);

    #region Public Properties

    /// <summary>Gets the <see cref="DordeLix.Pivotal.Engine.Id">unique identifier</see> of the search results list.</summary>
    public DordeLix.Pivotal.Engine.Id Id
    {
      get { return GetId(); }
    }

    /// <summary>Gets the <see cref="DordeLix.Pivotal.Engine.Types.Database.Table">table</see> defining the search results list.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Table Table
    {
      get { return GetTable(); }
    }

    /// <summary>Gets the name of the search results list.</summary>
    public string Name
    {
      get { return GetName(); }
    }
    
    /// <summary>Gets the display name of the search results list.</summary>
    public string DisplayName
    {
      get { return GetDisplayName(); }
    }

    /// <summary>Gets the collection of <see cref="DordeLix.Pivotal.Engine.Types.Searches.SearchColumn">search columns</see>
    /// defining the search results list.</summary>
    public SearchColumnCollection Columns
    {
      // Each read calls GetColumns again; whether that call builds a new collection is up to the
      // subclass.
      get { return GetColumns(); }
    }

    #endregion Public Properties


		#region Private Member Variables

    /// <summary>
    /// Assigned only through the IRListView setter and null until then.
    /// </summary>
    private global::Pivotal.Interop.Com.IPrivate_ListView m_listView;
    
		#endregion Private Member Variables
  
    #region Private Methods

    internal IRSearchResultsList IRSearchResultsList
    {
      // Reads BaseSRL on every call, so it follows whatever list the list view currently holds.
      get { return m_listView.BaseSRL; }
    }

    internal virtual DordeLix.Pivotal.Engine.Id GetId()
    {
      try
      {
        return DordeLix.Pivotal.Engine.Id.Create(
          m_listView.BaseSRL.SearchResultsListId, false);
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
      }
    }

    internal virtual DordeLix.Pivotal.Engine.Types.Database.Table GetTable()
    {
      try
      {
        return DordeLix.Pivotal.Engine.Types.Database.Table.Create(
          m_listView.BaseSRL.Table);
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
      }
    }

    internal virtual string GetName()
    {
      try
      {
        return m_listView.BaseSRL.SearchResultsListName;
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
      }
    }

    internal virtual string GetDisplayName()
    {
      try
      {
        // Reads the same SearchResultsListName as GetName, so DisplayName and Name return the same
        // text unless a subclass overrides one of them.
        return m_listView.BaseSRL.SearchResultsListName;
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
      }
    }

    internal IRListView IRListView
    {
      get
      { 
        return m_listView; 
      }
      set 
      { 
        // The cast throws InvalidCastException at assignment when a non-null value lacks
        // IPrivate_ListView. A null value is stored as null.
        m_listView = (global::Pivotal.Interop.Com.IPrivate_ListView) value; 
      }
    }
  
    #endregion Private Methods
  }
}
