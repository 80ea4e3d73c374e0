using System;
using System.Collections.Generic;

using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Specifies a condition to use in a search.</summary>
  public class SearchCondition
  {
     #region Constructors

    /// <summary>Initializes a new using the default properties.</summary>
    public SearchCondition()
    {
      // A default condition has no column or value, and its operator is None.
      m_operator = ConditionOperator.None;
    }

    /// <summary>Initializes a new search condition using the specified
    /// column, operator and value.</summary>
    /// <param name="column">The database column to use as the condition.</param>
    /// <param name="conditionOperator">The operator to use as the condition
    /// operation.</param>
    /// <param name="conditionValue">The value used as the condition value.
    /// </param>
    public SearchCondition(Column column, ConditionOperator conditionOperator, 
      object conditionValue)
    {
      m_column = column;
      m_operator = conditionOperator;
      m_value = conditionValue;
    }
    
    #endregion Constructors

    #region Public Properties

    /// <summary>Gets or sets the column used in the condition.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Column Column
    {
      get { return m_column; }
      set { m_column = value; }
    }

    /// <summary>Gets or sets the operator used in the condition.</summary>
    public DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator Operator
    {
      get { return m_operator; }
      set { m_operator = value; }
    }

    /// <summary>Gets or sets the value used in the condition.</summary>
    public object Value
    {
      get { return m_value; }
      set { m_value = value; }
    }

    #endregion Public Properties

    #region Public Members
    
    /// <summary>Gets the <see cref="DordeLix.Pivotal.Engine.Types.Searches.
    /// ConditionOperator">condition operators</see> that are valid for the
    /// specified column.</summary>
    /// <param name="column">The column used for the condition.</param>
    /// <returns>A list of condition operators.</returns>
    public static IEnumerable<ConditionOperator> GetAvailableOperators(
      DordeLix.Pivotal.Engine.Types.Database.Column column)
    {
      // A null column or an unlisted base type gives an empty list, never null.
      List<ConditionOperator> ops = new List<ConditionOperator>();

      if (column != null)
      {
        switch (column.DataType.BaseType)
        {
          // Bool columns only allow Equal; they get no defined or not-defined test.
          case DordeLix.Pivotal.Engine.BaseType.Bool :
            ops.Add(ConditionOperator.Equal);
            break;
          case DordeLix.Pivotal.Engine.BaseType.Date :
          case DordeLix.Pivotal.Engine.BaseType.DateTime :
            ops.Add(ConditionOperator.Equal);
            ops.Add(ConditionOperator.NotEqual);
            ops.Add(ConditionOperator.IsDefined);
            ops.Add(ConditionOperator.IsNotDefined);
            break;
          case DordeLix.Pivotal.Engine.BaseType.Decimal :
          case DordeLix.Pivotal.Engine.BaseType.Double :
          case DordeLix.Pivotal.Engine.BaseType.Int :
          case DordeLix.Pivotal.Engine.BaseType.Long :
          case DordeLix.Pivotal.Engine.BaseType.Money :
          case DordeLix.Pivotal.Engine.BaseType.Number :
          case DordeLix.Pivotal.Engine.BaseType.Short :
            ops.Add(ConditionOperator.Equal);
            ops.Add(ConditionOperator.NotEqual);
            ops.Add(ConditionOperator.Greater);
            ops.Add(ConditionOperator.GreaterOrEqual);
            ops.Add(ConditionOperator.Less);
            ops.Add(ConditionOperator.LessOrEqual);
            ops.Add(ConditionOperator.IsDefined);
            ops.Add(ConditionOperator.IsNotDefined);
            break;
          // Char types allow ordering operators as well as the text operators; they use IsEmpty
          // and IsNotEmpty, not IsDefined and IsNotDefined.
          case DordeLix.Pivotal.Engine.BaseType.CharLong16 :
          case DordeLix.Pivotal.Engine.BaseType.Char :
            ops.Add(ConditionOperator.Contains);
            ops.Add(ConditionOperator.NotContains);
            ops.Add(ConditionOperator.Equal);
            ops.Add(ConditionOperator.NotEqual);
            ops.Add(ConditionOperator.Greater);
            ops.Add(ConditionOperator.GreaterOrEqual);
            ops.Add(ConditionOperator.Less);
            ops.Add(ConditionOperator.LessOrEqual);
            ops.Add(ConditionOperator.StartsWith);
            ops.Add(ConditionOperator.NotStartsWith);
            ops.Add(ConditionOperator.IsEmpty);
            ops.Add(ConditionOperator.IsNotEmpty);
            break;
          // Memo text has no Equal or ordering operators, only containment, prefix and emptiness
          // tests.
          case DordeLix.Pivotal.Engine.BaseType.CharMemo :
            ops.Add(ConditionOperator.Contains);
            ops.Add(ConditionOperator.NotContains);
            ops.Add(ConditionOperator.StartsWith);
            ops.Add(ConditionOperator.NotStartsWith);
            ops.Add(ConditionOperator.IsEmpty);
            ops.Add(ConditionOperator.IsNotEmpty);
            break;
          // Binary data can only be tested for whether it is present.
          case DordeLix.Pivotal.Engine.BaseType.Blob : 
          case DordeLix.Pivotal.Engine.BaseType.Graphic :
            ops.Add(ConditionOperator.IsDefined);
            ops.Add(ConditionOperator.IsNotDefined);
            break;
          default :
            break;
        }
      }

      return ops;
    }

    /// <summary>Returns whether the specified condition operator requires a
    /// condition value.</summary>
    /// <param name="op">A condition operator</param>
    /// <returns>True if a condition value is required for the specified operator,
    /// false otherwise.</returns>
    public static bool RequiresParameter(
      DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator op)
    {
      // Only the four presence tests need no value; every other operator, None included, counts as
      // needing one.
      if ((op == DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.IsDefined) ||
        (op == DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.IsNotDefined) ||
        (op == DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.IsEmpty) ||
        (op == DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.IsNotEmpty))
        return false;
      else
        return true;
    }
    
    #endregion Public Members

    #region Private Member Variables

    private DordeLix.Pivotal.Engine.Types.Database.Column m_column;
    private ConditionOperator m_operator;
    private object m_value;

    #endregion Private Member Variables
  }
}
