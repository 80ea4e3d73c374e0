/*
 * Exposes one column of a search results list by forwarding every property to a private IHelper
 * chosen by the constructor. SystemHelper reads and writes a live COM results-list field and turns
 * each COMException into the engine's converted exception. ProxyHelper keeps a detached snapshot,
 * filled either by copying another SearchColumn or by reading a versioned binary record. The
 * public setters are internal, so only engine code changes width, sort or ordinal. With
 * SystemHelper such a change goes to the COM field; with ProxyHelper it stays in the snapshot.
 */
using System;
using System.IO;

using Pivotal.Private.Common;
using Pivotal.Private.Core;
using Pivotal.Interop.Com;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Represents a column in a search results list.</summary>
  public abstract class SearchColumn : IMetadataItem
  {
    #region Constructors

    internal SearchColumn() { }
    
    /// <summary>
    /// Wraps a live COM field, so every later read or write goes to that object and values reflect
    /// its current state rather than a copy.
    /// </summary>
    internal SearchColumn(IRResultsListField_ resultsListField)
    {
      m_helper = new SystemHelper(resultsListField);
    }

    /// <summary>
    /// Takes a snapshot of the other column's current values, so later changes to either column do
    /// not reach the other.
    /// </summary>
    internal SearchColumn(SearchColumn column)
    {
      m_helper = new ProxyHelper(column);
    }

    /// <summary>
    /// Reads the column from a stream. The reader must be positioned at a record in the layout
    /// ProxyHelper expects, and the profile resolves the stored column id into a Column.
    /// </summary>
    internal SearchColumn(StreamReaderHelper reader, 
      DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
    {
      m_helper = new ProxyHelper(reader, userProfile);
    }

    #endregion Constructors

    #region Internal Properties

    /// <summary>
    /// Returns null for columns built by copy or from a stream, because only SystemHelper holds a
    /// COM field.
    /// </summary>
    internal IRResultsListField_ IRResultsListField
    {
      get { return m_helper.IRResultsListField; }
    }

    /// <summary>
    /// Write-only; together with the helper's Visible flag it decides which SearchColumnType the
    /// column reports.
    /// </summary>
    internal bool Default
    {
      set { m_helper.Default = value; }
    }

    /// <summary>
    /// For a stream-read column this flag also decided whether AliasColumn was built as a separate
    /// multi-table column or set to the table column itself.
    /// </summary>
    internal bool IsMultiTable
    {
      get { return m_helper.IsMultiTable; }
    }

    #endregion Internal Properties

    #region Public Properties

    /// <summary>Gets the unique identifier for the search column.</summary>
    public DordeLix.Pivotal.Engine.Id Id
    {
      get { return m_helper.Id; }
    }

    /// <summary>Gets the table column used by the search column.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Column Column
    {
      // With a live field this comes from the field's real source field, while AliasColumn comes
      // from the field itself. For a stream-read column that is not multi-table, both return the
      // same Column.
      get { return m_helper.Column; }
    }

    /// <summary>Gets the alias table column used by the search column.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Column AliasColumn
    {
      get { return m_helper.AliasColumn; }
    }

    /// <summary>Gets the unique identifier of the search results list
    /// that contains the search column.</summary>
    public DordeLix.Pivotal.Engine.Id SearchColumnListId
    {
      get { return m_helper.SearchColumnListId; }
    }

    /// <summary>Gets the name of the search column.</summary>
    public string Name
    {
      get { return m_helper.Name; }
    }

    /// <summary>Gets the display name of the search column.</summary>
    public string DisplayName
    {
      get { return m_helper.DisplayName; }
    }

    /// <summary>Gets or sets the width, in twips, of the column.</summary>
    public int Width
    {
      get { return m_helper.Width; }
      // Internal setter: on a live field it writes through to COM and may throw the converted
      // exception; on a snapshot it only changes the local copy. SortType, SortPriority and
      // Ordinal below behave the same way.
      internal set { m_helper.Width = value; }
    }

    /// <summary>Gets the unique identifier of the style to use
    /// when displaying this column.</summary>
    public DordeLix.Pivotal.Engine.Id StyleId
    {
      get { return m_helper.StyleId; }
    }

    /// <summary>Gets the type of search column.</summary>
    public DordeLix.Pivotal.Engine.Types.Searches.SearchColumnType 
      SearchColumnType
    {
      // Derived rather than stored: the helper maps its Default and Visible flags to one of three
      // values.
      get { return m_helper.SearchColumnType; }
    }

    /// <summary>Gets or sets the sort order of data in the column.</summary>
    public DordeLix.Pivotal.Engine.Types.Searches.SortType SortType
    {
      get { return m_helper.SortType; }
      internal set { m_helper.SortType = value; }
    }

    /// <summary>Gets or sets the sort priority of the column.</summary>
    public int SortPriority
    {
      get { return m_helper.SortPriority; }
      internal set { m_helper.SortPriority = value; }
    }

    /// <summary>Gets or sets the ordinal for the column.</summary>
    public int Ordinal
    {
      get { return m_helper.Ordinal; }
      internal set { m_helper.Ordinal = value; }
    }

    #endregion Public Properties

    #region Private Types

    /// <summary>
    /// Adapter over a live COM results-list field. Each member makes the COM call inside a try
    /// block, so a COMException surfaces as the exception returned by
    /// COMExceptionConverter.Convert.
    /// </summary>
    private class SystemHelper : IHelper
    {
      #region Constructors

      internal SystemHelper(IRResultsListField_ resultsListField)
      {
        // Because of the explicit cast, a field object that does not support
        // IPrivate_ResultsListField makes this constructor throw InvalidCastException at once
        // rather than on first use.
        m_resultsListField = (IPrivate_ResultsListField) resultsListField;
      }

      #endregion Constructors

      #region IHelper Members

      IRResultsListField_ IHelper.IRResultsListField
      {
        get { return m_resultsListField; }
      }

      bool IHelper.Default
      {
        set { try { m_resultsListField.Default = value; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      bool IHelper.IsMultiTable
      {
        get { try { return m_resultsListField.private_IsMultiTable; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      DordeLix.Pivotal.Engine.Id IHelper.Id
      {
        get { try { return DordeLix.Pivotal.Engine.Id.Create(
          m_resultsListField.ResultsListFieldId, false); } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      DordeLix.Pivotal.Engine.Types.Database.Column IHelper.Column
      {
        get { try { return DordeLix.Pivotal.Engine.Types.Database.
          Column.Create(m_resultsListField.private_RealSourceField); } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }
    
      DordeLix.Pivotal.Engine.Types.Database.Column 
        IHelper.AliasColumn
      {
        get { try { return DordeLix.Pivotal.Engine.Types.Database.
          Column.Create(m_resultsListField.Field); } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      DordeLix.Pivotal.Engine.Id IHelper.SearchColumnListId
      {
        // Reads the id of the parent list through the field's ResultsList, not from the field
        // itself.
        get { try { return DordeLix.Pivotal.Engine.Id.Create(
          m_resultsListField.ResultsList.SearchResultsListId, false); } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      string IHelper.Name
      {
        get { try { return m_resultsListField.private_Name; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      string IHelper.DisplayName
      {
        get { try { return m_resultsListField.private_DisplayName; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }
    
      int IHelper.Width
      {
        get { try { return m_resultsListField.private_Width; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
        set { try { m_resultsListField.private_Width = value; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }
    
      DordeLix.Pivotal.Engine.Id IHelper.StyleId
      {
        get { try { return DordeLix.Pivotal.Engine.Id.Create(
          m_resultsListField.private_StyleId); } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }
    
      DordeLix.Pivotal.Engine.Types.Searches.SearchColumnType 
        IHelper.SearchColumnType
      {
        get 
        { 
          try 
          {
            // Default and Visible gives Visible; Visible without Default gives Invisible; a field
            // that is not Visible gives DataSetOnly whatever Default holds. For example,
            // Default=true and Visible=false yields DataSetOnly.
            if (m_resultsListField.Default && m_resultsListField.Visible)
              return DordeLix.Pivotal.Engine.Types.Searches.
                SearchColumnType.Visible;
            else if (!m_resultsListField.Default && m_resultsListField.Visible)
              return DordeLix.Pivotal.Engine.Types.Searches.
                SearchColumnType.Invisible;
            else
              return DordeLix.Pivotal.Engine.Types.Searches.
                SearchColumnType.DataSetOnly;
          }
          catch (System.Runtime.InteropServices.COMException e)
          { 
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); 
          }
        }
      }
    
      DordeLix.Pivotal.Engine.Types.Searches.SortType 
        IHelper.SortType
      {
        get { try { return m_resultsListField.SortOrder; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
        set { try { m_resultsListField.SortOrder = value; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      int IHelper.SortPriority
      {
        get { try { return m_resultsListField.SortPriority; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
        set { try { m_resultsListField.SortPriority = value; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      int IHelper.Ordinal
      {
        get { try { return m_resultsListField.Ordinal; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
        set { try { m_resultsListField.Ordinal = value; } 
              catch (System.Runtime.InteropServices.COMException e)
              { throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e); }
        }
      }

      #endregion IHelper Members

      #region Private Member Variables

      /// <summary>
      /// Holds the field as the cast interface so that the private_ members are reachable; it is
      /// assigned only in the constructor.
      /// </summary>
      private IPrivate_ResultsListField m_resultsListField;
      
      #endregion Private Member Variables
    }

    /// <summary>
    /// Detached snapshot of a column. Every member reads or writes a plain field, so no member
    /// makes a COM call and no change reaches a COM object.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      #region Constructors

      /// <summary>
      /// Reads every value through the source column's public properties. When the source is live,
      /// each of these reads is a COM call and can throw the converted exception.
      /// </summary>
      internal ProxyHelper(SearchColumn column)
      {
        m_id = column.Id;
        m_name = column.Name;
        m_displayName = column.DisplayName;
        m_ordinal = column.Ordinal;
        // Inverts the type mapping: DataSetOnly gives visible=false, Invisible gives visible=true
        // with default=false, and Visible sets both to true. DataSetOnly also stores default=true,
        // which the getter ignores because visible is false, so each type reads back unchanged.
        m_visible = (column.SearchColumnType != SearchColumnType.DataSetOnly);
        m_default = (column.SearchColumnType == 
          DordeLix.Pivotal.Engine.Types.Searches.SearchColumnType.Invisible) 
          ? false : true;
        m_sort = column.SortType;
        m_sortPriority = column.SortPriority;
        m_width = column.Width;
        m_styleId = column.StyleId;
        m_multiTable = column.IsMultiTable;
        m_tableSearchColumn = column.Column;
        m_searchColumn = column.AliasColumn;
        m_baseSrlId = column.SearchColumnListId;
      }

      internal ProxyHelper(StreamReaderHelper reader, 
        DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
      {
        // The first short must equal RESULTS_LIST_FIELD_VERSION (2). Any other value rejects the
        // record with InvalidDataException before anything else is read.
        if (RESULTS_LIST_FIELD_VERSION != reader.ReadShort())
          throw new InvalidDataException(
            global::Pivotal.Core.CoreResource.InvalidSerializedVersion);

        // The order of reads below is the record layout and must match the writer exactly: id,
        // ordinal, visible, default, multi-table, sort byte, sort priority, display name, name,
        // column id, width, style id, results list id. Each id is Id.IdLength raw bytes.
        m_id = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        m_ordinal = reader.ReadInt();
        m_visible = reader.ReadBool();
        m_default = reader.ReadBool();
        m_multiTable = reader.ReadBool();
        // The sort is stored as a single byte and cast directly to SortType, with no check that
        // the value is a defined member.
        m_sort = (DordeLix.Pivotal.Engine.Types.Searches.SortType)
          reader.ReadByte();
        m_sortPriority = reader.ReadInt();
        m_displayName = reader.ReadAsCRString();
        m_name = reader.ReadAsCRString();
        // Only the column id is stored, so the profile must be able to resolve that id back into a
        // Column.
        m_tableSearchColumn = userProfile.GetColumn(
          DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength)));
        m_width = reader.ReadInt();
        m_styleId = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        m_baseSrlId = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));

        // A multi-table column gets a separate alias column built from the table column and the
        // name, which is why the name must already have been read. Otherwise the alias is the
        // table column itself.
        if (m_multiTable)
          m_searchColumn = DordeLix.Pivotal.Engine.Types.Database.Column.
            CreateMultiTableColumn(userProfile, m_tableSearchColumn, m_name);
        else
          m_searchColumn = m_tableSearchColumn;
      }

      #endregion Constructors

      #region IHelper Members

      IRResultsListField_ IHelper.IRResultsListField
      {
        get { return null; }
      }

      bool IHelper.Default
      {
        // Only the flag changes; SearchColumnType recomputes the type from it on the next read.
        set { m_default = value; }
      }

      bool IHelper.IsMultiTable
      {
        get { return m_multiTable; }
      }

      DordeLix.Pivotal.Engine.Id IHelper.Id
      {
        get { return m_id; }
      }

      DordeLix.Pivotal.Engine.Types.Database.Column IHelper.Column
      {
        get { return m_tableSearchColumn; }
      }
    
      DordeLix.Pivotal.Engine.Types.Database.Column 
        IHelper.AliasColumn
      {
        get { return m_searchColumn; }
      }

      DordeLix.Pivotal.Engine.Id IHelper.SearchColumnListId
      {
        get { return m_baseSrlId; }
      }

      string IHelper.Name
      {
        get { return m_name; }
      }

      string IHelper.DisplayName
      {
        get {return m_displayName; }
      }
    
      int IHelper.Width
      {
        get { return m_width; }
        set { m_width = value; }
      }

      DordeLix.Pivotal.Engine.Id IHelper.StyleId
      {
        get { return m_styleId; }
      }

      DordeLix.Pivotal.Engine.Types.Searches.SearchColumnType 
        IHelper.SearchColumnType
      {
        get 
        {
          // Uses the same mapping as SystemHelper, so a column copied from a live source reports
          // the same type as that source.
          if (m_default && m_visible)
            return DordeLix.Pivotal.Engine.Types.Searches.
              SearchColumnType.Visible;
          else if (!m_default && m_visible)
            return DordeLix.Pivotal.Engine.Types.Searches.
              SearchColumnType.Invisible;
          else
            return DordeLix.Pivotal.Engine.Types.Searches.
              SearchColumnType.DataSetOnly;
        }
      }
    
      DordeLix.Pivotal.Engine.Types.Searches.SortType 
        IHelper.SortType
      {
        get { return m_sort; }
        set { m_sort = value; }
      }

      int IHelper.SortPriority
      {
        get { return m_sortPriority; }
        set { m_sortPriority = value; }
      }

      int IHelper.Ordinal
      {
        get { return m_ordinal; }
        set { m_ordinal = value; }
      }

      #endregion IHelper Members

      #region Private Member Variables

      /// <summary>
      /// Record version accepted by the stream constructor; a writer must emit this same value
      /// first.
      /// </summary>
      private const short RESULTS_LIST_FIELD_VERSION = 2;

      private DordeLix.Pivotal.Engine.Id m_id;
      private string m_name;
      private string m_displayName;
      private int m_ordinal;
      private bool m_visible;
      private bool m_default;
      private DordeLix.Pivotal.Engine.Types.Searches.SortType m_sort;
      private int m_sortPriority;
      private int m_width;
      private DordeLix.Pivotal.Engine.Id m_styleId;
      private bool m_multiTable;
      /// <summary>
      /// Source table column. m_searchColumn below is the alias column, which equals this one
      /// unless the column is multi-table.
      /// </summary>
      private DordeLix.Pivotal.Engine.Types.Database.Column m_tableSearchColumn;
      private DordeLix.Pivotal.Engine.Types.Database.Column m_searchColumn;
      private DordeLix.Pivotal.Engine.Id m_baseSrlId;
      
      #endregion Private Member Variables
    }

    #endregion Private Types

    #region Private Methods

    /// <summary>
    /// Shared surface of the live and snapshot helpers. SearchColumn talks only to this interface,
    /// so each helper must implement every member.
    /// </summary>
    private interface IHelper
    {
      #region Methods

      global::Pivotal.Interop.Com.IRResultsListField_ IRResultsListField
      { get; }

      bool Default
      { set; }

      bool IsMultiTable
      { get; }

      DordeLix.Pivotal.Engine.Id Id
      { get; }

      DordeLix.Pivotal.Engine.Types.Database.Column Column
      { get; }

      DordeLix.Pivotal.Engine.Types.Database.Column AliasColumn
      { get; }

      DordeLix.Pivotal.Engine.Id SearchColumnListId
      { get; }

      string Name
      { get; }

      string DisplayName
      { get; }

      int Width
      { get; set; }

      DordeLix.Pivotal.Engine.Id StyleId
      { get; }

      DordeLix.Pivotal.Engine.Types.Searches.SearchColumnType 
        SearchColumnType
      { get; }

      DordeLix.Pivotal.Engine.Types.Searches.SortType SortType
      { get; set; }

      int SortPriority
      { get; set; }

      int Ordinal
      { get; set; }

      #endregion Methods
    }
    
    #endregion Private Methods

    #region Private Member Variables

    /// <summary>
    /// Set by whichever constructor ran; it decides whether properties reach COM or only local
    /// fields.
    /// </summary>
    private IHelper m_helper;

    #endregion Private Member Variables
  }
}
