using System;
using System.Collections;
using System.Collections.Generic;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Type-safe collection of SearchResultsList objects
  /// </summary>
  public class SystemSearchResultsListCollection : IEnumerable<SystemSearchResultsList>
  {
    #region Data Members
    /// <summary>
    /// Set by every constructor except the parameterless one; an instance made that way would fail
    /// with a null reference on any member.
    /// </summary>
    private IHelper m_Helper;
    #endregion // Private Members

    #region Constructors
    /// <summary>
    /// SearchResultsLists needed.
    /// </summary>
    private SystemSearchResultsListCollection()
    {
    }

    /// <summary>
    /// Wraps a IRSearchResultsLists.
    /// </summary>
    /// <param name="searchResultsLists">IRCSearchResultsLists interop objects.</param>
    private SystemSearchResultsListCollection( IRSearchResultsLists searchResultsLists )
    {
      m_Helper = new SystemHelper( searchResultsLists );
    }

    /// <summary>
    /// Deserializes a SystemSearchResultsListCollection
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    private SystemSearchResultsListCollection( StreamReaderHelper reader )
    {
      // Selects the ProxyHelper constructor that reads nothing, leaving its collection null.
      m_Helper = new ProxyHelper( reader );
    }

    /// <summary>
    /// Deserializes a SearchResultsListsCollection.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    private SystemSearchResultsListCollection( StreamReaderHelper reader, UserProfile userProfile )
    {
      m_Helper = new ProxyHelper( reader, userProfile );
    }
    #endregion // Constructors

    #region Factory Methods

    /// <summary>
    /// Creates a SearchResultsListsCollection from the IRSearchResultsLists.
    /// </summary>
    /// <param name="searchResultsLists">IRSearchResultsLists interop object to be wrapped.</param>
    /// <returns> Pivotal API SearchResultsListsCollection object. </returns>
    internal static SystemSearchResultsListCollection Create( IRSearchResultsLists searchResultsLists )
    {
      if( searchResultsLists == null ) return null;

      return new SystemSearchResultsListCollection( searchResultsLists );
    }
    #endregion		// Create Methods

    #region Accessors / Queries

    /// <summary>
    /// Number of SearchResultsList objects in this collection
    /// </summary>
    public int Count
    {
      get
      {
        return m_Helper.Count;
      }
    }

    /// <summary>
    /// Provides indexed to accessing the SearchResultsList objects in this collection.
    /// </summary>
    public SystemSearchResultsList this[int index]
    {
      get
      {
        return m_Helper[index];
      }
    }

    /// <summary>
    /// Provides access to the SearchResultsList objects in this collection based on the given name.
    /// </summary>
    public SystemSearchResultsList this[string name]
    {
      get
      {
        return m_Helper[name];
      }
    }

    /// <summary>
    /// Provides access to the SearchResultsList objects in this collection based on the given ID.
    /// </summary>
    public SystemSearchResultsList this[Id id]
    {
      get
      {
        return m_Helper[id];
      }
    }

    /// <summary>
    /// Returns an Enumerator that can iterate through the collection.
    /// </summary>
    public IEnumerator<SystemSearchResultsList> GetEnumerator()
    {
      return m_Helper.GetEnumerator();
    }

    /// <summary>
    /// Returns an Enumerator that can iterate through the collection.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_Helper.GetEnumerator();
    }
    #endregion // Accessors

    /// <summary>
    /// Create method that takes StreamReaderHelpers.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    /// <returns>SearchResultsLists instance</returns>
    internal static SystemSearchResultsListCollection Create( StreamReaderHelper reader, UserProfile userProfile )
    {
      if( reader == null ) return null;
      // Unlike the other deserializing factories, a null userProfile is passed on; the nested list
      // factory then returns null and the add loop dereferences it.
      return new SystemSearchResultsListCollection( reader, userProfile );
    }

    #region Helper Classes

    /// <summary>
    /// helper interface to handle package-defined SearchResultsLists
    /// </summary>
    private interface IHelper
    {
      int Count { get; }

      IEnumerator<SystemSearchResultsList> GetEnumerator();

      SystemSearchResultsList this[Id id] { get; }

      SystemSearchResultsList this[int index] { get; }

      SystemSearchResultsList this[string name] { get; }
    }

    /// <summary>
    /// Helper wrapping the interop SearchResultsLists collection
    /// </summary>
    private class SystemHelper : IHelper
    {
      private IRSearchResultsLists m_searchResultsLists;

      #region Constructors

      /// <summary>
      /// SearchLists needed.
      /// </summary>
      public SystemHelper( IRSearchResultsLists searchResultsLists )
      {
        m_searchResultsLists = searchResultsLists;
      }
      #endregion // Constructors

      #region Accessors

      /// <summary>
      /// Number of SearchResultsList objects in this collection
      /// </summary>
      public int Count
      {
        get
        {
          // The interop count is cast to int.
          return ( int )m_searchResultsLists.Count;
        }
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SystemSearchResultsList> GetEnumerator()
      {
        try
        {
          // Items are wrapped lazily as the enumerator advances, one wrapper per item.
          return new GenericWrapperEnumerator<SystemSearchResultsList, IRSearchResultsList>( SystemSearchResultsList.Create, m_searchResultsLists.GetEnumerator() );
        }
        catch( System.Runtime.InteropServices.COMException e )
        {
          throw COMExceptionConverter.Convert( e );
        }
      }

      /// <summary>
      /// Provides indexed accessing the SearchResultsList objects in this collection.
      /// </summary>
      public SystemSearchResultsList this[Id id]
      {
        get
        {
          // A null id is rejected before it reaches the COM indexer.
          if( id == null ) throw new ArgumentNullException( "id" );

          try
          {
            // The interop collection is indexed by the id's raw bytes.
            return SystemSearchResultsList.Create( m_searchResultsLists[id.ToByteArray()] );
          }
          catch( System.Runtime.InteropServices.COMException e )
          {
            throw COMExceptionConverter.Convert( e );
          }
        }
      }

      /// <summary>
      /// Provides indexed accessing the SearchResultsList objects in this collection.
      /// </summary>
      public SystemSearchResultsList this[int index]
      {
        get
        {
          try
          {
            return SystemSearchResultsList.Create( m_searchResultsLists[index] );
          }
          catch( System.Runtime.InteropServices.COMException e )
          {
            throw COMExceptionConverter.Convert( e );
          }
        }
      }

      /// <summary>
      /// Provides accessing the SearchResultsList object in this collection based on the given name.
      /// </summary>
      public SystemSearchResultsList this[string name]
      {
        get
        {
          // A name that parses as an id hex string is rejected, so lookups by id must use the Id
          // indexer instead.
          if( Id.IsIdHexString( name ) )
            throw new ArgumentException( CoreResource.NameMustBeName, "name" );

          try
          {
            return SystemSearchResultsList.Create( m_searchResultsLists[name] );
          }
          catch( System.Runtime.InteropServices.COMException e )
          {
            throw COMExceptionConverter.Convert( e );
          }
        }
      }
      #endregion // Accessors
    }

    /// <summary>
    /// Helper holding deserialized SearchResultsList objects
    /// </summary>
    private class ProxyHelper : IHelper
    {
      private PivotalCollection<SystemSearchResultsList> m_systemSearchResultCollection;

      /// <summary>
      /// Deserialization constructor without a user profile.
      /// </summary>
      /// <param name="reader">reader containing serialized buffer.</param>
      public ProxyHelper( StreamReaderHelper reader )
      {
      }

      /// <summary>
      /// stores SearchResultsLists
      /// </summary>
      /// <param name="reader">reader containing serialized buffer.</param>
      /// <param name="userProfile">User Profile containing current session user.</param>
      public ProxyHelper( StreamReaderHelper reader, UserProfile userProfile )
      {
        // Stream layout: an int count, then that many serialized search results lists in order.
        int count = reader.ReadInt();
        m_systemSearchResultCollection = new PivotalCollection<SystemSearchResultsList>( count );

        for( int i = 0; i < count; ++i )
        {
          SystemSearchResultsList s = SystemSearchResultsList.Create( reader, userProfile );
          // Each list is registered under its name and id so the string and Id indexers can find
          // it.
          m_systemSearchResultCollection.Add( s, s.Name, s.Id );
        }
      }

      /// <summary>
      /// Returns an Enumerator that can iterate through the collection.
      /// </summary>
      public IEnumerator<SystemSearchResultsList> GetEnumerator()
      {
        return m_systemSearchResultCollection.GetEnumerator();
      }

      /// <summary>
      /// Number of SearchResultsList objects in this collection
      /// </summary>
      public int Count
      {
        get
        {
          return m_systemSearchResultCollection.Count;
        }
      }

      /// <summary>
      /// Indexed accessor returning the SearchResultsList objects in this collection.
      /// </summary>
      public SystemSearchResultsList this[Id id]
      {
        get
        {
          return m_systemSearchResultCollection[id];
        }
      }

      /// <summary>
      /// Indexed accessor returning the SearchResultsList objects in this collection.
      /// </summary>
      public SystemSearchResultsList this[int index]
      {
        get
        {
          return m_systemSearchResultCollection[index];
        }
      }

      /// <summary>
      /// Indexed accessor returning the SearchResultsList objects in this collection.
      /// </summary>
      public SystemSearchResultsList this[string name]
      {
        get
        {
          return m_systemSearchResultCollection[name];
        }
      }
    }
    #endregion
  } //class SystemSearchResultsListCollection
}
