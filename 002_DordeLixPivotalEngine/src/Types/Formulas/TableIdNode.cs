namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.

    using System.IO;

    #endregion  

    /// <summary>
    /// Formula Node for Table Id
    /// </summary>
    internal class TableIdNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the Table Id.
        /// </summary>
        internal Id TableId { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static TableIdNode CreateNode(BinaryReader reader)
        {
            // A single Id of Id.IdLength bytes follows the node type.
            return new TableIdNode
            {
                TableId = Id.Create(reader.ReadBytes(Id.IdLength)),
            };
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.TableId);
            // A null TableId is written as s_zeroId so the record keeps its fixed width.
            writer.Write(TableId != null ? TableId.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            // No-op for TableId node.
            return;
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            // No-op for TableId node.
            return;
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // This node contributes no value, so it is carried into the augmented formula with a
            // Null result type.
            TrackCopyHelper(context, FormulaOperandType.Null);
        }

        #endregion        
    }
}
