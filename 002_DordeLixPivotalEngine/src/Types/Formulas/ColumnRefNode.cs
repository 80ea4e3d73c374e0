namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.

    using System.Collections.Generic;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;

    #endregion

    /// <summary>
    /// Formula Node of column reference
    /// </summary>
    internal class ColumnRefNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the ColumnType.
        /// </summary>
        internal FormulaOperandType ColumnType { get; set; }

        /// <summary>
        /// Gets or Sets the Table Id.
        /// </summary>
        internal Id TableId { get; set; }

        /// <summary>
        /// Gets or Sets the Column Id.
        /// </summary>
        internal Id ColumnId { get; set; }

        #endregion

        #region Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static ColumnRefNode CreateNode(BinaryReader reader)
        {
            // Layout after the node type: a 32-bit operand type, then table Id and column Id, each
            // Id.IdLength bytes.
            return new ColumnRefNode
            {
                ColumnType = (FormulaOperandType)reader.ReadUInt32(),
                TableId = Id.Create(reader.ReadBytes(Id.IdLength)),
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
            // Written under the ColumnRef type code; the field order must match CreateNode.
            writer.Write((uint)FormulaNodeType.ColumnRef);
            writer.Write((uint)this.ColumnType);
            // Null Ids become s_zeroId to keep a fixed record width.
            writer.Write(TableId != null ? TableId.ToByteArray() : s_zeroId);
            writer.Write(ColumnId != null ? ColumnId.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            Table table = context.UserProfile.GetTable(this.TableId);
            context.TextStack.Push(table.Columns[this.ColumnId].Name);
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            Column column = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];
            FormulaOperand operand = new FormulaOperand();
            // The value comes from the row currently being evaluated, so the result changes when
            // that row changes.
            operand.Value = context.GetCurrentRowDataValue(column);
            operand.OperandType = (FormulaOperandType)column.DataType.BaseType;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            Column column = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];
            // A referenced column that is itself computed has its formula compiled first, so this
            // formula builds on it.
            if (column.ComputationFormula != null)
            {
                CompileComputationFormula(context, formulaTracker, dataTableName, column.Name, column.ShortName, column.DataType.BaseType, column.ComputationFormula);
            }

            FormulaStackEntry stackEntry = new FormulaStackEntry();
            stackEntry.FormulaNodes.Add(this);
            // The result type comes from the column's current data type, not from the stored
            // ColumnType.
            stackEntry.ResultType = (FormulaOperandType)column.DataType.BaseType;
            context.FormulaStack.Push(stackEntry);
        }

        #endregion

        #region Track

        /// <summary>
        /// Adds Tracked columns used in formula computation.
        /// This method is called near the end of computation formula processing
        /// to track what columns are to be checked for change events.
        /// AugmentFormula processing is more detailed in that it also adds the
        /// individual formula for this node.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
            Column column = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];
            // Tracking this column lets a change to it trigger recalculation of the formula
            // column.
            FormulaTrackedColumn trackedColumn = new FormulaTrackedColumn(column.Table.Name,
                column.Name, column.DataType.BaseType);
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
            Column column = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];
            sourceColumns.Add(column);
        }

        #endregion
    }
}
