namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;
    #endregion

    /// <summary>
    /// Formula Node for Column Id
    /// </summary>
    internal class ColumnIdNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the Column Id.
        /// </summary>
        internal Id ColumnId { get; set; }

        #endregion

        #region  Write

        /// <summary>
        /// Reads formula node from the formula blob.
        /// </summary>        
        internal static ColumnIdNode CreateNode(BinaryReader reader)
        {
            // The record holds two Id-sized fields. The first is skipped and only the second is
            // kept as ColumnId.
            ColumnIdNode columnIdNode = new ColumnIdNode();
            reader.ReadBytes(Id.IdLength);
            columnIdNode.ColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
            return columnIdNode;
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes formula node to the binary formula blob through BinaryWriter
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.ColumnId);
            // The leading Id slot is always written as s_zeroId, matching the slot that CreateNode
            // skips.
            writer.Write(s_zeroId);
            writer.Write(ColumnId != null ? ColumnId.ToByteArray() : s_zeroId);
        }

        #endregion

        #region ToText

        /// <summary>
        /// Converts formula node to user readable text, such as a label.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            Column column = context.UserProfile.GetColumn(this.ColumnId);
            Table table = column.Table;
            context.TextStack.Push(table.Name + "." + column.Name);
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            if(this.ColumnId != null)
            {
                // Only a column Id is stored, so the owning table is resolved before the column
                // can be looked up.
                Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
                Column column = context.UserProfile.GetTable(tableId).Columns[this.ColumnId];
                // The column itself is pushed onto ColumnStack rather than ValueStack, for
                // functions that take a column as an argument.
                context.ColumnStack.Push(column);
            }
            else
            {
                // A null ColumnId cannot be resolved, so evaluation stops here rather than pushing
                // nothing.
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaColumnNotFound, "null"));
            }
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            if (this.ColumnId != null)
            {
                Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
                Column column = context.UserProfile.GetTable(tableId).Columns[this.ColumnId];
                // The result type passed on is the column's base type.
                TrackCopyHelper(context, (FormulaOperandType)column.DataType.BaseType);
            }
            else
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaColumnNotFound, "null"));
            }
        }

        #endregion

        #region Track

        /// <summary>
        /// Adds Tracked columns used in formula computation.
        /// This method is only called for the Test function in the formula editor
        /// to provide data context to evaluate formulas.
        /// It provides the data tracking without adding additional computations.
        /// This Track method is different from other node's Track method in that
        /// it is not used in AugmentFormula to track column changes and affect
        /// data wrapper behavior.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
            Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
            Column column = context.UserProfile.GetTable(tableId).Columns[this.ColumnId];
            // This pushes onto ColumnStack, the same as DataEvaluate, and adds no tracked column.
            context.ColumnStack.Push(column);
        }

        #endregion

        #region TrackTestDependents

        /// <summary>
        /// Collects the columns used in formula computation as used by the Test Dependents option
        /// of the formula editor
        /// </summary>
        internal override void TrackTestDependents(FormulaContext context, Table targetTable, ISet<Column> sourceColumns)
        {
            Id tableId = context.UserProfile.SystemProxyHelper.GetTableIdForColumnId(this.ColumnId);
            Column column = context.UserProfile.GetTable(tableId).Columns[this.ColumnId];
            // Test Dependents is handled the same way: the column is pushed onto ColumnStack
            // rather than added to sourceColumns.
            context.ColumnStack.Push(column);
        }

        #endregion
    }
}
