/*
 * Implements the Null() formula function: it writes its function code after the base output,
 * renders as the text Null(), and on evaluation pushes a DBNull operand typed Null onto the value
 * stack.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.IO;

    /// <summary>
    /// Null(): the function of code 0, an empty value of operand type Null, as NullNode gives.
    /// </summary>
    internal class NullFunctionNode : FunctionNode
    {
        internal NullFunctionNode() { }

        /// <summary>
        /// No operand bytes follow the function code, so the reader is left where it stands.
        /// </summary>
        internal static new NullFunctionNode CreateNode(BinaryReader reader)
        {
            return new NullFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            // The base output must come first so the function code follows it in the stream.
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.Null);
        }

        internal override void ToText(FormulaContext context)
        {
            context.TextStack.Push("Null()");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand value = new FormulaOperand();
            value.Value = DBNull.Value;
            value.OperandType = FormulaOperandType.Null;
            context.ValueStack.Push(value);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // Tracks the result as a Null-typed value.
            TrackCopyHelper(context, FormulaOperandType.Null);
        }
    }
}
