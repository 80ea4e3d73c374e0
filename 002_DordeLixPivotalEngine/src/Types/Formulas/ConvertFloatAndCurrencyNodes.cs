namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;

    /// <summary>
    /// Class representing a Function node in the formula node list that convert a numeric into text with format "General Number"
    /// </summary>
    internal class ConvertFloatNode : FormulaNode
    {
        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal ConvertFloatNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the ConvertFloatNode created.</returns>
        internal static ConvertFloatNode CreateNode(BinaryReader reader)
        {
            return new ConvertFloatNode();
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 49 must match this node's slot in the non-function factory list; no
            // payload follows.
            writer.Write((uint)FormulaNodeType.ConvertFloat);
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
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();

            if (operand1.Value != null && operand1.Value != DBNull.Value)
            {
                // Text input passes through unchanged, so it is never parsed and reformatted as a
                // number.
                if (operand1.Value.GetType() == typeof(string))
                {
                    operand.Value = operand1.Value;
                }
                else if (FormulaOperandCoercions.TryCoerce(operand1, FormulaOperandType.Double, context))
                {
                    // The DBNull branch cannot be taken here because DBNull was excluded above;
                    // the cast relies on TryCoerce leaving a boxed double.
                    double value = operand1.Value != DBNull.Value ? (double)operand1.Value : 0.0;                    
                    // "G" uses the culture's decimal separator and keeps the significant
                    // digits, so 1234.5 in en-US gives "1234.5".
                    operand.Value = value.ToString("G", context.UserProfile.CultureInfo);
                }
                else
                {
                    // no need to log error that can't be coerced, as it may happen all the time
                    // show as empty string for text conversion
                    operand.Value = string.Empty;
                }
            }
            else
            {
                // Null input becomes an empty string, never DBNull, so the text result can be
                // concatenated without null checks.
                operand.Value = string.Empty;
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
            this.TrackCopyHelper1(context, FormulaOperandType.Text);
        }
        #endregion internal methods
    }

    /// <summary>
    /// Class representing a Function node in the formula node list that convert a currency into text with format "Currency"
    /// </summary>
    internal class ConvertCurrencyNode : FormulaNode
    {
        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal ConvertCurrencyNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the ConvertCurrencyNode created.</returns>
        internal static ConvertCurrencyNode CreateNode(BinaryReader reader)
        {
            return new ConvertCurrencyNode();
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 50 is the last slot of the non-function factory list; no payload follows.
            writer.Write((uint)FormulaNodeType.ConvertCurrency);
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
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();

            if (operand1.Value != null && operand1.Value != DBNull.Value)
            {
                // As in ConvertFloatNode, text is passed through without currency formatting.
                if (operand1.Value.GetType() == typeof(string))
                {
                    operand.Value = operand1.Value;
                }
                else if (FormulaOperandCoercions.TryCoerce(operand1, FormulaOperandType.Currency, context))
                {
                    // format currency 
                    NumberFormatInfo nfi = (NumberFormatInfo)context.UserProfile.CultureInfo.NumberFormat.Clone();
                    // The culture's number format is cloned because it may be read-only and is
                    // shared; blanking the symbol keeps grouping and negative patterns but drops
                    // the currency sign.
                    nfi.CurrencySymbol = string.Empty;
                    // The cast assumes the Currency coercion leaves a boxed double, and any other
                    // boxed type would throw here.
                    double value = operand1.Value != DBNull.Value ? (double)operand1.Value : 0.0;
                    // With the symbol removed, 1234.5 in en-US formats as "1,234.50" and a
                    // negative amount as "(1,234.50)".
                    operand.Value = value.ToString("C", nfi);
                }
                else
                {
                    // no need to log error that can't be coerced, as it may happen all the time
                    // show as empty string for text conversion
                    operand.Value = string.Empty;
                }
            }
            else
            {
                operand.Value = string.Empty;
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
            this.TrackCopyHelper1(context, FormulaOperandType.Text);
        }
        #endregion internal methods
    }
}
