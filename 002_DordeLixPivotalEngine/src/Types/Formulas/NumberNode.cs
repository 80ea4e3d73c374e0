/*
 * Numeric literal node. It stores a double read from the stream, renders it with invariant
 * formatting and pushes it as a Double operand.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;

  #endregion

  internal class NumberNode : FormulaNode
  {
    #region Properties

    internal double Number { get; set; }

    #endregion

    #region Constructors

    internal NumberNode()
    {
    }

    #endregion

    #region Methods

    internal static NumberNode CreateNode(BinaryReader reader)
    {
      var node = new NumberNode();

      // Read in the length variable
      reader.ReadInt32();

      // The 32-bit length field is skipped without using its value, and Write puts 0 there, so a
      // saved node takes a 4-byte field plus an 8-byte double after its tag.
      node.Number = reader.ReadDouble();

      return node;
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Number);
      writer.Write(0);
      writer.Write(Number);
    }

    internal override void ToText(FormulaContext context)
    {
      // Invariant culture: 1.5 renders as "1.5" even under a profile that uses a decimal comma.
      context.TextStack.Push(Number.ToString(CultureInfo.InvariantCulture));
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      var operand = new FormulaOperand();
      operand.Value = Number;
      operand.OperandType = FormulaOperandType.Double;
      context.ValueStack.Push(operand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      TrackCopyHelper(context, FormulaOperandType.Double);
    }

    #endregion
  }
}
