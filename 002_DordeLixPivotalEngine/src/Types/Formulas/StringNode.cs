/*
 * Text literal node. It reads characters up to a zero terminator, skips a 16-bit field and expands
 * escape sequences, then pushes the result as a Text operand. ToText wraps the text in double
 * quotes.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.IO;
  using System.Text;

  #endregion

  internal class StringNode : FormulaNode
  {
    #region Properties

    internal string String { get; set; }

    #endregion

    #region Constructors

    internal StringNode()
    {
    }

    #endregion

    #region Methods

    internal static StringNode CreateNode(BinaryReader reader)
    {
      var builder = new StringBuilder();

      // Read in the bytes of the string
      char c = reader.ReadChar();
      // A zero character ends the text, so the stored string itself cannot contain one.
      while (c > 0)
      {
        builder.Append(c);
        c = reader.ReadChar();
      }

      // Need to read in the offset
      reader.ReadInt16();

      // Process escape sequences
      for (var i = 0; i < builder.Length; i++)
      {
        if (builder[i] != '\\' || i + 1 >= builder.Length)
          continue;

        // Backslash-n in either case becomes a carriage return plus line feed, and a doubled
        // backslash collapses to one; any other escape is left as written.
        if (builder[i + 1] == 'n' || builder[i + 1] == 'N' || builder[i + 1] == '\\')
        {
          if (builder[i + 1] == '\\')
          {
            // After the removal the loop moves on to the character after the kept backslash, so a
            // doubled backslash followed by n stays a literal backslash and n instead of becoming
            // a line break.
            builder.Remove(i + 1, 1);
          }
          else
          {
            builder[i] = '\r';
            builder[i + 1] = '\n';
            // Skips the new line feed so it is not examined again.
            i++;
          }
        }
      }

      var node = new StringNode();
      node.String = builder.ToString();

      return node;
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.String);
      writer.Write(String.ToCharArray());
      writer.Write((Int16)0);
      writer.Write((Int16)0);
    }

    internal override void ToText(FormulaContext context)
    {
      context.TextStack.Push("\"" + String + "\"");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      var operand = new FormulaOperand();
      operand.Value = String;
      operand.OperandType = FormulaOperandType.Text;
      context.ValueStack.Push(operand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      TrackCopyHelper(context, FormulaOperandType.Text);
    }

    #endregion
  }
}
