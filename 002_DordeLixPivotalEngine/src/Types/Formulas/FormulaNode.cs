/*
 * Base class for the nodes of a compiled formula, which are kept in postfix order. Each node
 * serialises itself, renders text onto the context's TextStack and evaluates onto its ValueStack.
 * During augmentation, a node merges the FormulaStack entries of its operands into one. The
 * TrackCopyHelper methods pop one entry per operand, join their node lists left to right and
 * append the node itself, so one entry is left that replays the whole subexpression. The tracking
 * hooks do nothing unless a subclass overrides them.
 */
using System.Collections.Generic;
using System.IO;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal abstract class FormulaNode
    {
        internal abstract void Write(BinaryWriter writer);
        internal abstract void ToText(FormulaContext context);
        internal abstract void DataEvaluate(FormulaContext context);
        internal abstract void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode);

        internal virtual void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
        }

        internal virtual void TrackTestDependents(FormulaContext context, Table targetTable,
            ISet<Column> sourceColumns)
        {
        }

        /// <summary>
        /// Leaf case: starts a new entry that holds only this node.
        /// </summary>
        protected void TrackCopyHelper(FormulaContext context, FormulaOperandType resultType)
        {
            FormulaStackEntry formulaStackEntry = new FormulaStackEntry();
            formulaStackEntry.FormulaNodes.Add(this);
            formulaStackEntry.ResultType = resultType;

            context.FormulaStack.Push(formulaStackEntry);
        }

        /// <summary>
        /// One operand: its entry is replaced by a copy with this node appended.
        /// </summary>
        protected void TrackCopyHelper1(FormulaContext context, FormulaOperandType resultType)
        {
            FormulaStackEntry formulaStackEntry1 = context.FormulaStack.Pop();

            FormulaStackEntry formulaStackEntry = new FormulaStackEntry();
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry1.FormulaNodes);
            formulaStackEntry.FormulaNodes.Add(this);
            formulaStackEntry.ResultType = resultType;

            context.FormulaStack.Push(formulaStackEntry);
        }

        /// <summary>
        /// The right operand's entry is on top, so it is popped first. For a + b, the entries [a]
        /// and [b] become [a, b, +].
        /// </summary>
        protected void TrackCopyHelper2(FormulaContext context, FormulaOperandType resultType)
        {
            FormulaStackEntry formulaStackEntry2 = context.FormulaStack.Pop();
            FormulaStackEntry formulaStackEntry1 = context.FormulaStack.Pop();

            FormulaStackEntry formulaStackEntry = new FormulaStackEntry();
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry1.FormulaNodes);
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry2.FormulaNodes);
            formulaStackEntry.FormulaNodes.Add(this);
            formulaStackEntry.ResultType = resultType;

            context.FormulaStack.Push(formulaStackEntry);
        }

        /// <summary>
        /// Three operands are popped right to left and rejoined left to right before this node.
        /// </summary>
        protected void TrackCopyHelper3(FormulaContext context, FormulaOperandType resultType)
        {
            FormulaStackEntry formulaStackEntry3 = context.FormulaStack.Pop();
            FormulaStackEntry formulaStackEntry2 = context.FormulaStack.Pop();
            FormulaStackEntry formulaStackEntry1 = context.FormulaStack.Pop();

            FormulaStackEntry formulaStackEntry = new FormulaStackEntry();
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry1.FormulaNodes);
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry2.FormulaNodes);
            formulaStackEntry.FormulaNodes.AddRange(formulaStackEntry3.FormulaNodes);
            formulaStackEntry.FormulaNodes.Add(this);
            formulaStackEntry.ResultType = resultType;

            context.FormulaStack.Push(formulaStackEntry);
        }

        /// <summary>
        /// Maps a column's database table to the name of its table in the data set: the template
        /// name for the primary section, or a secondary section's name otherwise. Returns null when
        /// the template has no section on that table.
        /// </summary>
        protected static string GetDataTableName(DataTemplates.DataTemplate dataTemplate, Column column)
        {
            if (dataTemplate.PrimaryDataSection.Table.Name == column.Table.Name)
            {
                return dataTemplate.Name;
            }

            foreach (DataSection dataSection in dataTemplate.SecondaryDataSections)
            {
                if (dataSection.Table.Name == column.Table.Name)
                {
                    return dataSection.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the formula of a computed column that this node reads, on a stack of its own so
        /// that the entries of the formula being augmented stay as they are.
        /// </summary>
        protected static void CompileComputationFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, string columnName, string shortName, BaseType baseType, Formula formula)
        {
            Stack<FormulaStackEntry> formulaStack = context.FormulaStack;
            context.FormulaStack = new Stack<FormulaStackEntry>(16);
            try
            {
                formulaTracker.AddFormula(formula.FormulaNodes, dataTableName, columnName, shortName, baseType, context);
            }
            finally
            {
                // Restored in finally, so an exception from AddFormula still leaves the outer
                // stack in place.
                context.FormulaStack = formulaStack;
            }
        }

        protected FormulaNode()
        {
        }

        protected static readonly byte[] s_zeroId = new byte[8];
    }
}
