using System;

using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Specifies a reference condition in a search.</summary>
  public class SearchReferenceParameter
  {
    #region Constructors

    /// <summary>
    /// Private, so every instance is built with a column through the public constructor.
    /// </summary>
    private SearchReferenceParameter() { }

    /// <summary>Initializes an instance of the
    /// <see cref="DordeLix.Pivotal.Engine.Types.Searches.SearchReferenceParameter">SearchReferenceParameter</see> class using the specified column and
    /// search.</summary>
    /// <param name="column">The column used for the reference 
    /// condition.</param>
    /// <param name="search">The saved search used to define the reference
    /// condition.</param>
    public SearchReferenceParameter(Column column, Search search)
    {
      // Only the constructor checks for null; the Column setter accepts null, and a null search is
      // accepted.
      if (column == null)
        throw new ArgumentNullException("column");

      m_column = column;
      m_search = search;
    }

    #endregion Constructors

    #region Public Properties

    /// <summary>Gets or sets the database column used in the reference
    /// condition.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Column Column
    {
      get { return m_column; }
      set { m_column = value; }
    }

    /// <summary>Gets or sets the saved search used to define the reference
    /// condition.</summary>
    public DordeLix.Pivotal.Engine.Types.Searches.Search Search
    {
      get { return m_search; }
      set { m_search = value; }
    }

    #endregion Public Properties

    #region Private Member Variables

    private DordeLix.Pivotal.Engine.Types.Database.Column m_column;
    private DordeLix.Pivotal.Engine.Types.Searches.Search m_search;

    #endregion Private Member Variables
  }
}
