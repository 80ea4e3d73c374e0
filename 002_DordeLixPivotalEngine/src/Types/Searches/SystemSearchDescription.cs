using Pivotal.Interop.Com;
using Pivotal.Private.Core;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Represents the system-defined Search Description.
  /// </summary>
  public sealed class SystemSearchDescription : SearchDescription
  {
    #region Constructors / Factory Methods
    /// <summary>
    /// Required base-class constructor
    /// </summary>
    private SystemSearchDescription()
    {
    }

    /// <summary>
    /// Wraps a IRSearchDescription.
    /// </summary>
    /// <param name="searchDescription">IRSearchDescription interop object.</param>
    private SystemSearchDescription( IRSearchDescription searchDescription )
      : base( searchDescription )
    {
    }

    /// <summary>
    /// Deserializes a SearchDescription.
    /// </summary>
    /// <param name="reader">Reader containing serialized buffer.</param>
    private SystemSearchDescription( StreamReaderHelper reader )
      : base( reader )
    {
    }

    /// <summary>
    /// Creates a Search description from the given IRSearchDescription interop object.
    /// </summary>
    /// <param name="searchDescription">IRSearchDescription interop object.</param>
    /// <returns>wrapper object of IRSearchDescription.</returns>
    internal static SystemSearchDescription Create( IRSearchDescription searchDescription )
    {
      // A null interop description yields null rather than a wrapper.
      if( searchDescription == null ) return null;

      return new SystemSearchDescription( searchDescription );
    }

    /// <summary>
    /// Deserializes a Search Description instance.
    /// </summary>
    /// <param name="reader">Reader containing serialized Search description</param>
    /// <returns>newly-created search description instance.</returns>
    internal static SystemSearchDescription Create( StreamReaderHelper reader )
    {
      // Deserializing needs no user profile, unlike searches and columns.
      if( reader == null ) return null;

      return new SystemSearchDescription( reader );
    }
    #endregion // Constructors / Factory Methods

    #region Accessors

    /// <summary>
    /// Access to IsRefinement search description
    /// </summary>
    public bool Refinement
    {
      get { return this.GetIsRefinement(); }
    }
    #endregion // Accessors
  } //class SystemSearchDescription
}
