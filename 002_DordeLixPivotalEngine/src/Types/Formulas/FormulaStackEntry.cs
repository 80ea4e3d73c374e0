using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{

    /// <summary>
    /// It starts with an empty node list and NoType, so an entry is usable before any node is added
    /// or its result type is known.
    /// </summary>
    internal class FormulaStackEntry
    {
        internal FormulaStackEntry()
        {
            FormulaNodes = new List<FormulaNode>();
            ResultType = FormulaOperandType.NoType;
        }

        internal List<FormulaNode> FormulaNodes { get; private set; }

        internal FormulaOperandType ResultType { get; set; }

        // Whether the Boolean result is the Boolean kind of the value it came from.
        internal bool BooleanType { get; set; }

    }
}
