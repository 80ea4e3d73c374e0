namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.Globalization;
    using System.IO;
    using global::Pivotal.Core;

    /// <summary>
    /// Base for node types that a compiled formula does not hold and whose stream layout is not
    /// known; like the workflow reader, anything that meets one refuses it rather than misread the
    /// stream.
    /// </summary>
    internal abstract class UnsupportedNode : FormulaNode
    {
        private readonly FormulaNodeType m_nodeType;

        protected UnsupportedNode(FormulaNodeType nodeType)
        {
            m_nodeType = nodeType;
        }

        protected static NotSupportedException Unsupported(FormulaNodeType nodeType)
        {
            return new NotSupportedException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedNodeType, nodeType));
        }

        internal override void Write(BinaryWriter writer)
        {
            throw Unsupported(m_nodeType);
        }

        internal override void ToText(FormulaContext context)
        {
            throw Unsupported(m_nodeType);
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            throw Unsupported(m_nodeType);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            throw Unsupported(m_nodeType);
        }
    }
}
