using System.Collections;
using System.Collections.Generic;

using Pivotal.Private.Common;
using Pivotal.Private.Core;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Represents a collection of 
  /// <see cref="DordeLix.Pivotal.Engine.Types.Searches.SearchColumn">
  /// SearchColumn</see> objects belonging to a search results list.</summary>
  public abstract class SearchColumnCollection 
    : IEnumerable<SearchColumn>
  {  
    #region Icollection Members

    /// <summary>Gets the number of search columns in the collection.</summary>
    public abstract int Count { get; }

    #endregion Icollection Members

    #region Internal Methods

    /// <summary>
    /// Subclasses decide how an index out of range is handled; the indexer passes it through
    /// unchecked.
    /// </summary>
    internal abstract SearchColumn GetItemByIndex(int index);

    internal abstract IEnumerator<SearchColumn> 
      GetSearchColumnCollectionEnumerator();

    internal abstract void WriteToStream(StreamWriterHelper writer);

    #endregion Internal Methods

    #region Constructors

    internal SearchColumnCollection() { }

    #endregion Constructors

    #region Public Members

    /// <summary>Gets the <see cref="DordeLix.Pivotal.Engine.Types.Searches.
    /// SearchColumn">search column</see> at the specified index.</summary>
    public SearchColumn this[int index]
    {
      get { return GetItemByIndex(index); }
    }

    #endregion Public Members

    #region IEnumerable<SearchColumn> Members

    IEnumerator<SearchColumn> IEnumerable<SearchColumn>.GetEnumerator()
    {
			// Both enumerators share one implementation, so typed and untyped enumeration give the
			// same sequence.
			return GetSearchColumnCollectionEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
			return GetSearchColumnCollectionEnumerator();
    }

    #endregion IEnumerable<SearchColumn> Members
  }
}
