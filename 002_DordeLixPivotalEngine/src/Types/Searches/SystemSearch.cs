using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Represents the system-defined Search records
  /// </summary>
  public sealed class SystemSearch : Search
  {
    #region Constructors / Factory Methods

    /// <summary>
    /// Required base-class constructor
    /// </summary>
    private SystemSearch()
    {
    }

    /// <summary>
    /// Wraps a IRSearch.
    /// </summary>
    /// <param name="search">IRSearch interop object.</param>
    private SystemSearch( IRSearch search )
      : base( search )
    {
    }

    /// <summary>
    /// Deserializes a Search.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    private SystemSearch( StreamReaderHelper reader, UserProfile userProfile )
      : base( reader, userProfile )
    {
    }

    /// <summary>
    /// Creates a Search from the given IRSearch interop object.
    /// </summary>
    /// <param name="search">IRSearch interop object to be wrapped.</param>
    /// <returns>newly-created instance of SystemSearch wrapping IRSearch.</returns>
    internal static SystemSearch Create( IRSearch search )
    {
      // A null interop search yields null rather than a wrapper.
      if( search == null ) return null;

      return new SystemSearch( search );
    }

    /// <summary>
    /// Deserializes a Search instance.
    /// </summary>
    /// <param name="reader">Reader containing serialized Search.</param>
    /// <param name="userProfile">User Profile containing current session user.</param>
    /// <returns>newly-created instance of SystemSearch from serialized Search.</returns>
    internal static SystemSearch Create( StreamReaderHelper reader, UserProfile userProfile )
    {
      // Only the reader is checked; userProfile is handed to the base deserializer as given.
      if( reader == null ) return null;
      return new SystemSearch( reader, userProfile );
    }
    #endregion // Constructors / Factory Methods

    #region Accessors

    /// <summary>
    /// Gets the display name of this Search.
    /// </summary>
    public string DisplayName
    {
      get { return GetDisplayName(); }
    }

    /// <summary>
    /// Returns a boolean indicating whether or not this Search is a refinement.
    /// </summary>
    public bool Refinement
    {
      get { return GetRefinement(); }
    }

    /// <summary>
    /// Returns a boolean indicating whether or not this Search is currently Active.
    /// </summary>
    public bool IsActive
    {
      get { return GetIsActive(); }
    }

    /// <summary>
    /// Returns the complete QueryRootRNode Tree representing the WHERE clause in the AQT definition
    /// </summary>
    public QueryRootRNode AdvancedDefinition
    {
      // Re-exposes the base member publicly for system searches.
      get { return base.AdvancedDefinition; }
    }
    #endregion // Accessors
  } //class SystemSearch
}
