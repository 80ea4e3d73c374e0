namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.Globalization;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;

    /// <summary>
    /// Formula Node of convert choice
    /// </summary>
    /// <remarks>
    /// This node does a value to text conversion when given a DropDownChoice
    /// Column and Id.
    /// </remarks>
    internal class ConvertChoiceNode : FormulaNode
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
        internal static ConvertChoiceNode CreateNode(BinaryReader reader)
        {
            return new ConvertChoiceNode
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
            writer.Write((uint)FormulaNodeType.ConvertChoice);
            // A null ColumnId is written as the zero Id, as the other nodes do.
            writer.Write(this.ColumnId != null ? this.ColumnId.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // No op for convert choice node.
            return;
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            // The operand is popped, so a value must already be on the stack when this node runs.
            FormulaOperand operand = context.ValueStack.Pop();
            FormulaOperand newOperand = new FormulaOperand();

            if (operand.Value != null && operand.Value != DBNull.Value)
            {
                // A string is taken as already converted and passed through unchanged.
                if (operand.Value.GetType() == typeof(string))
                {
                    newOperand.Value = operand.Value;
                }
                else if (this.ColumnId != null)
                {
                    Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
                    SelectionCollection selections = context.UserProfile.GetTable(tableId).Columns[this.ColumnId].Selections;
                    string localizedValue = null;
                    // The Selection index is matched only when the value can be coerced to
                    // Integer. If no selection matches, the result is an empty string.
                    if (selections != null && FormulaOperandCoercions.TryCoerce(operand, FormulaOperandType.Integer, context))
                    {
                        // This ternary reads operand.Value after the coercion, not the original
                        // value.
                        int selectionIndex = operand.Value != DBNull.Value ? (int)operand.Value : 0;

                        foreach (Selection selection in selections)
                        {
                            if (selection.Index == selectionIndex)
                            {
                                localizedValue = selection.LocalizedValue;
                                break;
                            }
                        }
                    }

                    if (localizedValue == null)
                    {
                        // Set value so that stack processing during processing of the convert function call won't break.
                        // Needed to retrieve data rows of tables for startable comboboxes that were pasted and no longer exist.
                        localizedValue = string.Empty;
                    }
                    newOperand.Value = localizedValue;
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaColumnNotFound, "null"));
                }
            }
            else
            {
                // A null or DBNull input gives an empty string, so the result is never null.
                newOperand.Value = string.Empty;
            }
            // The result is always typed as Text, whichever branch produced it.
            newOperand.OperandType = FormulaOperandType.Text;
            context.ValueStack.Push(newOperand);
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
            // TrackCopyHelper1 is used here with a Text result, matching the Text operand that
            // DataEvaluate pushes.
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }

        #endregion
    }
}
