namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node for range column reference node
    /// </summary>
    /// <remarks>
    /// This formula node is not used.
    /// </remarks>
    internal class RangeColumnRefNode : UnsupportedNode
    {
        internal RangeColumnRefNode()
            : base(FormulaNodeType.RangeColumnRef)
        {
        }

        internal static RangeColumnRefNode CreateNode(BinaryReader reader)
        {
            throw Unsupported(FormulaNodeType.RangeColumnRef);
        }
    }
}
