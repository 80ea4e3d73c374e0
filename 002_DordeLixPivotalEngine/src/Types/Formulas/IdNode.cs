namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node of Id Constant values
    /// </summary>
    internal class IdNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the Id.
        /// </summary>
        internal Id Id { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static IdNode CreateNode(BinaryReader reader)
        {
            // An Id of Id.IdLength bytes follows the node type.
            return new IdNode
            {
                Id = Id.Create(reader.ReadBytes(Id.IdLength)),
            };
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.Id);
            // A null Id is stored as s_zeroId.
            writer.Write(this.Id != null ? this.Id.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // ToText calls this.Id.ToString() directly, so Id must be set before text conversion.
            context.TextStack.Push(this.Id.ToString());
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand = new FormulaOperand();
            // The Id object itself is pushed as the value, with operand type Id.
            operand.Value = this.Id;
            operand.OperandType = FormulaOperandType.Id;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper(context, FormulaOperandType.Id);
        }
        #endregion        
    }
}
