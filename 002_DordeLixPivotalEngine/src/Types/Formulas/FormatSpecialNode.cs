namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.IO;

    /// <summary>
    /// Formula Node for formatting columns with special behavior.
    /// </summary>
    /// <remarks>
    /// Currently used to format a Currency column so that its value is in
    /// a format that Excel recognizes as currency.  If Excel does not recognize the
    /// value as currency it breaks our custom export to display the value as an integer.
    /// </remarks>
    internal class FormatSpecialNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the Column Id.
        /// </summary>
        internal Id ColumnId { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static FormatSpecialNode CreateNode(BinaryReader reader)
        {
            return new FormatSpecialNode
            {
                ColumnId = Id.Create(reader.ReadBytes(Id.IdLength)),
            };
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.FormatSpecial);
            // A null ColumnId is written as the zero Id, so the record keeps its 8 bytes.
            writer.Write(this.ColumnId != null ? this.ColumnId.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // No op for FormatSpecial node.
            return;
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Formats a number as currency text in the user's culture, symbol included; text passes
        /// through and an empty value gives an empty string.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();

            if (operand1.Value == null || operand1.Value == DBNull.Value)
            {
                operand.Value = string.Empty;
            }
            else if (operand1.Value.GetType() == typeof(string))
            {
                operand.Value = operand1.Value;
            }
            else if (FormulaOperandCoercions.TryCoerce(operand1, FormulaOperandType.Currency, context) && operand1.Value is double)
            {
                operand.Value = ((double)operand1.Value).ToString("C", context.UserProfile.CultureInfo);
            }
            else
            {
                operand.Value = string.Empty;
            }

            operand.OperandType = FormulaOperandType.Text;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context,
            FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn,
            bool isLastNode)
        {
            // The result is typed as Text because this node produces the value formatted for
            // export.
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }

        #endregion
    }
}
