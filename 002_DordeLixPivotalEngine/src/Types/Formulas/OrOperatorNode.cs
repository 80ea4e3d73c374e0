/*
 * Binary logical Or node in a postfix formula. It renders as "left Or right" and evaluates by
 * popping two operands and pushing a Boolean or empty result typed by the Or coercion table.
 * During augmentation it merges the two operand entries behind itself. Serialization writes the
 * operator tag followed by the Or code.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;
  using global::Pivotal.Core;

  #endregion

  internal class OrOperatorNode : OperatorNode
  {
    #region Constructors

    internal OrOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static OrOperatorNode CreateNode(BinaryReader reader)
    {
      return new OrOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.Or);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand is popped first and placed after the keyword.
      string operand = context.TextStack.Pop();
      string operand2 = context.TextStack.Pop();
      context.TextStack.Push(operand2 + " Or " + operand);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operand = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      // The result type is computed from the Or table before Promote is applied to the operands.
      FormulaOperandType retType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Or, operand2, operand, context);
      FormulaOperandCoercions.Promote(operand2, operand, context);

      var retOperand = new FormulaOperand();

      // The AND/Or operators are special for NULLS
      // If either operand is a NULL value, the answer could be TRUE

      if (operand2.Value == null || operand2.Value == DBNull.Value || operand.Value == null || operand.Value == DBNull.Value)
      {
        // A known True decides the result regardless of the other side, so null Or True gives True
        // while null Or False gives an empty value.
        if (operand2.Value is bool && (bool)operand2.Value || operand.Value is bool && (bool)operand.Value)
        {
          retOperand.Value = true;
        }
        else
        {
          retOperand.Value = DBNull.Value;
        }
      }
      else
      {
        // Both values are cast to the left operand's runtime type, so only Boolean pairs are
        // handled; anything else raises ArgumentException.
        string operandTypeName = operand2.Value.GetType().FullName;
        switch (operandTypeName)
        {
          case "System.Boolean":
            retOperand.Value = (bool)operand2.Value || (bool)operand.Value;
            break;

          default:
            throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand2.Value.GetType().FullName, "Or"));
        }
      }

      retOperand.OperandType = retType;
      context.ValueStack.Push(retOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Or);
    }

    #endregion
  }
}
