namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.

    using System;
    using System.IO;
    #endregion

    /// <summary>
    /// Formula Node for NULL value
    /// </summary>
    internal class NullValueNode : FormulaNode
    {
        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static NullValueNode CreateNode(BinaryReader reader)
        {
            // This node has no data fields; only the type code is stored.
            return new NullValueNode();
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.NullValue);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            context.TextStack.Push("Null");
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            // Set value to DBNull to support data wrapper behavior.

            FormulaOperand operand = new FormulaOperand();
            // DBNull is used rather than null, so DBNull checks elsewhere, such as in
            // ConvertChoiceNode, treat it as an empty value.
            operand.Value = DBNull.Value;
            operand.OperandType = FormulaOperandType.Null;
            context.ValueStack.Push(operand);
        }
        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // A Null constant has no column dependency and is copied with a Null result type.
            TrackCopyHelper(context, FormulaOperandType.Null);
        }
        #endregion
    }
}
