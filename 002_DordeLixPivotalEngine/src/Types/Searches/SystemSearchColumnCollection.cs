using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Type-safe collection of system-defined Search Columns.
  /// </summary>
  public class SystemSearchColumnCollection : SearchColumnCollection, IEnumerable<SystemSearchColumn>
  {
    /// <summary>
    /// Same two-helper split as the results list: live COM fields or columns read from a stream.
    /// </summary>
    private IHelper m_helper;

    #region Constructors

    /// <summary>
    /// SearchFields needed.
    /// </summary>
    private SystemSearchColumnCollection()
    {
    }

    /// <summary>
    /// Wraps a IRResultsListFieldsCollection.
    /// </summary>
    /// <param name="resultsListFields">IRResultsListFieldsCollection interop objects.</param>
    private SystemSearchColumnCollection( IRResultsListFields resultsListFields )
    {
      m_helper = new SystemHelper( resultsListFields );
    }

    /// <summary>
    /// Deserializes a SearchColumnCollection.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    private SystemSearchColumnCollection( StreamReaderHelper reader, UserProfile userProfile )
    {
      m_helper = new ProxyHelper( reader, userProfile );
    }
    #endregion		// Constructors

    #region Factory Methods

    /// <summary>
    /// Creates a SearchColumnCollection from the IRResultsListFieldsCollection.
    /// </summary>
    /// <param name="resultsListFields">IRResultsListFieldsCollection interop 
    /// object to be wrapped.</param>
    /// <returns> Pivotal API SearchColumnCollection object. </returns>
    internal static SystemSearchColumnCollection Create( IRResultsListFields resultsListFields )
    {
      if( resultsListFields == null ) return null;

      return new SystemSearchColumnCollection( resultsListFields );
    }
 
    /// <summary>
    /// Deserializes a SearchColumnCollection
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    /// <returns>system search column collection instance</returns>
    internal static SystemSearchColumnCollection Create( StreamReaderHelper reader, UserProfile userProfile )
    {
      // Either argument null gives null, which ends a results list's ProxyHelper with null
      // columns.
      if( reader == null || userProfile == null ) return null;
      return new SystemSearchColumnCollection( reader, userProfile );
    }

    #endregion

    #region Accessors

    /// <summary>
    /// interop accessor
    /// </summary>
    internal IRResultsListFields IRResultsListFields
    {
      // Null when deserialized, since no interop object exists then.
      get { return m_helper.IRResultsListFields; }
    }

    /// <summary>
    /// Number of SearchColumn objects in this collection
    /// </summary>
    public override int Count
    {
      get { return m_helper.Count; }
    }

    /// <summary>
    /// Indexed accessing the system search column in the collection.
    /// </summary>
    public SystemSearchColumn this[int index]
    {
      get { return m_helper[index]; }
    }

    /// <summary>
    /// wrapper for protected method in base class
    /// </summary>
    /// <param name="index">index of search column to retrieve</param>
    /// <returns>SearchColumn instance</returns>
    internal override SearchColumn GetItemByIndex( int index )
    {
      return m_helper[index];
    }

    /// <summary>
    /// Get the System Search Column Collection Enumerator instance.
    /// </summary>
    /// <returns>Returns an Enumerator that can iterate through the collection.</returns>
    internal override IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
    {
      return m_helper.GetSearchColumnCollectionEnumerator();
    }

    /// <summary>
    /// Serializes Search Column Collection
    /// </summary>
    /// <param name="writer">String buffer.</param>
    internal override void WriteToStream( StreamWriterHelper writer )
    {
      m_helper.WriteToStream( writer );
    }

    /// <summary>
    /// Returns an Enumerator that can iterate through the collection.
    /// </summary>
    public IEnumerator<SystemSearchColumn> GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }

    /// <summary>
    /// Returns an Enumerator that can iterate through the collection.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }
    #endregion // Accessors

    #region Helper Classes

    /// <summary>
    /// helper interface over which you can call proper implementation
    /// </summary>
    private interface IHelper
    {
      IRResultsListFields IRResultsListFields { get; }

      int Count { get; }

      SystemSearchColumn this[int index] { get; }

      IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator();

      IEnumerator<SystemSearchColumn> GetEnumerator();

      void WriteToStream( StreamWriterHelper writer );
    }

    /// <summary>
    /// Type-safe collection of Search Column objects.
    /// </summary>
    private class SystemHelper : IHelper
    {
      private IRResultsListFields m_resultListFields;

      #region Constructors / Create Methods

      /// <summary>
      /// SearchFields needed.
      /// </summary>
      internal SystemHelper( IRResultsListFields resultsListFields )
      {
        m_resultListFields = resultsListFields;
      }
      #endregion // Constructors

      #region Accessors

      /// <summary>
      /// interop accessor
      /// </summary>
      public IRResultsListFields IRResultsListFields
      {
        get { return m_resultListFields; }
      }

      /// <summary>
      /// Number of Search Column objects in this collection
      /// </summary>
      public int Count
      {
        get
        {
          try
          {
            return m_resultListFields.Count;
          }
          catch( System.Runtime.InteropServices.COMException ce )
          {
            throw COMExceptionConverter.Convert( ce );
          }
        }
      }

      /// <summary>
      /// Indexer to return the Search Column Object.
      /// </summary>
      public SystemSearchColumn this[int index]
      {
        get
        {
          try
          {
            // The indexer result is cast; a COM item of another type throws InvalidCastException,
            // which is not converted.
            return SystemSearchColumn.Create( ( IRResultsListField_ )m_resultListFields[index] );
          }
          catch( System.Runtime.InteropServices.COMException ce )
          {
            throw COMExceptionConverter.Convert( ce );
          }
        }
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
      {
        try
        {
          return new GenericWrapperEnumerator<SearchColumn, IRResultsListField_>( SystemSearchColumn.Create, m_resultListFields.GetEnumerator() );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SystemSearchColumn> GetEnumerator()
      {
        try
        {
          return new GenericWrapperEnumerator<SystemSearchColumn, IRResultsListField_>( SystemSearchColumn.Create, m_resultListFields.GetEnumerator() );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }
      #endregion

      #region Misc Methods

      /// <summary>
      /// Serializes Search Column collection
      /// </summary>
      /// <param name="writer">String Buffer.</param>
      public void WriteToStream( StreamWriterHelper writer )
      {
        // not supported
      }
      #endregion // Misc
    } //class SystemHelper

    /// <summary>
    /// Helper holding deserialized Search Column objects
    /// </summary>
    private class ProxyHelper : IHelper
    {
      private List<SystemSearchColumn> m_columns;
      #region Constructors

      /// <summary>
      /// SearchFields needed.
      /// </summary>
      /// <param name="reader">Reader containing serialized buffer.</param>
      /// <param name="userProfile">User Profile containing current session user.</param>
      internal ProxyHelper( StreamReaderHelper reader, UserProfile userProfile )
      {
        // Stream layout: an int count, then that many serialized columns in order.
        int count = reader.ReadInt();

        m_columns = new List<SystemSearchColumn>( count );
        for( int i = 0; i < count; ++i )
        {
          m_columns.Add( SystemSearchColumn.Create( reader, userProfile ) );
        }
      }
      #endregion // Constructors

      #region Accessors

      /// <summary>
      /// interop accessor
      /// </summary>
      public IRResultsListFields IRResultsListFields
      {
        // Deserialized columns have no interop backing.
        get { return null; }
      }

      /// <summary>
      /// Number of Search Column objects in this collection
      /// </summary>
      public int Count
      {
        get { return m_columns.Count; }
      }

      /// <summary>
      /// Indexer to return the Search Column Object.
      /// </summary>
      public SystemSearchColumn this[int index]
      {
        get
        {
          // Explicit range check gives ArgumentOutOfRangeException naming the parameter; valid
          // range is 0 to Count minus 1.
          if( index < 0 || index >= m_columns.Count ) throw new ArgumentOutOfRangeException( "index" );

          return m_columns[index];
        }
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
      {
        return m_columns.GetEnumerator();
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SystemSearchColumn> GetEnumerator()
      {
        return m_columns.GetEnumerator();
      }
      #endregion

      #region Misc Methods

      /// <summary>
      /// Serializes Search Column collection
      /// </summary>
      /// <param name="writer">String Buffer.</param>
      public void WriteToStream( StreamWriterHelper writer )
      {
        // Per column, written in this order: id bytes, ordinal, visible flag, second visibility
        // flag, sort type as one byte, sort priority, width.
        writer.Write( m_columns.Count );
        foreach( SystemSearchColumn c in m_columns )
        {
          writer.Write( c.Id.ToByteArray() );
          writer.Write( c.Ordinal );
          // True when the type is anything but the enum's default value.
          writer.Write( c.SearchColumnType != default( SearchColumnType ) );
          // True unless the column is invisible; together with the line above this encodes the
          // column type as two flags.
          writer.Write( c.SearchColumnType != SearchColumnType.Invisible );
          // The sort type is narrowed to one byte, so its enum values must fit in 0 to 255.
          writer.Write( ( byte )c.SortType );
          writer.Write( c.SortPriority );
          writer.Write( c.Width );
        }
      }
      #endregion // Misc
    } //class ProxyHelper
    #endregion
  } //class SystemSearchColumnCollection
}
