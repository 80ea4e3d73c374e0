/*
 * Implements a no-argument formula function that yields the current user's name from the context's
 * UserProfile, typed as Text. ToText and DataEvaluate only push, because no arguments come before
 * this node. AugmentFormula pops only a hint. Unless the node is last, AugmentFormula records
 * itself as a tracking formula and pushes a single column-reference node typed Text.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class CurrentUserNameFunctionNode : FunctionNode
    {
        #region constructors

        internal CurrentUserNameFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static CurrentUserNameFunctionNode CreateNode(BinaryReader reader)
        {
            // The reader is ignored because nothing follows the type id written by Write.
            return new CurrentUserNameFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.CurrentUserName);
        }

        internal override void ToText(FormulaContext context)
        {
            // Nothing is popped, because the function takes no arguments.
            context.TextStack.Push("CurrentUserName()");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand targetValue = new FormulaOperand();
            // The name comes from UserProfile each time the node is evaluated, and the result is
            // typed Text.
            targetValue.Value = context.UserProfile.UserName;
            targetValue.OperandType = FormulaOperandType.Text;
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // One hint entry is consumed for this node, but the formula stack is not popped
            // because there are no argument entries.
            FormulaHintColumn formulaHint = context.FormulaHintColumnStack.Pop();
            FormulaStackEntry newEntry = new FormulaStackEntry();
            newEntry.FormulaNodes.Add(this);
            FormulaOperandType varType = FormulaOperandType.Text;
            newEntry.ResultType = varType;
            if (!isLastNode)
            {
                // The counter is incremented before formatting; with ShortName "Nm" and a count of
                // 7, the name is "Nm@trk008".
                string trackColumn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                formulaTracker.AddTrackFormula(newEntry.FormulaNodes, dataTableName, trackColumn, varType, context, formulaHint);
                TrackColumnNode trackNode = new TrackColumnNode(formulaHint.FormulaHint);
                trackNode.ColumnName = trackColumn;
                trackNode.ColumnType = varType;
                // Later nodes see just this TrackColumnNode, typed Text, in place of the function
                // call.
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
