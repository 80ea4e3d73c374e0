/*
 * Implements a sum aggregate, written in formula text as SQLSum, that operates on the stacks of a
 * shared FormulaContext. Its three arguments are handled before it, so each method pops them with
 * the last argument on top. DataEvaluate gives two columns and one value to the context's summing
 * routine. AugmentFormula builds one postfix node list with the result type of the first argument
 * and the boolean flag of the third. If more nodes follow, AugmentFormula moves that list into a
 * tracking column and pushes a reference to it. Track and TrackTestDependents report the two
 * columns on top of the column stack.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class SqlSumFunctionNode : FunctionNode
    {
        #region constructors

        internal SqlSumFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static SqlSumFunctionNode CreateNode(BinaryReader reader)
        {
            // Nothing is read from the reader, so the node's serialized form ends with the type id
            // written by Write.
            return new SqlSumFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.SqlSum);
        }

        internal override void ToText(FormulaContext context)
        {
            string valueSource = context.TextStack.Pop();
            // Popped in reverse order: A, B and C pushed in that order give "SQLSum(A,B,C)", in
            // capitals that differ from the class name.
            string targetColumn = context.TextStack.Pop();
            string aggregateChildTable = context.TextStack.Pop();
            context.TextStack.Push("SQLSum(" + aggregateChildTable + "," + targetColumn + "," + valueSource + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand valueSource = context.ValueStack.Pop();
            // The first two arguments come off the column stack and the third off the value stack,
            // so their producers must push accordingly.
            Database.Column targetColumn = context.ColumnStack.Pop();
            Database.Column aggregateChildTable = context.ColumnStack.Pop();
            // Reset before aggregating; AggregateSum fills the empty targetValue, which becomes
            // the result.
            context.SetCalculatedValue = false;
            FormulaOperand targetValue = new FormulaOperand();
            context.AggregateSum(aggregateChildTable, targetColumn, valueSource, targetValue);
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            FormulaHintColumn formulaHint = context.FormulaHintColumnStack.Pop();
            FormulaStackEntry valueSource = context.FormulaStack.Pop();
            FormulaStackEntry targetColumn = context.FormulaStack.Pop();
            FormulaStackEntry aggregateChildTable = context.FormulaStack.Pop();
            FormulaStackEntry newEntry = new FormulaStackEntry();

            // Argument nodes are added in order and this node last, which gives a postfix list for
            // the whole call.
            newEntry.FormulaNodes.AddRange(aggregateChildTable.FormulaNodes);
            newEntry.FormulaNodes.AddRange(targetColumn.FormulaNodes);
            newEntry.FormulaNodes.AddRange(valueSource.FormulaNodes);
            newEntry.FormulaNodes.Add(this);

            // aggregateChildTable is guaranteed to not be boolean since it is a table name
            newEntry.ResultType = aggregateChildTable.ResultType;
            // The boolean flag is taken from the third argument, while the result type comes from
            // the first.
            newEntry.BooleanType = valueSource.BooleanType;

            if (!isLastNode)
            {
                // The counter rises before formatting; with ShortName "Tot" and a count of 0, the
                // column is "Tot@trk001", and D3 pads to at least three digits.
                string trackColumn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                formulaTracker.AddTrackFormula(newEntry.FormulaNodes, dataTableName, trackColumn, newEntry.ResultType, context, formulaHint);

                TrackColumnNode trackNode = new TrackColumnNode(formulaHint.FormulaHint);
                trackNode.ColumnName = trackColumn;
                trackNode.ColumnType = newEntry.ResultType;
				trackNode.BooleanType = newEntry.BooleanType;
                // Later nodes see a single TrackColumnNode with the same result and boolean types,
                // not the sum sub-formula.
                newEntry = new FormulaStackEntry();
                newEntry.FormulaNodes.Add(trackNode);
                newEntry.ResultType = trackNode.ColumnType;
                newEntry.BooleanType = trackNode.BooleanType;
            }

            context.FormulaStack.Push(newEntry);
        }

        /// <summary>
        /// The value source comes off the column stack first and the target column second. Each is
        /// recorded by table name, column name and base type, target first.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
            Database.Column valueSource = context.ColumnStack.Pop();
            Database.Column targetColumn = context.ColumnStack.Pop();
            FormulaTrackedColumn trackedColumn1 = new FormulaTrackedColumn(targetColumn.Table.Name,
                targetColumn.Name, targetColumn.DataType.BaseType);
            FormulaTrackedColumn trackedColumn2 = new FormulaTrackedColumn(valueSource.Table.Name,
                valueSource.Name, valueSource.DataType.BaseType);
            formulaColumn.AddTrackedColumn(trackedColumn1);
            formulaColumn.AddTrackedColumn(trackedColumn2);
        }

        internal override void TrackTestDependents(FormulaContext context, Database.Table targetTable, ISet<Database.Column> sourceColumns)
        {
            // Pops as Track does and adds both columns to sourceColumns. A column that is already
            // there stays a single entry.
            Database.Column valueSource = context.ColumnStack.Pop();
            Database.Column targetColumn = context.ColumnStack.Pop();
            sourceColumns.Add(targetColumn);
            sourceColumns.Add(valueSource);
        }

        #endregion

        #region private methods

        #endregion
    }
}
