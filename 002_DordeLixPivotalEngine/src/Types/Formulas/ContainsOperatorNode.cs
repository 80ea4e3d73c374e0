/*
 * Evaluates the Contains operator. Both operands popped from the value stack are coerced to text,
 * and the left text is searched for the right one. The node writes the operator tag plus its own
 * code and reads back with no extra bytes.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.IO;

  #endregion

  /// <summary>
  /// Text containment (a Contains b), ordinal and case-insensitive like the other text
  /// comparisons; an empty operand gives an empty result.
  /// </summary>
  internal class ContainsOperatorNode : OperatorNode
  {
    #region Constructors

    internal ContainsOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static ContainsOperatorNode CreateNode(BinaryReader reader)
    {
      return new ContainsOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.Contains);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand is on top, so the text that was pushed earlier comes first in the
      // rebuilt expression.
      string operand = context.TextStack.Pop();
      string operand2 = context.TextStack.Pop();
      context.TextStack.Push(operand2 + " Contains " + operand);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operand = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      // Coercion uses TryCoerce rather than the table-driven Coerce; an operand that is still not
      // a string afterwards falls into the empty-result branch below.
      FormulaOperandCoercions.TryCoerce(operand2, FormulaOperandType.Text, context);
      FormulaOperandCoercions.TryCoerce(operand, FormulaOperandType.Text, context);

      var retOperand = new FormulaOperand();
      string text2 = operand2.Value as string;
      string text = operand.Value as string;

      if (text2 == null || text == null)
      {
        retOperand.Value = DBNull.Value;
      }
      else
      {
        // Example: "Hello" Contains "LL" is True, and an empty search text is found at index 0, so
        // any text Contains "" is True.
        retOperand.Value = text2.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
      }

      retOperand.OperandType = FormulaOperandType.Boolean;
      context.ValueStack.Push(retOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      // There is no coercion table for Contains; the result is Boolean as in DataEvaluate.
      TrackCopyHelper2(context, FormulaOperandType.Boolean);
    }

    #endregion
  }
}
