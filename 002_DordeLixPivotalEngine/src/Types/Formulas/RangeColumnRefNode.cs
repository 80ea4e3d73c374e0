namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node for range column reference node
    /// </summary>
    /// <remarks>
    /// This formula node is not used.
    /// </remarks>
    internal class RangeColumnRefNode : FormulaNode
    {
    }
}
