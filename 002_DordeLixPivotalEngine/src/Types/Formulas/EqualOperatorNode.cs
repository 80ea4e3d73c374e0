/*
 * Equality operator node. It compares the two operands on the value stack after table-driven
 * coercion and promotion. A Null-typed operand turns the comparison into a test for an empty
 * value; otherwise values are compared by the left value's runtime type. It renders as "left =
 * right" and merges operand entries through the shared binary tracking helper.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;
  using global::Pivotal.Core;

  #endregion

  internal class EqualOperatorNode : OperatorNode
  {
    #region Constructors

    internal EqualOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static EqualOperatorNode CreateNode(BinaryReader reader)
    {
      return new EqualOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.Equal);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand comes off the stack first, so it is appended after the equals sign.
      string operand = context.TextStack.Pop();
      string operand2 = context.TextStack.Pop();
      context.TextStack.Push(operand2 + " = " + operand);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operand = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperandType retType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Equal, operand2, operand, context);
      FormulaOperandCoercions.Promote(operand2, operand, context);

      var retOperand = new FormulaOperand();
      // Any empty side enters this branch, and only a side whose operand type is Null turns the
      // comparison into an emptiness test.
      if (operand2.Value == null || operand2.Value == DBNull.Value || operand.Value == null || operand.Value == DBNull.Value)
      {
        if (operand.OperandType == FormulaOperandType.Null)
        {
          // When the right side is a Null-typed empty value, the result is True exactly when the
          // left side is empty as well.
          retOperand.Value = operand2.Value == null || operand2.Value == DBNull.Value;
        }
        else if (operand2.OperandType == FormulaOperandType.Null)
        {
          retOperand.Value = operand.Value == null || operand.Value == DBNull.Value;
        }
        else
        {
          // Two empty values, neither typed Null, give an empty result rather than True.
          retOperand.Value = DBNull.Value;
        }
      }
      else
      {
        // The switch casts both values to the left value's runtime type, so the coercion and
        // promotion above must leave them with the same type; other types throw ArgumentException.
        string operandTypeName = operand2.Value.GetType().FullName;
        switch (operandTypeName)
        {
          case "DordeLix.Pivotal.Engine.Id":
            retOperand.Value = (Id)operand2.Value == (Id)operand.Value;
            break;

          case "System.Boolean":
            retOperand.Value = (bool)operand2.Value == (bool)operand.Value;
            break;

          case "System.Byte":
            retOperand.Value = (byte)operand2.Value == (byte)operand.Value;
            break;

          case "System.DateTime":
            retOperand.Value = (DateTime)operand2.Value == (DateTime)operand.Value;
            break;

          case "System.Double":
            retOperand.Value = (double)operand2.Value == (double)operand.Value;
            break;

          case "System.Int32":
            retOperand.Value = (int)operand2.Value == (int)operand.Value;
            break;

          case "System.String":
            // Text equality is ordinal and case-insensitive, so "abc" = "ABC" is True.
            retOperand.Value = String.Equals((string)operand2.Value, (string)operand.Value, StringComparison.OrdinalIgnoreCase);
            break;

          default:
            throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand2.Value.GetType().FullName, "="));
        }
      }

      retOperand.OperandType = retType;
      context.ValueStack.Push(retOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Equal);
    }

    #endregion
  }
}
