using System;
using System.IO;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// DayOfYear(value) - returns the day of the year for the specified date
    /// </summary>
    internal class DayOfYearFunctionNode : FunctionNode
    {
        #region constructors

        internal DayOfYearFunctionNode() : base() { }

        #endregion

        #region static methods

        /// <summary>
        /// Create a node from one or more nodes in a list.
        /// </summary>
        /// <param name="reader">Binary reader representing a list of nodes.</param>
        /// <returns>The node that represents all nodes in the list.</returns>
        internal static DayOfYearFunctionNode CreateNode(BinaryReader reader)
        {
            // The node carries no operands of its own, so nothing is read from the reader.
            return new DayOfYearFunctionNode();
        }

        #endregion

        #region public methods

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            // CreateNode depends on this type code to choose this class when loading.
            writer.Write((uint)FormulaFunctionType.DayOfYear);
        }

        internal override void ToText(FormulaContext context)
        {
            string value = context.TextStack.Pop();
            context.TextStack.Push("DayOfYear(" + value + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand value = context.ValueStack.Pop();
            FormulaOperand targetValue = new FormulaOperand();

            // Handle database null values and non-DateTime values to avoid unnecessary
            // object conversion errors.
            if (value.Value == null || value.Value.GetType() != typeof(DateTime))
            {
                // Null, DBNull or any value that is not a DateTime gives a database null rather
                // than an error.
                targetValue.Value = DBNull.Value;
            }
            else
            {
                DateTime dateValue = (DateTime)value.Value;
                // For example, 1 March gives 60 in a common year and 61 in a leap year; the range
                // is 1 to 366.
                targetValue.Value = dateValue.DayOfYear;
            }

            // The operand is typed Integer even when the value is DBNull.
            targetValue.OperandType = FormulaOperandType.Integer;
            context.ValueStack.Push(targetValue);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // The result is always typed Integer, matching the operand type set in DataEvaluate.
            TrackCopyHelper1(context, FormulaOperandType.Integer);
        }
        #endregion

        #region private methods

        #endregion
    }
}
