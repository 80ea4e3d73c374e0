namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;

    /// <summary>
    /// Class representing a Function node in the formula node list that formats a column data into disc.
    /// </summary>
    internal class FormatDiscNode : FormulaNode
    {
        #region properties
        /// <summary>
        /// Gets or Sets the ColumnId
        /// </summary>
        internal Id ColumnId { get; set; }

        #endregion properties

        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal FormatDiscNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the FormatDiscNode created.</returns>
        internal static FormatDiscNode CreateNode(BinaryReader reader)
        {
            // Reads the fixed 8-byte column id written by Write.
            return new FormatDiscNode() { ColumnId = Id.Create(reader.ReadBytes(Id.IdLength)) };
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 45 must equal this node's index in the non-function factory list.
            writer.Write((uint)FormulaNodeType.FormatDisc);
            // The zero id stands in for a null column so the record length stays at 8 bytes.
            writer.Write(this.ColumnId != null ? this.ColumnId.ToByteArray() : s_zeroId);
        }
        /// <summary>
        /// Render this node into text.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void ToText(FormulaContext context)
        {
        }

        /// <summary>
        /// Calculate the node: the column value as display text in the user's culture, a choice
        /// by its localized selection; text passes through and an empty value gives "".
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();
            operand.Value = string.Empty;

            if (operand1.Value == null || operand1.Value == DBNull.Value)
            {
            }
            else if (operand1.Value is byte && this.ColumnId != null)
            {
                Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
                SelectionCollection selections = context.UserProfile.GetTable(tableId).Columns[this.ColumnId].Selections;
                if (selections != null)
                {
                    foreach (Selection selection in selections)
                    {
                        if (selection.Index == (byte)operand1.Value)
                        {
                            operand.Value = selection.LocalizedValue;
                            break;
                        }
                    }
                }
            }
            else if (operand1.Value is IFormattable)
            {
                operand.Value = ((IFormattable)operand1.Value).ToString(null, context.UserProfile.CultureInfo);
            }
            else
            {
                operand.Value = operand1.Value.ToString();
            }

            operand.OperandType = FormulaOperandType.Text;
            context.ValueStack.Push(operand);
        }

        /// <summary>
        /// Augments the Formula on which this formula node is in to make it include
        /// this formula node and set the FormulaColumn.ColumnNoUpdates if necessary to include new tracked 
        /// columns.
        /// </summary>
        /// <param name="context">The formula context</param>
        /// <param name="formulaTracker">The formula tracker</param>
        /// <param name="dataTableName">The name of the column-data table</param>
        /// <param name="formulaColumn">The formula to augment</param>
        /// <param name="isLastNode">Whether this node is last in the formula node list</param>
        internal override void AugmentFormula(
            FormulaContext context,
            FormulaTracker formulaTracker,
            string dataTableName,
            FormulaColumn formulaColumn,
            bool isLastNode)
        {
            // The result is tracked as text.
            this.TrackCopyHelper1(context, FormulaOperandType.Text);
        }
        #endregion internal methods
    }
}
