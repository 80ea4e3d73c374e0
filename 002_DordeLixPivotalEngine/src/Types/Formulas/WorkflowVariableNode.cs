namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// Formula Node of workflow variable values
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class WorkflowVariableNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the workflow variable type.
        /// </summary>
        internal int VariableType { get; set; }

        /// <summary>
        /// Gets or Sets the workflow variable sub type.
        /// </summary>
        internal int VariableSubType { get; set; }

        /// <summary>
        /// Gets or Sets the workflow variable name.
        /// </summary>
        internal string VariableName { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static WorkflowVariableNode CreateNode(BinaryReader reader)
        {
            WorkflowVariableNode workflowVariableNode = new WorkflowVariableNode();

            // Layout: a 32-bit type, a 32-bit subtype, then a name of characters ending at the
            // first zero character.
            workflowVariableNode.VariableType = (int)reader.ReadUInt32();

            workflowVariableNode.VariableSubType = (int)reader.ReadUInt32();

            StringBuilder stringBuilder = new StringBuilder();

            // Reading stops at the first character whose value is zero; the zero character itself
            // is not added to the name.
            for (char character = reader.ReadChar(); character > 0; character = reader.ReadChar())
            {
                stringBuilder.Append(character);
            }

            workflowVariableNode.VariableName = stringBuilder.ToString();

            // One more 16-bit value after the terminator is consumed. Write emits two zero shorts,
            // one for the terminator read by the loop and one read here.
            reader.ReadInt16();

            return workflowVariableNode;
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.WorkflowVariable);
            writer.Write((uint)this.VariableType);
            writer.Write((uint)this.VariableSubType);
            // Writing a char array emits the characters without a length prefix, so the zero
            // shorts that follow act as the terminator.
            writer.Write(this.VariableName.ToCharArray());
            writer.Write((short)0);
            writer.Write((short)0);
        }

        #endregion

        internal override void ToText(FormulaContext context)
        {
            context.TextStack.Push(this.VariableName);
        }

        /// <summary>
        /// A record formula has no workflow variables, so the variable evaluates as empty.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand = new FormulaOperand();
            operand.Value = System.DBNull.Value;
            operand.OperandType = FormulaOperandType.Null;
            context.ValueStack.Push(operand);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper(context, FormulaOperandType.Null);
        }
    }
}
