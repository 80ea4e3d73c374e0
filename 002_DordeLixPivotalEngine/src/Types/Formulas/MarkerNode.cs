namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Base for the parser's token nodes: the stream holds the tag alone, and the node renders,
    /// evaluates and tracks nothing, like ForeignKeyColumnRef2Node.
    /// </summary>
    internal abstract class MarkerNode : FormulaNode
    {
        private readonly FormulaNodeType m_nodeType;

        protected MarkerNode(FormulaNodeType nodeType)
        {
            m_nodeType = nodeType;
        }

        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)m_nodeType);
        }

        internal override void ToText(FormulaContext context)
        {
        }

        internal override void DataEvaluate(FormulaContext context)
        {
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
        }
    }
}
