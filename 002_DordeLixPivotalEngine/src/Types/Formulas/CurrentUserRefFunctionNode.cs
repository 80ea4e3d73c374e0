using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula node for CurrentUserRef(table): finds the record in the given table that refers to
    /// the signed-in user's id.
    /// </summary>
    internal class CurrentUserRefFunctionNode : FunctionNode
    {
        #region constructors

        internal CurrentUserRefFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static CurrentUserRefFunctionNode CreateNode(BinaryReader reader)
        {
            // The node carries no operands of its own, so nothing is read from the reader.
            return new CurrentUserRefFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            // CreateNode depends on this type code to choose this class when loading.
            writer.Write((uint)FormulaFunctionType.CurrentUserRef);
        }

        internal override void ToText(FormulaContext context)
        {
            string sourceTable = context.TextStack.Pop();
            context.TextStack.Push("CurrentUserRef(" + sourceTable + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand userId = new FormulaOperand();
            // The user id is wrapped as an Id operand so it can be used as a lookup key.
            userId.Value = context.UserProfile.UserId;
            userId.OperandType = FormulaOperandType.Id;

            Database.Column refColumn = context.ColumnStack.Pop();
            FormulaOperand targetValue = new FormulaOperand();

            // If the user profile exists for an application service event, then a change event is in progress.
            // For a change event, look to the database to get the reference to the current user. We don't know if the entity 
            // is new or existing for sure at this point, so we follow the standard database evaluation method which will query
            // the database for both new and existing entities.
            //
            // If not in the context of a change event, use the row populated in the formula context with the information
            // for the current user.
            if (context.CurrentChangeEventRow != context.CurrentDataRow)
            {
                // The final argument differs between the two branches; here it is false, and the
                // calculated-value flag is set only when a key is found.
                targetValue.Value = context.GetPrimaryKeyValue(refColumn.Table, refColumn, userId.Value, false);
                if (targetValue.Value != null)
                {
                    // set calculated value
                    context.SetCalculatedValue = true;
                }
            }
            else
            {
                // This branch passes true and leaves the calculated-value flag untouched.
                targetValue.Value = context.GetPrimaryKeyValue(refColumn.Table, refColumn, userId.Value, true);
            }
            targetValue.OperandType = FormulaOperandType.Id;
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            FormulaHintColumn formulaHint = context.FormulaHintColumnStack.Pop();
            // The counter rises even when this is the last node, so track numbers can skip values.
            string trackColumn = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);

            FormulaStackEntry refColumn = context.FormulaStack.Pop();
            // The node is rewritten as CurrentUserId, then the reference column, then SqlFind, so
            // tracking replays it as a plain lookup instead of this node.
            CurrentUserIdFunctionNode innerNode = new CurrentUserIdFunctionNode();
            SqlFindFunctionNode findNode = new SqlFindFunctionNode();

            FormulaStackEntry newEntry = new FormulaStackEntry();
            newEntry.FormulaNodes.Add(innerNode);
            newEntry.FormulaNodes.AddRange(refColumn.FormulaNodes);
            newEntry.FormulaNodes.Add(findNode);
            FormulaOperandType varType = FormulaOperandType.Id;
            // The result is always an Id, whatever the reference column is.
            newEntry.ResultType = varType;

            if (!isLastNode)
            {
                formulaTracker.AddTrackFormula(newEntry.FormulaNodes, dataTableName, trackColumn, varType, context, formulaHint);
                TrackColumnNode trackNode = new TrackColumnNode(formulaHint.FormulaHint);
                trackNode.ColumnName = trackColumn;
                trackNode.ColumnType = varType;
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
