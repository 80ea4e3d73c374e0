using System.Diagnostics.CodeAnalysis;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Class is a search parameter for Tables
  /// </summary>
  public class TableSearchParameter : SearchParameter
  {
    #region Constructors
    /// <summary>
    /// Required base-class constructor
    /// </summary>
    private TableSearchParameter()
    {
    }
    /// <summary>
    /// Constructor - builds a TableSearchParameter around an interop IRSearchParameter object
    /// </summary>
    /// <param name="searchParameter">interop object IRSearchParameter</param>
    private TableSearchParameter( IRSearchParameter searchParameter )
      : base( searchParameter )
    {
    }

    /// <summary>
    /// Constructor - builds a TableSearchParameter around the passed values
    /// </summary>
    /// <param name="table">WorkBenchTable to be related with 'this'</param>
    /// <param name="paramValue">context-specific current value for this condition</param>
    /// <param name="isOptional">indicates whether or not this condition is required</param>
    /// <param name="hasDefaultValue">indicates if the search parameter has default value or not</param>
    /// <param name="defaultValue">searchParameter Default Value</param>
    /// <param name="paramOperator">operator applied to Param Value</param>
    /// <param name="valueChangeDelegate">Optional event delegate called when the UI tries to update the value of this SearchParameter.</param>
    private TableSearchParameter( Table table, object paramValue, bool isOptional, bool hasDefaultValue, object defaultValue, ParameterOperator paramOperator, ValueChangeDelegate valueChangeDelegate )
      : base( table.PrimaryKeyColumn, paramValue, isOptional, hasDefaultValue, defaultValue, paramOperator, valueChangeDelegate )
    {
    }

    /// <summary>
    /// Private class factory method.  Creates and returns a TableSearchParameter.
    /// </summary>
    /// <param name="searchParameter">interop instance of IRSearchParameter</param>
    /// <returns>newly created TableSearchParameter instance</returns>
    internal static TableSearchParameter Create( IRSearchParameter searchParameter )
    {
      // A null interop parameter yields null rather than a wrapper.
      if( searchParameter == null ) return null;

      return new TableSearchParameter( searchParameter );
    }

    /// <summary>
    /// Private class factory method.  Creates and returns a TableSearchParameter.
    /// </summary>
    /// <param name="table">Table for which to create the search parameter</param>
    /// <param name="paramValue">context-specific current value for this condition</param>
    /// <param name="isOptional">indicates whether or not this condition is required</param>
    /// <param name="hasDefaultValue">indicates if the search parameter has default value or not</param>
    /// <param name="defaultValue">searchParameter Default Value</param>
    /// <param name="paramOperator">operator applied to Param Value</param>
    /// <param name="valueChangeDelegate">Optional event delegate called when the UI tries to update the value of this SearchParameter.</param>
    internal static SearchParameter Create( Table table, object paramValue, bool isOptional, bool hasDefaultValue, object defaultValue, ParameterOperator paramOperator, ValueChangeDelegate valueChangeDelegate )
    {
      // No null check: a null table throws when the constructor reads its PrimaryKeyColumn.
      return new TableSearchParameter( table, paramValue, isOptional, hasDefaultValue, defaultValue, paramOperator, valueChangeDelegate );
    }
    #endregion

    #region Accessors / Queries / Utility

    /// <summary>
    /// Returns the Table that this search parameter is bound to.
    /// </summary>
    public Table Table
    {
      get
      {
        // Derived from the bound column, so it is the table whose primary key the parameter was
        // built on.
        return this.InternalColumn.Table;
      }
    }
    #endregion		// Accessors
  } //class TableSearchParameter
}
