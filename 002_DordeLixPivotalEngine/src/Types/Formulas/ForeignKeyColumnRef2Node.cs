namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula node for Foreign Key Column Reference
    /// </summary>
    /// <remarks>
    /// No node needed.  Node is just a marker for ForeignKeyColumnRefNode to
    /// work with the parser.  ForeignKeyColumnRefNode completes behavior
    /// provided by this node.
    /// </remarks>
    internal class ForeignKeyColumnRef2Node : FormulaNode
    {
        /// <summary>
        /// Reads formula node from the formula blob; only the type code is stored.
        /// </summary>
        internal static ForeignKeyColumnRef2Node CreateNode(BinaryReader reader)
        {
            return new ForeignKeyColumnRef2Node();
        }

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            // Only the type code is written; ForeignKeyColumnRefNode carries the data.
            writer.Write((uint)FormulaNodeType.ForeignKeyColumnRef2);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // No-op for ForeignKeyColumnRef2Node.
            return;
        }

        #endregion

        /// <summary>
        /// No-op: ForeignKeyColumnRefNode pushes the value.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
        }

        /// <summary>
        /// No-op: ForeignKeyColumnRefNode is tracked in its place.
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
        }
    }
}
