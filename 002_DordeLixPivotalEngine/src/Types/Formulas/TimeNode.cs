/*
 * Time-of-day literal node. It reads hour, minute and second as 16-bit fields plus an unused
 * fourth field and builds a DateTime on a fixed date. It renders the time as HH:mm:ss and pushes
 * it as a Time operand.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.Globalization;
  using System.IO;

  #endregion

  internal class TimeNode : FormulaNode
  {
    #region Properties

    internal DateTime Time { get; set; }

    #endregion

    #region Constructors

    internal TimeNode()
    {
    }

    #endregion

    #region Methods

    internal static TimeNode CreateNode(BinaryReader reader)
    {
      short hour = reader.ReadInt16();
      short minute = reader.ReadInt16();
      short second = reader.ReadInt16();
      short filler = reader.ReadInt16();

      var node = new TimeNode();
      // Only the time of day varies between nodes, and Write stores only the three time fields; an
      // hour of 24 or a minute of 60 throws ArgumentOutOfRangeException here.
      node.Time = new DateTime(1900, 1, 1, hour, minute, second);

      return node;
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Time);
      writer.Write((Int16)Time.Hour);
      writer.Write((Int16)Time.Minute);
      writer.Write((Int16)Time.Second);
      writer.Write((Int16)0);
    }

    internal override void ToText(FormulaContext context)
    {
      // Example: 2:05:09 in the afternoon renders as 14:05:09 in 24-hour invariant form.
      context.TextStack.Push(Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      var operand = new FormulaOperand();
      operand.Value = Time;
      operand.OperandType = FormulaOperandType.Time;
      context.ValueStack.Push(operand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      TrackCopyHelper(context, FormulaOperandType.Time);
    }

    #endregion
  }
}
