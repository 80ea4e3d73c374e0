/*
 * Formula node for a null literal: it writes only its type tag, reads nothing back, renders as
 * "Null", and evaluates to DBNull typed as Null.
 */
using System;
using System.IO;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class NullNode : FormulaNode
    {
        internal NullNode()
        {
        }

        /// <summary>
        /// The node has no payload, so nothing is read from the reader.
        /// </summary>
        internal static NullNode CreateNode(BinaryReader reader)
        {
            return new NullNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.Null);
        }

        internal override void ToText(FormulaContext context)
        {
            context.TextStack.Push("Null");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand value = new FormulaOperand();
            value.Value = DBNull.Value;
            value.OperandType = FormulaOperandType.Null;;
            context.ValueStack.Push(value);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, 
            FormulaColumn formulaColumn, bool isLastNode)
        {
            // Pushes a leaf entry typed Null onto the formula stack being augmented.
            TrackCopyHelper(context, FormulaOperandType.Null);
        }
    }
}
