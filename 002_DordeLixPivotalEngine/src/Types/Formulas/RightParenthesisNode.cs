namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node of right parenthesis (")")
    /// </summary>
    internal class RightParenthesisNode : FormulaNode
    {
    }
}
