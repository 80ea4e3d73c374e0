namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node of binary values
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class BinaryNode : FormulaNode
    {
    }
}
