/*
 * Implements a no-argument formula function whose value is the current user's id, taken from the
 * context's UserProfile. Because it has no arguments, ToText and DataEvaluate only push onto their
 * stacks. AugmentFormula pops a hint and no formula entries. When the node is not last, it
 * registers a tracking column for the id and pushes a reference node to that column.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class CurrentUserIdFunctionNode : FunctionNode
    {
        #region constructors

        internal CurrentUserIdFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static CurrentUserIdFunctionNode CreateNode(BinaryReader reader)
        {
            // No payload follows the type id, so the reader is left untouched.
            return new CurrentUserIdFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.CurrentUserId);
        }

        internal override void ToText(FormulaContext context)
        {
            // With no arguments, nothing is popped and the text is always the same.
            context.TextStack.Push("CurrentUserId()");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand targetValue = new FormulaOperand();
            // The id is read from UserProfile at evaluation time and typed Id, so the result
            // depends on the user held by the context.
            targetValue.Value = context.UserProfile.UserId;
            targetValue.OperandType = FormulaOperandType.Id;
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // A hint must still be available for this node even though no formula entries are
            // consumed.
            FormulaHintColumn formulaHint = context.FormulaHintColumnStack.Pop();
            FormulaStackEntry newEntry = new FormulaStackEntry();
            newEntry.FormulaNodes.Add(this);
            FormulaOperandType varType = FormulaOperandType.Id;
            newEntry.ResultType = varType;
            if (!isLastNode)
            {
                // The counter rises before use; with ShortName "Own" and a count of 0, the column
                // is "Own@trk001".
                string trackColumn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                formulaTracker.AddTrackFormula(newEntry.FormulaNodes, dataTableName, trackColumn, varType, context, formulaHint);
                TrackColumnNode trackNode = new TrackColumnNode(formulaHint.FormulaHint);
                trackNode.ColumnName = trackColumn;
                trackNode.ColumnType = varType;
                // From here on, later nodes read the tracked Id column instead of calling this
                // function.
                newEntry = new FormulaStackEntry();
                newEntry.FormulaNodes.Add(trackNode);
                newEntry.ResultType = varType;
            }
            context.FormulaStack.Push(newEntry);
        }
        #endregion

        #region private methods

        #endregion
    }
}
