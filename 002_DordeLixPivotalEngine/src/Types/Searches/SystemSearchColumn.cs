using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Represents a system-defined column (field) of a search results list.
  /// </summary>
  public sealed class SystemSearchColumn : SearchColumn
  {
    #region Constructors / Factory Methods


    /// <summary>
    /// Required base-class constructor
    /// </summary>
    private SystemSearchColumn()
    {
    }

    /// <summary>
    /// Wraps a IRResultsListField.
    /// </summary>
    /// <param name="resultsListField">IRResultListField_ interop object.</param>
    private SystemSearchColumn( IRResultsListField_ resultsListField )
      : base( resultsListField )
    {
    }

    /// <summary>
    /// Deserializes a SearchColumn.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    private SystemSearchColumn( StreamReaderHelper reader, UserProfile userProfile )
      : base( reader, userProfile )
    {
    }

    /// <summary>
    /// Creates a SearchColumn from the given IRResultsListField_ interop object.
    /// </summary>
    /// <param name="resultsListField">IRResultsListField_ interop object.</param>
    /// <returns> wrapper object over interop object. </returns>
    internal static SystemSearchColumn Create( IRResultsListField_ resultsListField )
    {
      // A null interop field yields null; enumerators built on this factory may therefore yield
      // null items.
      if( resultsListField == null ) return null;

      return new SystemSearchColumn( resultsListField );
    }

    /// <summary>
    /// Deserializes a SearchColumn
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    /// <returns>system search column instance</returns>
    internal static SystemSearchColumn Create( StreamReaderHelper reader, UserProfile userProfile )
    {
      // Only the reader is checked; userProfile is passed on as given.
      if( reader == null ) return null;
      return new SystemSearchColumn( reader, userProfile );
    }
    #endregion

  } //class SystemSearchColumn
}
