namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using DordeLix.Pivotal.Engine.Types.Database;

    /// <summary>
    /// Formula Node of tracking column reference used for augmented formulas
    /// to track DataColumn changes.
    /// </summary>
    internal class TrackColumnNode : FormulaNode
    {
        internal TrackColumnNode()
        {
        }

        internal TrackColumnNode(object formulaHint)
        {
            FormulaHint = formulaHint;
        }

        #region Public Properties

        /// <summary>
        /// Gets the hint given for the tracking column, if any.
        /// </summary>
        internal object FormulaHint { get; private set; }

        /// <summary>
        /// Gets or Sets whether the value is of Boolean kind, as FormulaStackEntry.BooleanType.
        /// </summary>
        internal bool BooleanType { get; set; }

        /// <summary>
        /// Gets or Sets the ColumnType.
        /// </summary>
        internal FormulaOperandType ColumnType { get; set; }

        /// <summary>
        /// Gets or Sets the ColumnName.
        /// </summary>
        internal string ColumnName { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static TrackColumnNode CreateNode(BinaryReader reader)
        {
            TrackColumnNode trackColumnNode = new TrackColumnNode();

            // Layout: a 32-bit operand type, then a name ending at the first zero character, then
            // a trailing 16-bit value.
            trackColumnNode.ColumnType = (FormulaOperandType)reader.ReadUInt32();

            StringBuilder stringBuilder = new StringBuilder();

            for (char character = reader.ReadChar(); character > 0; character = reader.ReadChar())
            {
                stringBuilder.Append(character);
            }

            trackColumnNode.ColumnName = stringBuilder.ToString();

            // This consumes the second of the two zero shorts that Write appends after the name.
            reader.ReadInt16();

            return trackColumnNode;
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.TrackColumn);
            writer.Write((uint)this.ColumnType);
            // No length prefix is written; the reader depends on the zero terminator that follows.
            writer.Write(this.ColumnName.ToCharArray());
            writer.Write((short)0);
            writer.Write((short)0);
        }

        #endregion

        #region ToString

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        /// <param name="context">the formula context</param>               
        internal override void ToText(FormulaContext context)
        {
            // No-op for TrackColumnNode.
            return;
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand = new FormulaOperand();
            // The value is read by column name from the current row, because tracking columns are
            // generated columns on the data table, not schema columns.
            operand.Value = context.GetCurrentRowDataValue(this.ColumnName, (BaseType)this.ColumnType);
            operand.OperandType = this.ColumnType;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper(context, this.ColumnType);
        }

        #endregion

        #region Track

        /// <summary>
        /// Adds the tracking column to the tracked columns of the formula column.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn)
        {
            // Add tracked column to formula column to track.
            FormulaTrackedColumn trackedColumn = 
                new FormulaTrackedColumn(
                    context.GetDatabaseTableName(dataTableName), 
                    this.ColumnName, 
                    (BaseType)this.ColumnType);
            // The table is given by its database name, converted from the data table name.
            formulaColumn.AddTrackedColumn(trackedColumn);
        }

        #endregion

        #region TrackTestDependents

        /// <summary>
        /// Collects the columns used in formula computation as used by the Test Dependents option
        /// of the formula editor
        /// </summary>
        internal override void TrackTestDependents(FormulaContext context, Table targetTable, ISet<Column> sourceColumns)
        {
            // The name is looked up in targetTable, so the tracking column must be present in that
            // table's Columns.
            Column column = targetTable.Columns[this.ColumnName];
            sourceColumns.Add(column);
        }

        #endregion        
    }
}
