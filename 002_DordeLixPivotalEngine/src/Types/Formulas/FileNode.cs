namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node of file values
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class FileNode : FormulaNode
    {
    }
}
