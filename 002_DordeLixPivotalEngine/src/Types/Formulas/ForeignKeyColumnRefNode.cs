namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Namespaces.

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;

    #endregion

    /// <summary>
    /// Formula Node of Foreign key column reference
    /// </summary>
    internal class ForeignKeyColumnRefNode : FormulaNode
    {
        #region Public Properties

        /// <summary>
        /// Gets or Sets the ColumnType.
        /// </summary>
        internal FormulaOperandType ColumnType { get; set; }

        /// <summary>
        /// Gets or Sets the Main talbe ID.
        /// </summary>
        internal Id MainTableId { get; set; }

        /// <summary>
        /// Gets or Sets the foreign key column ID.
        /// </summary>
        internal Id ForeignKeyColumnId { get; set; }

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
        internal static ForeignKeyColumnRefNode CreateNode(BinaryReader reader)
        {
            // Fields are read in the same order Write emits them after the node type: operand type
            // as a 32-bit value, then four Ids of Id.IdLength bytes each (main table, foreign key
            // column, target table, target column). The leading node type code is not read here,
            // so it must already be consumed by the caller.
            return new ForeignKeyColumnRefNode
            {
                ColumnType = (FormulaOperandType)reader.ReadUInt32(),
                MainTableId = Id.Create(reader.ReadBytes(Id.IdLength)),
                ForeignKeyColumnId = Id.Create(reader.ReadBytes(Id.IdLength)),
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
            // This node is written under the ForeignKeyColumnRef type code, so the caller that reads
            // it back dispatches on that code; the layout after it must stay in step with
            // CreateNode.
            writer.Write((uint)FormulaNodeType.ForeignKeyColumnRef);
            writer.Write((uint)this.ColumnType);
            // A null Id is written as s_zeroId so every Id slot keeps its fixed width and the
            // reader's byte offsets stay aligned.
            writer.Write(MainTableId != null ? MainTableId.ToByteArray() : s_zeroId);
            writer.Write(ForeignKeyColumnId != null ? ForeignKeyColumnId.ToByteArray() : s_zeroId);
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
            Table mainTable = context.UserProfile.GetTable(this.MainTableId);
            Table table = context.UserProfile.GetTable(this.TableId);
            // Text has the form "ForeignKeyColumn->Table.Column". For example, a key column
            // "Company" and a target "Company.Name" give "Company->Company.Name".
            context.TextStack.Push(mainTable.Columns[this.ForeignKeyColumnId].Name + "->" + table.Name + "." + table.Columns[this.ColumnId].Name);
        }

        #endregion

        #region DataEvaluate

        /// <summary>
        /// Evaluates the formula node to get column data values based on current data row
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            Column mainTableForeignKeyColumn = context.UserProfile.GetTable(this.MainTableId).Columns[this.ForeignKeyColumnId];
            Table targetTable = context.UserProfile.GetTable(this.TableId);
            Column targetColumn = targetTable.Columns[this.ColumnId];
            // The value of the foreign key column in the current row is the primary key of the
            // referenced row in the target table.
            Id mainTableForeignKeyColumnId = (Id)context.GetCurrentRowDataValue(mainTableForeignKeyColumn);            

            FormulaOperand operand = new FormulaOperand();
            // When a change event row differs from the current row, the value comes only from the
            // changed row. It is filled in only when that row is the referenced target row;
            // otherwise the operand value is left unset.
            if(context.CurrentChangeEventRow != context.CurrentDataRow)
            {
                // If this is a change event, then check it is to process directly.
                if (context.CurrentChangeEventColumn != null
                    && targetColumn.Name.Equals(context.CurrentChangeEventColumn.ColumnName,
                    StringComparison.OrdinalIgnoreCase)
                    && targetTable.Name == context.GetDatabaseTableName(context.CurrentChangeEventRow.Table.TableName))
                {
                    // The changed row's primary key is compared with the current row's foreign
                    // key, so only the referenced record drives the recalculation.
                    Id targetTablePK = Id.Create(context.CurrentChangeEventRow[targetTable.PrimaryKeyColumn.Name]);
                    if(mainTableForeignKeyColumnId == targetTablePK)
                    {
                        // Check value for column is to recalculate
                        context.SetCalculatedValue = true;
                        operand.Value = FormulaContext.GetDataValue(context.CurrentChangeEventRow, targetColumn.Name, targetColumn.DataType.BaseType);
                    }
                }
            }
            else if (mainTableForeignKeyColumnId != null)
            {
                // In normal evaluation the target column's value is looked up by the foreign key.
                // A null key falls through to DBNull below.
                operand.Value = context.GetGlobalDataValue(targetTable, targetColumn, mainTableForeignKeyColumnId);
            }
            else
            {
                operand.Value = DBNull.Value;
            }
            // The operand type is always the target column's base type, even when no value was
            // set.
            operand.OperandType = (FormulaOperandType)targetColumn.DataType.BaseType;
            context.ValueStack.Push(operand);
        }

        #endregion

        #region AugmentFormula

        /// <summary>
        /// Adds node to augmented data column formula 
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            Column mainTableForeignKeyColumn = context.UserProfile.GetTable(this.MainTableId).Columns[this.ForeignKeyColumnId];
            // A foreign key column that is itself computed is compiled first, so its own formula
            // exists before this node depends on it.
            if (mainTableForeignKeyColumn.ComputationFormula != null)
            {
                CompileComputationFormula(context, formulaTracker, dataTableName, mainTableForeignKeyColumn.Name, mainTableForeignKeyColumn.ShortName,
                    mainTableForeignKeyColumn.DataType.BaseType, mainTableForeignKeyColumn.ComputationFormula);
            }

            FormulaStackEntry stackEntry = new FormulaStackEntry();
            stackEntry.FormulaNodes.Add(this);
            FormulaOperandType columnType = this.ColumnType;
            stackEntry.ResultType = columnType;

            // An intermediate reference is replaced by a generated tracking column. The name is
            // the formula column's short name plus "@trk" and a three-digit counter; for example,
            // short name "acc" with the counter raised to 7 gives "acc@trk007". The counter is
            // incremented before use.
            if (!isLastNode)
            {
                // Processing intermediate column and not end of formula.
                // Add tracking column and changes data row to reference it.

                // Add track computation for tracking column.

                string trackColumnName = string.Format(CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, (++context.TrackCount));
                // The track formula holds this node, while the stack entry pushed below holds only
                // the TrackColumnNode that reads the tracking column back.
                formulaTracker.AddTrackFormula(stackEntry.FormulaNodes, dataTableName, trackColumnName, (BaseType)columnType, context);

                // Create new stack entry with node to track column.
                TrackColumnNode trackColumnNode = new TrackColumnNode();
                trackColumnNode.ColumnName = trackColumnName;
                trackColumnNode.ColumnType = columnType;
                stackEntry = new FormulaStackEntry();
                stackEntry.FormulaNodes.Add(trackColumnNode);
                stackEntry.ResultType = columnType;
            }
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
            Column mainTableForeignKeyColumn = context.UserProfile.GetTable(this.MainTableId).Columns[this.ForeignKeyColumnId];
            Column targetColumn = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];
            // Both the foreign key column and the target column are tracked, so a change to either
            // one triggers recalculation.
            FormulaTrackedColumn trackedColumn = new FormulaTrackedColumn(mainTableForeignKeyColumn.Table.Name,
                mainTableForeignKeyColumn.Name, mainTableForeignKeyColumn.DataType.BaseType);
            formulaColumn.AddTrackedColumn(trackedColumn);

            // The target column is tracked together with the foreign key column name, which links
            // a change in the target table back through that key.
            trackedColumn = new FormulaTrackedColumn(targetColumn.Table.Name, targetColumn.Name, mainTableForeignKeyColumn.Name,
                targetColumn.DataType.BaseType);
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
            Column mainTableForeignKeyColumn = context.UserProfile.GetTable(this.MainTableId).Columns[this.ForeignKeyColumnId];
            Column column = context.UserProfile.GetTable(this.TableId).Columns[this.ColumnId];

            // Both the key column and the target column count as sources for Test Dependents.
            sourceColumns.Add(mainTableForeignKeyColumn);
            sourceColumns.Add(column);
        }

        #endregion
    }
}
