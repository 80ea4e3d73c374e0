using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Class is a Search list.
  /// </summary>
  [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling" )]
  public class SystemSearchResultsList : SearchResultsList
  {
    /// <summary>
    /// Holds either a SystemHelper over the live COM list view or a ProxyHelper rebuilt from a
    /// stream; every accessor below delegates to it, so the two sources stay interchangeable to
    /// callers.
    /// </summary>
    private IHelper m_helper;

    #region Constructors

    /// <summary>
    /// IRSearchResultsList needed.
    /// </summary>
    private SystemSearchResultsList()
    {
    }

    /// <summary>
    /// Wraps a IRSearchResultsList interop object.
    /// </summary>
    /// <param name="searchResultList">IRSearchResultsList interop object.</param>
    private SystemSearchResultsList( IRSearchResultsList searchResultList )
    {
      // The private interface exposes the list view behind the search results list; the
      // SystemHelper reads every value through this IRListView, so it must be set before the
      // helper is used.
      IRListView = ( ( IPrivate_SearchResultsList )searchResultList ).private_ListView;
      m_helper = new SystemHelper( this );
    }

    /// <summary>
    /// Deserializes a SearchResultsList String
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    private SystemSearchResultsList( StreamReaderHelper reader, UserProfile userProfile )
    {
      // The deserialized instance never sets IRListView, so only the ProxyHelper's stored values
      // are available here.
      m_helper = new ProxyHelper( reader, userProfile );
    }

    #endregion

    #region Create

    /// <summary>
    /// Creates a SearchResultsList from the given IRSearchResultsList interop object.
    /// </summary>
    /// <param name="searchResultList">IRSearchResultsList interop object.</param>
    /// <returns> wrapper object over interop object. </returns>
    internal static SystemSearchResultsList Create( IRSearchResultsList searchResultList )
    {
      // A null interop object yields null rather than an empty wrapper, so callers must check the
      // result.
      if( searchResultList == null ) return null;

      return new SystemSearchResultsList( searchResultList );
    }

    /// <summary>
    /// Deserializes a SearchResultsList
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    /// <returns>SearchResultsList instance</returns>
    internal static SystemSearchResultsList Create( StreamReaderHelper reader, UserProfile userProfile )
    {
      // Null reader or null profile both give null; the ProxyHelper needs the profile to resolve
      // the Table id.
      if( reader == null ) return null;
      if( userProfile == null ) return null;
      return new SystemSearchResultsList( reader, userProfile );
    }

    #endregion

    #region Accessors

    /// <summary>
    /// Returns the SearchResultsList columns
    /// </summary>
    /// <returns>SearchResultsList columns.</returns>
    internal override SearchColumnCollection GetColumns()
    {
      return m_helper.GetColumns();
    }

    /// <summary>
    /// Returns a SearchResultsList ID
    /// </summary>
    /// <returns>SearchResultsList Id.</returns>
    internal override Id GetId()
    {
      return m_helper.GetId();
    }

    /// <summary>
    /// Gets the Name
    /// </summary>
    /// <returns>SearchResultsList name.</returns>
    internal override string GetName()
    {
      return m_helper.GetName();
    }

    /// <summary>
    /// Gets the Display Name
    /// </summary>
    /// <returns>SearchResultsList Display Name.</returns>
    internal override string GetDisplayName()
    {
      return m_helper.GetDisplayName();
    }

    /// <summary>
    /// Gets the Table Reference.
    /// </summary>
    /// <returns>SearchResultsList referring to Table record.</returns>
    internal override Table GetTable()
    {
      return m_helper.GetTable();
    }

    #endregion

    /// <summary> Returns the available columns from results list. </summary>
    public SystemSearchColumnCollection Columns
    {
      get { return m_helper.Columns; }
    }

    /// <summary> Boolean indicating if the search fields are restricted </summary>
    public bool RestrictSearchFields
    {
      get { return m_helper.RestrictSearchFields; }
    }

    #region WriteToStream

    /// <summary>
    /// Serializes SearchResultsList
    /// </summary>
    /// <param name="writer">String buffer.</param>
    internal override void WriteToStream( StreamWriterHelper writer )
    {
      m_helper.WriteToStream( writer );
    }

    #endregion

    #region Helper Classes

    /// <summary>
    /// helper class for System-defined records
    /// </summary>
    private class SystemHelper : IHelper
    {
      private readonly SystemSearchResultsList m_parentClass;

      /// <summary>
      /// helper constructor
      /// </summary>
      /// <param name="parent">Parent class</param>
      internal SystemHelper( SystemSearchResultsList parent )
      {
        m_parentClass = parent;
      }

      /// <summary>
      /// Returns the SearchResultsList columns
      /// </summary>
      /// <returns>SearchResultsList columns.</returns>
      public SearchColumnCollection GetColumns()
      {
        try
        {
          // Columns of the current list view, as opposed to the AvailableColumns exposed by the
          // Columns property.
          return SystemSearchColumnCollection.Create( m_parentClass.IRListView.Columns );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          // COM failures are rethrown in the engine's own exception form so callers never see a
          // raw COMException.
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Returns the SearchResultsList ID
      /// </summary>
      /// <returns>SearchResultsList Id.</returns>
      public Id GetId()
      {
        try
        {
          // The false argument is passed through to Id.Create unchanged; its meaning lives in Id.
          return Id.Create( m_parentClass.IRListView.BaseSRL.SearchResultsListId, false );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Gets the Name
      /// </summary>
      /// <returns>SearchResultsList name.</returns>
      public string GetName()
      {
        try
        {
          return m_parentClass.IRListView.BaseSRL.SearchResultsListName;
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Gets the Display Name
      /// </summary>
      /// <returns>SearchResultsList Display Name.</returns>
      public string GetDisplayName()
      {
        // SystemSearchResultsList don't have a DisplayName, we will use name instead.
        try
        {
          // Returns the name because these lists carry no separate display name, so GetName and
          // GetDisplayName agree.
          return m_parentClass.IRListView.BaseSRL.SearchResultsListName;
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Gets the Table Reference.
      /// </summary>
      /// <returns>SearchResultsList referring to Table record.</returns>
      public Table GetTable()
      {
        try
        {
          return Table.Create( m_parentClass.IRListView.BaseSRL.Table );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary> Collection of available columns </summary>
      public SystemSearchColumnCollection Columns
      {
        get
        {
          try
          {
            // The cast throws InvalidCastException, not COMException, if the object lacks
            // IRSearchResultsList3, so the catch below does not convert that case.
            IRSearchResultsList3 rsl3 = ( IRSearchResultsList3 )m_parentClass.IRSearchResultsList;
            return SystemSearchColumnCollection.Create( rsl3.AvailableColumns );
          }
          catch( System.Runtime.InteropServices.COMException e )
          {
            throw COMExceptionConverter.Convert( e );
          }
        }
      }

      /// <summary> Boolean indicating if the search fields are restricted </summary>
      public bool RestrictSearchFields
      {
        get
        {
          // The cast sits outside the try, so a failed cast escapes unconverted; only the property
          // read is converted.
          IPrivate_SearchResultsList search = ( IPrivate_SearchResultsList )m_parentClass.IRSearchResultsList;
          try
          {
            return search.RestrictSearchFields;
          }
          catch( System.Runtime.InteropServices.COMException e )
          {
            throw COMExceptionConverter.Convert( e );
          }
        }
      }

      /// <summary>
      /// Serializes Search
      /// </summary>
      /// <param name="writer">String buffer.</param>
      public void WriteToStream( StreamWriterHelper writer )
      {
        // not supported
      }
    }

    /// <summary>
    /// Proxy Helper for persisted Search Results Lists
    /// </summary>
    private class ProxyHelper : IHelper
    {
      /// <summary>
      /// The version written out differs from the one read in: output is a list view layout
      /// (version 1), input is a search results list layout (version 3).
      /// </summary>
      private readonly short LIST_VIEW_VERSION = 1;
      private readonly short SEARCH_RESULTS_LIST_VERSION = 3;

      private Id m_id;
      private string m_name;
      private Table m_table;
      private string m_displayName;
      private SystemSearchColumnCollection m_allColumns;

      private bool m_restrictedSearchFields;

      internal ProxyHelper( StreamReaderHelper reader, UserProfile userProfile )
      {
        // Any version other than 3 is rejected before reading further, so a stream of another
        // layout fails fast instead of misreading fields.
        short version = reader.ReadShort();
        if( version != SEARCH_RESULTS_LIST_VERSION )
          throw new System.IO.InvalidDataException( CoreResource.InvalidSerializedVersion );

        // Fields must be read in exactly this order: id, name, table id, display name, columns,
        // restrict flag. Each id takes 8 bytes.
        m_id = Id.Create( reader.ReadBytes( 8 ) );
        m_name = reader.ReadAsCRString();
        // The table is resolved through the user profile's metadata rather than stored whole in
        // the stream.
        m_table = userProfile.GetMetaItem<Table>( Id.Create( reader.ReadBytes( 8 ) ) );
        m_displayName = reader.ReadAsCRString();
        // A null result here would make later Columns, GetColumns and WriteToStream calls return
        // null or fail.
        m_allColumns = SystemSearchColumnCollection.Create( reader, userProfile );
        m_restrictedSearchFields = reader.ReadBool();
      }

      /// <summary>
      /// Returns the SearchResultsList columns
      /// </summary>
      /// <returns>SearchResultsList columns.</returns>
      public SearchColumnCollection GetColumns()
      {
        return m_allColumns;
      }

      /// <summary>
      /// Returns the SearchResultsList ID
      /// </summary>
      /// <returns>SearchResultsList Id.</returns>
      public Id GetId()
      {
        return m_id;
      }

      /// <summary>
      /// Gets the Name
      /// </summary>
      /// <returns>SearchResultsList name.</returns>
      public string GetName()
      {
        return m_name;
      }

      /// <summary>
      /// Gets the Display Name
      /// </summary>
      /// <returns>SearchResultsList Display Name.</returns>
      public string GetDisplayName()
      {
        return m_displayName;
      }

      /// <summary>
      /// Gets the Table Reference.
      /// </summary>
      /// <returns>SearchResultsList referring to Table record.</returns>
      public Table GetTable()
      {
        return m_table;
      }

      /// <summary> Collection of available columns </summary>
      public SystemSearchColumnCollection Columns
      {
        get { return m_allColumns; }
      }

      /// <summary> Boolean indicating if the search fields are restricted </summary>
      public bool RestrictSearchFields
      {
        get { return m_restrictedSearchFields; }
      }

      /// <summary>
      /// Serializes Search
      /// </summary>
      /// <param name="writer">String buffer.</param>
      public void WriteToStream( StreamWriterHelper writer )
      {
        // Written as a list view record, a different shape from the one the constructor reads, so
        // this output cannot be fed back into ProxyHelper.
        writer.Write( LIST_VIEW_VERSION ); //ListView Version Number
        writer.Write( m_id.ToByteArray() ); //ID
        // Owner and user ids are written as 8 zero bytes rather than taken from any field.
        writer.Write( new byte[8] ); //ID_Owner
        writer.Write( new byte[8] ); //ID_User

        // Five fixed flags in this order; the values are constants, not state of this object.
        writer.Write( false ); //Unlimited Results
        writer.Write( true ); //No Column Headers
        writer.Write( false ); //Float Column Headers
        writer.Write( true ); // Hide From User
        writer.Write( false ); // List Content Locking

        m_allColumns.WriteToStream( writer );

        // Trailing 8 zero bytes fill the formatted update fields slot to complete the record.
        writer.Write( new byte[8] ); //ResultsListFormattedUpdateFields
      }
    } //class ProxyHelper

    /// <summary>
    /// helper interface to handle system-defined vs package-defined implementations for Search Result List
    /// </summary>
    [SuppressMessage( "Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "SRL" )]
    private interface IHelper
    {
      SearchColumnCollection GetColumns();

      Id GetId();

      string GetName();

      string GetDisplayName();

      Table GetTable();

      SystemSearchColumnCollection Columns { get; }

      bool RestrictSearchFields { get; }

      void WriteToStream( StreamWriterHelper writer );
    }
    #endregion
  }
}
