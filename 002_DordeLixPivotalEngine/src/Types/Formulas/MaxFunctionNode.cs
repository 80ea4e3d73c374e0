/*
 * Implements the Max aggregate as a formula node that works on stacks kept in a shared
 * FormulaContext. Its three arguments are evaluated first, so each method pops them with the last
 * argument on top. DataEvaluate passes two columns and one value to the context's maximum routine.
 * AugmentFormula joins the argument node lists into one postfix list, takes the result type from
 * the first argument and the boolean flag from the third. Unless this is the last node,
 * AugmentFormula then replaces that list with a tracking column reference. Track and
 * TrackTestDependents report the two columns on top of the column stack.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class MaxFunctionNode : FunctionNode
    {
        #region constructors

        internal MaxFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static MaxFunctionNode CreateNode(BinaryReader reader)
        {
            // Nothing is read, so the type id from Write is the whole serialized form of this
            // node.
            return new MaxFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.Max);
        }

        internal override void ToText(FormulaContext context)
        {
            string valueSource = context.TextStack.Pop();
            // Popped last-first: with A, B and C pushed in that order, the text is "Max(A,B,C)".
            string targetColumn = context.TextStack.Pop();
            string aggregateChildTable = context.TextStack.Pop();
            context.TextStack.Push("Max(" + aggregateChildTable + "," + targetColumn + "," + valueSource + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand valueSource = context.ValueStack.Pop();
            // The first two arguments are taken as columns and only the third as a value, so
            // earlier nodes must push them onto those stacks.
            Database.Column targetColumn = context.ColumnStack.Pop();
            Database.Column aggregateChildTable = context.ColumnStack.Pop();
            // Reset before aggregating; AggregateMax fills the empty targetValue, which is then
            // pushed as the result.
            context.SetCalculatedValue = false;
            FormulaOperand targetValue = new FormulaOperand();
            context.AggregateMax(aggregateChildTable, targetColumn, valueSource, targetValue);
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            FormulaHintColumn formulaHint = context.FormulaHintColumnStack.Pop();
            FormulaStackEntry valueSource = context.FormulaStack.Pop();
            FormulaStackEntry targetColumn = context.FormulaStack.Pop();
            FormulaStackEntry aggregateChildTable = context.FormulaStack.Pop();
            FormulaStackEntry newEntry = new FormulaStackEntry();

            // Keeping argument order and putting this node last gives a postfix list that can be
            // replayed on its own.
            newEntry.FormulaNodes.AddRange(aggregateChildTable.FormulaNodes);
            newEntry.FormulaNodes.AddRange(targetColumn.FormulaNodes);
            newEntry.FormulaNodes.AddRange(valueSource.FormulaNodes);
            newEntry.FormulaNodes.Add(this);

            // aggregateChildTable is guaranteed to not be boolean since it is a table name
            newEntry.ResultType = aggregateChildTable.ResultType;
            // The boolean flag comes from the third argument, not the first.
            newEntry.BooleanType = valueSource.BooleanType;

            if (!isLastNode)
            {
                // TrackCount is pre-incremented, so a count of 2 and ShortName "Top" give
                // "Top@trk003"; counts above 999 produce more than three digits.
                string trackColumn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                formulaTracker.AddTrackFormula(newEntry.FormulaNodes, dataTableName, trackColumn, newEntry.ResultType, context, formulaHint);

                TrackColumnNode trackNode = new TrackColumnNode(formulaHint.FormulaHint);
                trackNode.ColumnName = trackColumn;
                trackNode.ColumnType = newEntry.ResultType;
				trackNode.BooleanType = newEntry.BooleanType;
                // Both types are carried onto the TrackColumnNode, so later nodes see one operand
                // of the same kind.
                newEntry = new FormulaStackEntry();
                newEntry.FormulaNodes.Add(trackNode);
                newEntry.ResultType = trackNode.ColumnType;
				newEntry.BooleanType = trackNode.BooleanType;
            }

            context.FormulaStack.Push(newEntry);
        }

        /// <summary>
        /// The value source is popped first and the target column second, and each is stored by
        /// table name, column name and base type, target first.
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
            // Pops in the same order as Track and adds both columns to sourceColumns, where a
            // repeated column remains a single entry.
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
