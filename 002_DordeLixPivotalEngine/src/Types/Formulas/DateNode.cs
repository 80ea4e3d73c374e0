/*
 * Date literal node. It holds a calendar date read from four 16-bit fields and writes it back in
 * the same layout. It renders the date as yyyy-MM-dd and pushes it as a Date operand.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;

  #endregion

  internal class DateNode : FormulaNode
  {
    #region Properties

    internal DateTime Date { get; set; }

    #endregion

    #region Constructors

    internal DateNode()
    {
    }

    #endregion

    #region Methods

    internal static DateNode CreateNode(BinaryReader reader)
    {
      short year = reader.ReadInt16();
      ushort month = reader.ReadUInt16();
      ushort day = reader.ReadUInt16();
      // The fourth field only advances the reader past the 8-byte record; its value is not used,
      // and Write emits zero there.
      short filler = reader.ReadInt16();

      var node = new DateNode();
      // The DateTime constructor throws ArgumentOutOfRangeException for an impossible date such as
      // month 13 or day 0.
      node.Date = new DateTime(year, (short)month, (short)day);

      return node;
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Date);
      writer.Write((Int16)Date.Year);
      writer.Write((ushort)Date.Month);
      writer.Write((ushort)Date.Day);
      writer.Write((Int16)0);
    }

    internal override void ToText(FormulaContext context)
    {
      // Invariant culture keeps the rendered text identical under any user profile.
      context.TextStack.Push(Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      var operand = new FormulaOperand();
      operand.Value = Date;
      operand.OperandType = FormulaOperandType.Date;
      context.ValueStack.Push(operand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      TrackCopyHelper(context, FormulaOperandType.Date);
    }

    #endregion
  }
}
