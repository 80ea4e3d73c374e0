namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.

    using System.Globalization;
    using System.IO;

    #endregion  

    /// <summary>
    /// Formula Node for Currency Constant values
    /// </summary>
    internal class CurrencyNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the amount.
        /// </summary>
        internal double Amount { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static CurrencyNode CreateNode(BinaryReader reader)
        {
            CurrencyNode currencyNode = new CurrencyNode();
            // A 32-bit field before the amount is read and discarded. Write always stores 0 there,
            // so the amount starts 4 bytes into the record.
            reader.ReadInt32();
            currencyNode.Amount = reader.ReadDouble();

            return currencyNode;
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.Currency);
            // Placeholder 32-bit zero that keeps the layout matched with CreateNode.
            writer.Write(0);
            writer.Write(Amount);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // The invariant culture gives a stable text form; for example, 1234.5 becomes "1234.5"
            // regardless of locale.
            context.TextStack.Push(this.Amount.ToString(CultureInfo.InvariantCulture));
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand = new FormulaOperand();
            operand.Value = this.Amount;
            operand.OperandType = FormulaOperandType.Currency;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper(context, FormulaOperandType.Currency);
        }

        #endregion        
    }
}
