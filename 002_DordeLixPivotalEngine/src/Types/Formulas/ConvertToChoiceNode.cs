namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.Globalization;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;
  
    /// <summary>
    /// Class representing a Function node in the formula node list that convert a String into choice.
    /// </summary>
    internal class ConvertToChoiceNode : FormulaNode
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
        internal ConvertToChoiceNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the ConvertToChoiceNode created.</returns>
        internal static ConvertToChoiceNode CreateNode(BinaryReader reader)
        {
            // The column id is stored as exactly 8 bytes, matching what Write emits; reading any
            // other length would shift every following node in the stream.
            return new ConvertToChoiceNode() { ColumnId = Id.Create(reader.ReadBytes(Id.IdLength)) };
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 44 is this node's position in the non-function factory list, so the number
            // and the list order must stay in step.
            writer.Write((uint)FormulaNodeType.ConvertToChoice);
            // A missing column is written as the zero id so the record keeps its fixed 8-byte
            // length for CreateNode.
            writer.Write(ColumnId != null ? ColumnId.ToByteArray() : s_zeroId);
        }
        /// <summary>
        /// Render this node into text.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void ToText(FormulaContext context)
        {
        }
        /// <summary>
        /// Calculate the node
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void DataEvaluate(FormulaContext context)
        {
            // Pops exactly one operand and always pushes one result, so the stack depth is
            // unchanged by this node.
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();

            // Null and DBNull both skip the lookup and yield a null choice rather than an error.
            if (operand1.Value != null && operand1.Value != DBNull.Value)
            {
                // cast the parameter to string, if conversion not possible, return error
                if (!FormulaOperandCoercions.TryCoerce(operand1, FormulaOperandType.Text, context) ||
                    operand1.Value.GetType() != typeof(string))
                {
                    // Input that is not null yet cannot be made text stops the evaluation instead
                    // of producing a null choice.
                    throw new InvalidOperationException(
                        string.Format(
                            context.UserProfile.CultureInfo,
                            CoreResource.FormulaUnexpectedOperandType,
                            typeof(string).FullName,
                            operand1.GetType().FullName));
                }

                // A node without a column can still convert null input, because this check runs
                // only for non-null values.
                if (ColumnId != null)
                {
                    // get associated choice
                    Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
                    Column column = context.UserProfile.GetTable(tableId).Columns[this.ColumnId];
                    // Starts as a null choice so that text matching no selection yields DBNull
                    // rather than a stale value.
                    operand.Value = DBNull.Value;

                    if (column.Selections != null)
                    {
                        string strSelectionValue = (string)operand1.Value;
                        foreach (Selection selection in column.Selections)
                        {
                            // Matching is an ordinal, case-sensitive comparison against BaseValue,
                            // and the first match wins when base values repeat.
                            if (selection.BaseValue == strSelectionValue)
                            {
                                // The selection index is narrowed to a byte, so an index above 255
                                // would wrap around.
                                operand.Value = (byte)selection.Index;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // column not found return error
                    throw new InvalidOperationException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            CoreResource.FormulaColumnNotFound,
                            "null"));
                }
            }
            else
            {
                operand.Value = DBNull.Value;
            }

            operand.OperandType = FormulaOperandType.Choice;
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
            // Tracked with the Choice type so dependent columns see the result as a choice.
            this.TrackCopyHelper1(context, FormulaOperandType.Choice);
        }
        #endregion internal methods
    }
}
