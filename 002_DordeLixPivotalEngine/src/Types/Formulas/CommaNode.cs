namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node for commas
    /// </summary>
    internal class CommaNode : FormulaNode
    {
    }
}
