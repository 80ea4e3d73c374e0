namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.Collections.Generic;

    /// <summary>
    /// A hint that whoever augments a formula may push for the next lookup node that generates a
    /// tracking column; the TrackColumnNode made for that column carries it.
    /// </summary>
    internal class FormulaHintColumn
    {
        internal FormulaHintColumn(object formulaHint)
        {
            FormulaHint = formulaHint;
        }

        internal object FormulaHint { get; private set; }
    }

    /// <summary>
    /// Hints pushed for the lookup nodes; a node finding none pushed gets an empty hint, as it
    /// does on the client, where nobody pushes hints.
    /// </summary>
    internal class FormulaHintColumnStack : Stack<FormulaHintColumn>
    {
        internal new FormulaHintColumn Pop()
        {
            return Count > 0 ? base.Pop() : new FormulaHintColumn(null);
        }
    }
}
