/*
 * Greater-than operator node. It pops the right and then the left operand and coerces them through
 * the table for GreaterThan. It pushes a comparison result whose type comes from that table. Empty
 * input on either side yields an empty result, with no special case for Null-typed operands as
 * equality has.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;
  using global::Pivotal.Core;

  #endregion

  internal class GreaterThanOperatorNode : OperatorNode
  {
    #region Constructors

    internal GreaterThanOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static GreaterThanOperatorNode CreateNode(BinaryReader reader)
    {
      return new GreaterThanOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.GreaterThan);
    }

    internal override void ToText(FormulaContext context)
    {
      string operand = context.TextStack.Pop();
      string operand2 = context.TextStack.Pop();
      // The left text was pushed first, so it is popped second and placed before the operator.
      context.TextStack.Push(operand2 + " > " + operand);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operand = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperandType retType = FormulaOperandCoercions.Coerce(FormulaOperatorType.GreaterThan, operand2, operand, context);
      FormulaOperandCoercions.Promote(operand2, operand, context);

      var retOperand = new FormulaOperand();
      // So x > Null is empty rather than True or False.
      if (operand2.Value == null || operand2.Value == DBNull.Value || operand.Value == null || operand.Value == DBNull.Value)
      {
        retOperand.Value = DBNull.Value;
      }
      else
      {
        // Ordering is defined only for Byte, DateTime, Double, Int32 and String; Boolean and Id
        // values reach the default branch and throw ArgumentException.
        string operandTypeName = operand2.Value.GetType().FullName;
        switch (operandTypeName)
        {
          case "System.Byte":
            retOperand.Value = (byte)operand2.Value > (byte)operand.Value;
            break;

          case "System.DateTime":
            retOperand.Value = (DateTime)operand2.Value > (DateTime)operand.Value;
            break;

          case "System.Double":
            retOperand.Value = (double)operand2.Value > (double)operand.Value;
            break;

          case "System.Int32":
            retOperand.Value = (int)operand2.Value > (int)operand.Value;
            break;

          case "System.String":
            // Ordinal ignore-case comparison: "a" > "B" is False because both are compared as
            // upper case, even though 'a' has the higher character code.
            retOperand.Value = String.Compare((string)operand2.Value, (string)operand.Value, StringComparison.OrdinalIgnoreCase) > 0;
            break;

          default:
            throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand2.Value.GetType().FullName, ">"));
        }
      }

      retOperand.OperandType = retType;
      context.ValueStack.Push(retOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      // The operand entries are merged in left, right, operator order, with the result type taken
      // from the same coercion table DataEvaluate uses.
      BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.GreaterThan);
    }

    #endregion
  }
}
