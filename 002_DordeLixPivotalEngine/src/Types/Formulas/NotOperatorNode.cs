/*
 * Unary logical Not node. ToText prefixes the single popped text with "Not ". DataEvaluate
 * converts the popped value to Boolean using the user profile's culture and pushes its negation,
 * always typed Boolean.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;
  using global::Pivotal.Core;

  #endregion

  /// <summary>
  /// Logical NOT as an operator (Not x); an empty operand stays empty, as for And and Or.
  /// </summary>
  internal class NotOperatorNode : OperatorNode
  {
    #region Constructors

    internal NotOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static NotOperatorNode CreateNode(BinaryReader reader)
    {
      return new NotOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.Not);
    }

    internal override void ToText(FormulaContext context)
    {
      // Only one text entry is popped, since Not takes a single operand.
      string operand = context.TextStack.Pop();
      context.TextStack.Push("Not " + operand);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operand = context.ValueStack.Pop();
      var retOperand = new FormulaOperand();
      object value;

      if (operand.Value == null || operand.Value == DBNull.Value)
      {
        retOperand.Value = DBNull.Value;
      }
      else if (FormulaOperand.TryChangeValueType(operand.Value, typeof(bool), context.UserProfile.CultureInfo, out value))
      {
        retOperand.Value = !(bool)value;
      }
      else
      {
        throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand.Value.GetType().FullName, "Not"));
      }

      // The result type is fixed here instead of being read from a coercion table, matching the
      // Boolean type recorded by AugmentFormula.
      retOperand.OperandType = FormulaOperandType.Boolean;
      context.ValueStack.Push(retOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      // There is no coercion table for Not; the result is Boolean as in DataEvaluate.
      TrackCopyHelper1(context, FormulaOperandType.Boolean);
    }

    #endregion
  }
}
