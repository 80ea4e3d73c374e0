using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Track the formulas in a data template alone with the columns it can effect.
    /// Once a column changes event takes place every formula that may have been effected is tested to see if it was truly effected.
    /// </summary>
    internal class FormulaTracker
    {
        /// <summary>
        /// Create formula tracker
        /// </summary>
        internal FormulaTracker()
        {
            // Keys are data table names compared case-sensitively, while each inner dictionary
            // created by AddFormula compares column names ignoring case.
            TableFormulaColumns = new Dictionary<string, Dictionary<string, FormulaColumn>>();
        }

        /// <summary>
        /// Dictionary mapping a table name to the columns whose computed values stored in the data set must be maintained real-time due to changes made to another column in the data set
        /// </summary>
        internal Dictionary<string, Dictionary<string, FormulaColumn>> TableFormulaColumns { get; private set; }

        /// <summary>
        /// Track table formula columns and the formula columns or columns they effect
        /// </summary>
        /// <param name="userProfile"></param>
        /// <param name="dataTemplate"></param>
        /// <param name="dataSet"></param>
        internal static void TrackDataSet(UserProfile userProfile, DataTemplate dataTemplate, DataSet dataSet)
        {
            // Create formula context
            FormulaContext context = new FormulaContext(userProfile, dataTemplate);

            // Track the data template's computed columns (cached)
            FormulaTracker formulaTracker = userProfile.GetFormulaTrackerFromCache(dataTemplate);
            // The tracker depends only on the data template, so one built tracker is reused for
            // every data set of that template; only the context below is per data set.
            if (formulaTracker == null)
            {
                formulaTracker = new FormulaTracker();
                // Building walks every section and augments each formula, which is why the result
                // is cached rather than rebuilt per data set.
                formulaTracker.TrackDataTemplate(context);

                // Cache the formula tracker
                userProfile.AddFormulaTrackerToCache(dataTemplate, formulaTracker);
            }

            // Store the data set in the context
            context.DataSet = dataSet;

            // Add event handling to calculate the data template's computed columns in the new data set
            foreach (DataTable dataTable in dataSet.Tables)
            {
                // Each handler captures this call's context, so events from this data set evaluate
                // against this data set even though the tracker is shared.
                dataTable.ColumnChanged += (sender, e) => ColumnChanged(e, context, formulaTracker);
                dataTable.RowChanged += (sender, e) => RowChanged(e, context, formulaTracker);
                // Deletes go through the same path as adds; RowChanged only acts on the Add and
                // Delete actions, and change and commit actions are ignored.
                dataTable.RowDeleted += (sender, e) => RowChanged(e, context, formulaTracker);
            }
        }

        /// <summary>
        /// Track formula columns in a data template and the effect they will have on other columns in a data template when values in either one of them change
        /// </summary>
        /// <param name="context"></param>
        private void TrackDataTemplate(FormulaContext context)
        {
            // The primary section is tracked first; because AddFormula keeps the first formula
            // registered for a target column, an earlier section wins over a later one on a
            // duplicate table and column name.
            TrackDataSection(context.DataTemplate.PrimaryDataSection, context);

            foreach (var dataSection in context.DataTemplate.SecondaryDataSections)
            {
                TrackDataSection(dataSection, context);
            }
        }

        /// <summary>
        /// Track columns in a data section and the effect they will have on other columns in a data template when values in either one of them change
        /// </summary>
        /// <param name="dataSection"></param>
        /// <param name="context"></param>
        private void TrackDataSection(DataSection dataSection, FormulaContext context)
        {
            bool descriptorColumnFound = false;
            foreach (var dataSectionColumn in dataSection.DataSectionColumns)
            {
                if (dataSectionColumn.DataSectionColumnType == DataSectionColumnType.TableColumn)
                {
                    Column column = dataSectionColumn.Column;

                    // Seeing an explicit Rn_Descriptor column suppresses the fallback descriptor
                    // formula added after the loop.
                    if (column.Name == "Rn_Descriptor")
                    {
                        descriptorColumnFound = true;
                    }

                    Formula formula = column.ComputationFormula;

                    if (formula != null)
                    {
                        // A computation formula takes precedence; AddFormula ignores a second
                        // formula for the same target, so the order of these calls decides which
                        // one sticks.
                        AddFormula(formula.FormulaNodes, dataSection.Name, column.Name, column.ShortName, column.DataType.BaseType, context);
                    }
                    else
                    {
                        // Don't overwrite the compute formula with the default value formula

                        formula = dataSectionColumn.DefaultValueFormula;
                        if (formula != null)
                        {
                            AddFormula(formula.FormulaNodes, dataSection.Name, column.Name, column.ShortName, column.DataType.BaseType, context);
                        }
                    }

                    formula = column.VerificationFormula;
                    if (formula != null)
                    {
                        // The verification result goes to its own column, with BaseType.Unknown as
                        // the target type.
                        AddFormula(formula.FormulaNodes, dataSection.Name, column.VerificationColumnName, column.VerificationColumnName, BaseType.Unknown, context);
                    }

                    // Track the relationship between the referenced tables's 'Rn_Descriptor' column and the data set table and column if the column is a foreign key

                    if (column.IsForeignKey)
                    {
                        // The descriptor of a foreign key is the referenced table's Rn_Descriptor
                        // reached through this key column, so editing the key or the referenced
                        // row's descriptor both recalculate it.
                        ForeignKeyColumnRefNode foreignKeyColumnRefNode = new ForeignKeyColumnRefNode();
                        foreignKeyColumnRefNode.MainTableId = column.Table.Id;
                        foreignKeyColumnRefNode.ForeignKeyColumnId = column.Id;
                        foreignKeyColumnRefNode.TableId = column.ForeignKey.ReferencedColumn.Table.Id;
                        // This indexer is assumed to find Rn_Descriptor on every table a foreign
                        // key references.
                        foreignKeyColumnRefNode.ColumnId = column.ForeignKey.ReferencedColumn.Table.Columns["Rn_Descriptor"].Id;
                        foreignKeyColumnRefNode.ColumnType = FormulaOperandType.Text;

                        List<FormulaNode> formulaNodes = new List<FormulaNode>() { foreignKeyColumnRefNode };

                        AddFormula(formulaNodes, dataSection.Name, column.DescriptorColumnName, column.ShortName, BaseType.Unknown, context);
                    }

                    // Track the converted choice value from the data set table and column if the column is a choice column

                    if (column.DataType.BaseType == BaseType.Choice)
                    {
                        // The choice display column is the raw choice column value passed through
                        // a choice conversion, so it follows every change to the choice column.
                        ColumnRefNode columnRefNode = new ColumnRefNode();
                        columnRefNode.TableId = column.Table.Id;
                        columnRefNode.ColumnId = column.Id;
                        columnRefNode.ColumnType = FormulaOperandType.Choice;

                        ConvertChoiceNode convertChoiceNode = new ConvertChoiceNode();
                        convertChoiceNode.ColumnId = column.Id;

                        List<FormulaNode> formulaNodes = new List<FormulaNode>() { columnRefNode, convertChoiceNode };

                        AddFormula(formulaNodes, dataSection.Name, column.ChoiceColumnName, column.ShortName, BaseType.Unknown, context);
                    }
                }
                else if (dataSectionColumn.DataSectionColumnType == DataSectionColumnType.TemplateColumn)
                {
                    Column column = dataSectionColumn.Column;
                    
                    Formula formula = column.ComputationFormula;
                    if (formula != null)
                    {
                        AddFormula(formula.FormulaNodes, dataSection.Name, column.Name, column.ShortName, column.DataType.BaseType, context);

                        // Track the referenced tables's 'Rn_Descriptor' column value from the column's foreign key value if the column is a foreign key

                        if (column.IsForeignKey)
                        {
                            // The node list is the referenced column id, then the template
                            // column's own formula, then an index lookup, so the descriptor is
                            // looked up from the computed key value.
                            ColumnIdNode columnIdNode = new ColumnIdNode();
                            columnIdNode.ColumnId = column.ForeignKey.ReferencedColumn.Id;

                            SqlIndexFunctionNode sqlIndexFunctionNode = new SqlIndexFunctionNode();

                            List<FormulaNode> formulaNodes = new List<FormulaNode>();
                            formulaNodes.Add(columnIdNode);
                            formulaNodes.AddRange(formula.FormulaNodes);
                            formulaNodes.Add(sqlIndexFunctionNode);

                            AddFormula(formulaNodes, dataSection.Name, column.DescriptorColumnName, column.ShortName, BaseType.Unknown, context);
                        }

                        // Track the converted choice value from the data set table and column if the column is a choice template column

                        if (column.DataType.BaseType == BaseType.Choice && column.Id != null)
                        {
                            ConvertChoiceNode convertChoiceNode = new ConvertChoiceNode();
                            convertChoiceNode.ColumnId = column.Id;

                            List<FormulaNode> formulaNodes = new List<FormulaNode>();
                            formulaNodes.AddRange(formula.FormulaNodes);
                            formulaNodes.Add(convertChoiceNode);

                            AddFormula(formulaNodes, dataSection.Name, column.ChoiceColumnName, column.ChoiceColumnName, BaseType.Unknown, context);
                        }
                    }
                }
            }

            // After all columns are handled, if no descriptor column dependents are setup, setup the default descriptor formula if it exists

            if (!descriptorColumnFound && !(dataSection is SecondaryDataSection))
            {
                // This assumes the section's table always has an Rn_Descriptor column.
                Column column = dataSection.Table.Columns["Rn_Descriptor"];

                if (column.ComputationFormula != null)
                {
                    AddFormula(column.ComputationFormula.FormulaNodes, dataSection.Name, column.Name, column.ShortName, column.DataType.BaseType, context);
                }
            }
        }

        /// <summary>
        /// Add a formula column's base columns and the context necessary to recalculate the column when one of its base columns change
        /// </summary>
        /// <param name="formulaNodes"></param>
        /// <param name="dataTableName"></param>
        /// <param name="targetColumnName"></param>
        /// <param name="targetColumnShortName"></param>
        /// <param name="targetColumnType"></param>
        /// <param name="context"></param>
        internal void AddFormula(IList<FormulaNode> formulaNodes, string dataTableName, string targetColumnName, string targetColumnShortName, BaseType targetColumnType, FormulaContext context)
        {
            if (formulaNodes == null)
            {
                throw new ArgumentNullException("formulaNodes");
            }
            if (string.IsNullOrWhiteSpace(dataTableName))
            {
                throw new ArgumentNullException("dataTableName");
            }
            if (string.IsNullOrWhiteSpace(targetColumnName))
            {
                throw new ArgumentNullException("targetColumnName");
            }
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Get the table column dictionary
            Dictionary<string, FormulaColumn> tableColumns;
            // The first formula seen for a table creates its column map, keyed case-insensitively.
            if (!TableFormulaColumns.TryGetValue(dataTableName, out tableColumns))
            {
                tableColumns = new Dictionary<string, FormulaColumn>(StringComparer.OrdinalIgnoreCase);
                TableFormulaColumns.Add(dataTableName, tableColumns);
            }

            // Add the table columns to it if it doesn't exist
            if (!tableColumns.ContainsKey(targetColumnName))
            {
                // Create the formula column for the dependancies to reference
                FormulaColumn formulaColumn = new FormulaColumn(targetColumnName, targetColumnShortName, targetColumnType, context.GetDatabaseTableName(dataTableName));
                tableColumns.Add(formulaColumn.Name, formulaColumn);

                // Track the formula nodes in the formula. This handles calculated context objects and calling into inner formulas
                Stack<FormulaStackEntry> formulaStack = context.FormulaStack;
                // The track count is zeroed while augmenting and restored afterwards, because
                // AddFormula is re-entered when nodes call into inner formulas.
                int tempTrackCount = context.TrackCount;
                context.TrackCount = 0;
                for (int i = 0; i < formulaNodes.Count; i++)
                {
                    // The last node is flagged so that augmentation can complete the formula stack
                    // entry that is popped next.
                    formulaNodes[i].AugmentFormula(context, this, dataTableName, formulaColumn, i == formulaNodes.Count - 1);
                }
                FormulaStackEntry formulaStackEntry = context.FormulaStack.Pop();
                context.TrackCount = tempTrackCount;
                // The caller's formula stack is put back so that an outer AddFormula still in
                // progress keeps its own stack.
                context.FormulaStack = formulaStack;

                // Track the formula nodes in the modified formula
                foreach (FormulaNode formulaNode in formulaStackEntry.FormulaNodes)
                {
                    // Tracking runs on the augmented node list rather than the original, so
                    // dependencies brought in by inner formulas are recorded too.
                    formulaNode.Track(context, this, dataTableName, formulaColumn);
                }

                formulaColumn.FormulaNodes = formulaStackEntry.FormulaNodes;
            }
        }

        /// <summary>
        /// Add a formula column's base column and the context necessary to recalculate the column when the base column changes
        /// </summary>
        /// <param name="formulaNodes"></param>
        /// <param name="dataTableName"></param>
        /// <param name="targetColumnName"></param>
        /// <param name="targetColumnType"></param>
        /// <param name="context"></param>
        internal void AddTrackFormula(IList<FormulaNode> formulaNodes, string dataTableName, string targetColumnName, BaseType targetColumnType, FormulaContext context)
        {
            if (formulaNodes == null)
            {
                throw new ArgumentNullException("formulaNodes");
            }
            if (string.IsNullOrWhiteSpace(dataTableName))
            {
                throw new ArgumentNullException("dataTableName");
            }
            if (string.IsNullOrWhiteSpace(targetColumnName))
            {
                throw new ArgumentNullException("targetColumnName");
            }
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Get the table column dictionary
            Dictionary<string, FormulaColumn> tableColumns;
            if (!TableFormulaColumns.TryGetValue(dataTableName, out tableColumns))
            {
                tableColumns = new Dictionary<string, FormulaColumn>(StringComparer.OrdinalIgnoreCase);
                TableFormulaColumns.Add(dataTableName, tableColumns);
            }

            // Add the table columns to it if it doesn't exist
            if (!tableColumns.ContainsKey(targetColumnName))
            {
                // Create the formula column for the dependancies to reference
                FormulaColumn formulaColumn = new FormulaColumn(targetColumnName, targetColumnName, targetColumnType, context.GetDatabaseTableName(dataTableName));
                // Unlike AddFormula, these nodes are used as given with no augmentation pass.
                formulaColumn.FormulaNodes = formulaNodes;
                tableColumns.Add(formulaColumn.Name, formulaColumn);

                // Track the formula nodes in the formula
                foreach (FormulaNode formulaNode in formulaNodes)
                {
                    formulaNode.Track(context, this, dataTableName, formulaColumn);
                }
            }
        }

        /// <summary>
        /// Add a tracking column formula generated for a lookup node; the hint stays with the
        /// node's TrackColumnNode.
        /// </summary>
        internal void AddTrackFormula(IList<FormulaNode> formulaNodes, string dataTableName, string targetColumnName, FormulaOperandType targetColumnType, FormulaContext context, FormulaHintColumn formulaHint)
        {
            AddTrackFormula(formulaNodes, dataTableName, targetColumnName, (BaseType)targetColumnType, context);
        }

        /// <summary>
        /// Return whether the values of the two objects are equal
        /// </summary>
        /// <param name="obj1"></param>
        /// <param name="obj2"></param>
        /// <returns></returns>
        private static bool AreEqual(object obj1, object obj2)
        {
            // If the value objects are both byte arrays, then we don't want to store ourselves into a loop of updating

            if (object.Equals(obj1, obj2))
            {
                // This covers two nulls and equal boxed values; byte arrays are compared by
                // content below.
                return true;
            }

            byte[] value1Bytes = obj1 as byte[];
            if (value1Bytes != null)
            {
                byte[] value2Bytes = obj2 as byte[];
                if (value2Bytes != null)
                {
                    // Byte arrays (Id values) compare by reference in object.Equals, so this
                    // content check keeps identical keys from being treated as a change and
                    // recalculated over and over.
                    return value1Bytes.SequenceEqual(value2Bytes);
                }
            }

            return false;
        }

        /// <summary>
        /// Column changed event. Recalculate the specified columns.
        /// </summary>
        /// <param name="e"></param>
        private static void ColumnChanged(DataColumnChangeEventArgs e, FormulaContext context, FormulaTracker formulaTracker)
        {
            // The catch empties the event queue and rethrows, so exceptions reach the code that raised the data event.
            try
            {
                // Ignore this event because we are creating new rows
                
                if (e.Row.RowState == DataRowState.Detached)
                {
                    // Detached rows are still being built and are not part of the data set yet, so
                    // nothing is recalculated for them.
                    return;
                }

                // Enqueue the event for handling -- only allow one event to be handled at a time

                context.PendingEventArgs.Enqueue(e);

                // Writing computed values raises more ColumnChanged events on this thread; they
                // are queued here and handled by the outer loop rather than recursively.
                if (context.PendingEventArgs.Count > 1)
                {
                    return;
                }

                // Clear the data value cache before we begin calculating

                context.ClearDataValueCache();

                // At this point, the event queue will contain at least the current event

                while (context.PendingEventArgs.Count > 0)
                {
                    // Get and make an internal copy of the next event if one exists

                    EventArgs eventArgs = context.PendingEventArgs.Peek();

                    // Process the event, calling the appropriate helper for the type of event being handled

                    DataColumnChangeEventArgs dataColumnChangeEventArgs = eventArgs as DataColumnChangeEventArgs;
                    if (dataColumnChangeEventArgs != null)
                    {
                        // A queued event is dequeued only after it is handled, so the count stays
                        // above zero and nested events keep queuing during the work.
                        ColumnChangedHelper(dataColumnChangeEventArgs, context, formulaTracker);
                    }
                    else
                    {
                        RowChangedHelper(eventArgs as DataRowChangeEventArgs, context, formulaTracker);
                    }

                    // Remove the handled event from the queue

                    context.PendingEventArgs.Dequeue();
                }

                // Clear the data value cache after we are done calculating

                context.ClearDataValueCache();
            }
            catch (Exception)
            {
                // The queue is cleared here, so after an exception the next event starts handling
                // from an empty queue.
                context.PendingEventArgs.Clear();
                throw;
            }
        }

        /// <summary>
        /// Row changed event. Recalculate the specified columns.
        /// </summary>
        /// <param name="e"></param>
        private static void RowChanged(DataRowChangeEventArgs e, FormulaContext context, FormulaTracker formulaTracker)
        {
            try
            {
                // Update the computed columns for this row if the row has been inserted, updated, or deleted

                switch (e.Action)
                {
                    case DataRowAction.Add:
                    // Both actions share the same queue as column changes, so row and column
                    // events are handled in arrival order.
                    case DataRowAction.Delete:

                        // Ignore this event because we are viewing data in other template rows, not changing this one
                        
                        if (e.Row.RowState == DataRowState.Detached)
                        {
                            // A detached row is not in the table; for Delete this can mean a row
                            // that was added and then deleted before any commit.
                            return;
                        }

                        // Enqueue the event for handling -- only allow one event to be handled at a time

                        context.PendingEventArgs.Enqueue(e);

                        if (context.PendingEventArgs.Count > 1)
                        {
                            return;
                        }

                        // Clear the data value cache before we begin calculating

                        context.ClearDataValueCache();

                        // At this point, the event queue will contain at least the current event

                        while (context.PendingEventArgs.Count > 0)
                        {
                            // Get and make an internal copy of the next event if one exists

                            EventArgs eventArgs = context.PendingEventArgs.Peek();

                            // Check for column change events

                            DataColumnChangeEventArgs dataColumnChangeEventArgs = eventArgs as DataColumnChangeEventArgs;
                            if (dataColumnChangeEventArgs != null)
                            {
                                ColumnChangedHelper(dataColumnChangeEventArgs, context, formulaTracker);
                            }

                            // Otherwise, mark all of the columns dirty

                            else
                            {
                                RowChangedHelper(eventArgs as DataRowChangeEventArgs, context, formulaTracker);
                            }

                            // Remove the handled event from the queue

                            context.PendingEventArgs.Dequeue();
                        }

                        // Clear the data value cache after we are done calculating

                        context.ClearDataValueCache();

                        break;
                }
            }
            catch (Exception)
            {
                context.PendingEventArgs.Clear();
                throw;
            }
        }

        /// <summary>
        /// Determines which computed columns need to be recalculated for the column changed row and recalculates those columns
        /// </summary>
        /// <param name="e"></param>
        /// <param name="context"></param>
        private static void ColumnChangedHelper(DataColumnChangeEventArgs e, FormulaContext context, FormulaTracker formulaTracker)
        {
            // Exit if the column value did not change.
            // Only do the check if the proposed version exists, otherwise it indicates we are dealing with a new (uncommitted) row.

            if (e.Row.HasVersion(DataRowVersion.Proposed) && AreEqual(e.Row[e.Column, DataRowVersion.Current], e.Row[e.Column, DataRowVersion.Proposed]))
            {
                // Writing an identical value still raises the event; skipping it here stops
                // computed columns from recalculating each other forever.
                return;
            }

            // Formula columns are keyed by data table name, but tracked columns hold database
            // table names, so both names are needed.
            string dataTableName = e.Column.Table.TableName;
            string databaseTableName = context.GetDatabaseTableName(dataTableName);

            // Check if the event changes any computed column values in the current row

            Dictionary<string, FormulaColumn> tableColumns;
            if (formulaTracker.TableFormulaColumns.TryGetValue(dataTableName, out tableColumns))
            {
                foreach (KeyValuePair<string, FormulaColumn> columnPair in tableColumns)
                {
                    FormulaColumn formulaColumn = columnPair.Value;

                    // Currently, we don't track a formula column's primary foreign key column name.
                    // So we only change a formula column that exists in the current table and set the formula to the CurrentDataRow.

                    if (e.Column.Table.Columns.Contains(formulaColumn.Name))
                    {
                        // Check if the event changes this column value

                        bool changedValue = false;
                        foreach (FormulaTrackedColumn trackedColumn in formulaColumn.TrackedColumns)
                        {
                            // Table names and column names are both matched ignoring case.
                            if (trackedColumn.ColumnName.Equals(e.Column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                                trackedColumn.TableName.Equals(databaseTableName, StringComparison.OrdinalIgnoreCase))
                            {
                                changedValue = true;
                                break;
                            }
                        }

                        if (changedValue)
                        {
                            // Set the current change event data
                            context.CurrentChangeEventColumn = e.Column;
                            // A result is written only if the formula nodes leave
                            // SetCalculatedValue true; they can clear it to mark a temporary or
                            // inactive value.
                            context.CurrentChangeEventRow = e.Row;

                            // Set the current data row for the formula
                            context.CurrentDataRow = e.Row;

                            // Set whether the value is a calculated value or a temporary value in the formula or current change event
                            context.SetCalculatedValue = true;

                            // Test the expression
                            FormulaOperand formulaOperand;

                            foreach (FormulaNode formulaNode in formulaColumn.FormulaNodes)
                            {
                                // Every node pushes onto or pops from the value stack, leaving
                                // exactly one result for the Pop below.
                                formulaNode.DataEvaluate(context);
                            }

                            // Get the result
                            formulaOperand = context.ValueStack.Pop();

                            // Clear the current data row for the formula
                            context.CurrentDataRow = null;

                            // Clear the current change event data
                            context.CurrentChangeEventRow = null;
                            // These are cleared before SetValue, because the write raises a nested
                            // event that is queued and later sets them again.
                            context.CurrentChangeEventColumn = null;

                            // If the value is a normal value (not a temporary or inactive field value), set the value
                            if (context.SetCalculatedValue)
                            {
                                FormulaTracker.SetValue(e.Row, formulaColumn.Name, formulaOperand, formulaColumn.BaseType, context);
                            }
                        }
                    }
                }
            }

            // Check if the event changes any computed column values in the other rows in the data templates

            string columnName = e.Column.Table.PrimaryKey[0].ColumnName;
            foreach (DataTable dataTable in context.DataSet.Tables)
            {
                if (formulaTracker.TableFormulaColumns.TryGetValue(dataTable.TableName, out tableColumns))
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // Do not update deleted rows
                        if (dataRow.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }

                        // Skip the current row because we've already calculated all columns earlier for the row
                        if (dataRow == e.Row)
                        {
                            // The edited row was already handled above, so it is not recalculated
                            // twice.
                            continue;
                        }

                        foreach (KeyValuePair<string, FormulaColumn> pair in tableColumns)
                        {
                            FormulaColumn formulaColumn = pair.Value;

                            // It doesn't make sense to calculate the value unless it exists in the row

                            if (dataTable.Columns.Contains(formulaColumn.Name))
                            {
                                // Check if the current table column falls under the event context

                                bool changedValue = false;
                                foreach (FormulaTrackedColumn trackedColumn in formulaColumn.TrackedColumns)
                                {
                                    if (trackedColumn.ColumnName.Equals(e.Column.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                                        trackedColumn.TableName.Equals(databaseTableName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // When a foreign key needed, verify the foreign key continues to point to the event row

                                        if (!string.IsNullOrWhiteSpace(trackedColumn.ForeignKeyColumnName))
                                        {
                                            // A tracked column reached through a foreign key
                                            // counts only for rows whose key still points at the
                                            // edited row; a match on another row falls through to
                                            // the next tracked column.
                                            if (Id.Create(dataRow[trackedColumn.ForeignKeyColumnName]) != Id.Create(e.Row[columnName]))
                                            {
                                                continue;
                                            }
                                        }

                                        changedValue = true;
                                        break;
                                    }
                                }

                                if (changedValue)
                                {
                                    // Set the current change event data
                                    context.CurrentChangeEventColumn = e.Column;
                                    context.CurrentChangeEventRow = e.Row;

                                    // Set the current data row for the formula
                                    context.CurrentDataRow = dataRow;

                                    // Set whether the value is a calculated value or a temporary value in the formula or current change event
                                    context.SetCalculatedValue = (e.Row == dataRow);

                                    // Recalculate the value of the formula

                                    FormulaOperand formulaOperand;

                                    foreach (FormulaNode formulaNode in formulaColumn.FormulaNodes)
                                    {
                                        formulaNode.DataEvaluate(context);
                                    }

                                    // Get the result
                                    formulaOperand = context.ValueStack.Pop();

                                    // Clear the current data row for the formula
                                    context.CurrentDataRow = null;

                                    // Clear the current change event data
                                    context.CurrentChangeEventRow = null;
                                    context.CurrentChangeEventColumn = null;

                                    // If the value is a normal value (not a temporary or inactive field value), set the value
                                    if (context.SetCalculatedValue)
                                    {
                                        FormulaTracker.SetValue(dataRow, formulaColumn.Name, formulaOperand, formulaColumn.BaseType, context);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines which computed columns need to be recalculated for the row changed row (add or delete) and recalculates those columns
        /// </summary>
        /// <param name="e"></param>
        /// <param name="context"></param>
        private static void RowChangedHelper(DataRowChangeEventArgs e, FormulaContext context, FormulaTracker formulaTracker)
        {
            string dataTableName = e.Row.Table.TableName;
            string databaseTableName = context.GetDatabaseTableName(dataTableName);

            // Check if the event changes any computed column values in the other rows in the data templates

            string columnName = e.Row.Table.PrimaryKey[0].ColumnName;

            foreach (KeyValuePair<string, Dictionary<string, FormulaColumn>> tableColumnPair in formulaTracker.TableFormulaColumns)
            {
                string trackedTableName = tableColumnPair.Key;
                Dictionary<string, FormulaColumn> tableColumns = tableColumnPair.Value;
                // This assumes every table in the tracker has a table of the same name in the
                // event's data set.
                DataTable dataTable = e.Row.Table.DataSet.Tables[trackedTableName];

                foreach (DataRow dataRow in dataTable.Rows)
                {
                    // Do not update deleted rows
                    if (dataRow.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    foreach (KeyValuePair<string, FormulaColumn> pair in tableColumns)
                    {
                        FormulaColumn formulaColumn = pair.Value;

                        // It doesn't make sense to calculate the value unless it exists in the row

                        if (dataTable.Columns.Contains(formulaColumn.Name))
                        {
                            // Check if the current table column falls under the event context

                            bool changedValue = false;
                            foreach (FormulaTrackedColumn trackedColumn in formulaColumn.TrackedColumns)
                            {
                                // A row-level change affects any formula tracking a column of the
                                // event's table, whichever column it is.
                                if (trackedColumn.TableName.Equals(databaseTableName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // When a foreign key needed, verify the foreign key is the primary key of the event row, in either the current or original version (before delete)

                                    if (!string.IsNullOrWhiteSpace(trackedColumn.ForeignKeyColumnName))
                                    {
                                        // A deleted row's current values cannot be read, so its
                                        // key is taken from the original version.
                                        DataRowVersion dataRowVersion = (e.Row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current);
                                        if (Id.Create(dataRow[trackedColumn.ForeignKeyColumnName]) != Id.Create(e.Row[columnName, dataRowVersion]))
                                        {
                                            continue;
                                        }
                                    }

                                    changedValue = true;
                                    break;
                                }
                            }

                            if (changedValue)
                            {
                                // Set the current change event data
                                context.CurrentChangeEventRow = e.Row;
                                // There is no single changed column for an add or delete, so the
                                // column is left null.
                                context.CurrentChangeEventColumn = null;

                                // Set the current data row for the formula
                                context.CurrentDataRow = dataRow;

                                // Set whether the value is a calculated value or a temporary value in the formula or current change event
                                context.SetCalculatedValue = (e.Row == dataRow);

                                // Recalculate the value of the formula

                                FormulaOperand formulaOperand;

                                foreach (FormulaNode formulaNode in formulaColumn.FormulaNodes)
                                {
                                    formulaNode.DataEvaluate(context);
                                }

                                // Get the result
                                formulaOperand = context.ValueStack.Pop();

                                // Clear the current data row for the formula
                                context.CurrentDataRow = null;

                                // Clear the current change event data
                                context.CurrentChangeEventRow = null;

                                // If the value is a normal value (not a temporary or inactive field value), set the value
                                if (context.SetCalculatedValue)
                                {
                                    FormulaTracker.SetValue(dataRow, formulaColumn.Name, formulaOperand, formulaColumn.BaseType, context);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set the specified value of type FormulaOperand to the corresponding type object and set to a specified data row and column
        /// </summary>
        /// <param name="dataRow"></param>
        /// <param name="columnName"></param>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <param name="context"></param>
        private static void SetValue(DataRow dataRow, string columnName, FormulaOperand value, BaseType type, FormulaContext context)
        {
            // Coerce the value to the expected type; Unknown (descriptor, choice and verification
            // columns) has no operand type and keeps the formula's own
            if (type != BaseType.Unknown)
                FormulaOperandCoercions.Coerce(value, (FormulaOperandType)type, context);

            // Supply a default for boolean columns if no value is found
            if (value.OperandType == FormulaOperandType.Boolean)
            {
                // A boolean result with no value is stored as false rather than null.
                if (value.Value == DBNull.Value || value.Value == null)
                {
                    value.Value = false;
                }
            }

            // If the target column value is null, assign the value no matter what, otherwise only if the value has changed
            Id newValueId = value.Value as Id;
            // A null target is only written when the result has a value, so a null result leaves a
            // null column untouched.
            if (dataRow.IsNull(columnName))
            {
                if (value.Value != DBNull.Value && value.Value != null)
                {
                    // Id values are stored as byte arrays, the form AreEqual compares by content.
                    dataRow[columnName] = newValueId != null ? (object)newValueId.ToByteArray() : value.Value;
                }
            }
            else
            {
                // If the value is null or DBNull, we need to convert it to a DBNull value
                if (value.Value == DBNull.Value || value.Value == null)
                {
                    dataRow[columnName] = DBNull.Value;
                    return;
                }

                object currentValue = dataRow[columnName];

                // If the new value is an Id type, compare against the Id type
                if (newValueId != null)
                {
                    // The comparison is by Id value, so an unchanged key does not raise another
                    // change event.
                    if (newValueId != Id.Create(currentValue))
                    {
                        dataRow[columnName] = newValueId.ToByteArray();
                    }
                }
                else
                {
                    // Typically we should never get byte[] arrays, however rn_descriptor is an exception because SQL Server may return Rn_Descriptor as a string in some situaions
                    byte[] currentBytes = currentValue as byte[];
                    byte[] newValueBytes = value.Value as byte[];
                    // Byte arrays are compared by content; equal arrays are not written again, and
                    // an array next to a non-array value falls through to Equals.
                    if (currentBytes != null && newValueBytes != null && !currentBytes.SequenceEqual(newValueBytes))
                    {
                        dataRow[columnName] = value.Value;
                    }
                    else if (!currentValue.Equals(value.Value))
                    {
                        // String values are checked against the column max length before assignment, otherwise we'll just overflow the column
                        string stringValue = value.Value as string;
                        if (stringValue != null)
                        {
                            int maxLength = dataRow.Table.Columns[columnName].MaxLength;
                            if (maxLength >= 0 && stringValue.Length > maxLength)
                            {
                                // Text is cut to the column's MaxLength, which is negative when
                                // there is no limit; for example a 300-character result in a
                                // 255-length column keeps the first 255 characters.
                                stringValue = stringValue.Substring(0, maxLength);
                            }

                            dataRow[columnName] = stringValue;
                        }
                        else
                        {
                            dataRow[columnName] = value.Value;
                        }
                    }
                }
            }
        }
    }
}
