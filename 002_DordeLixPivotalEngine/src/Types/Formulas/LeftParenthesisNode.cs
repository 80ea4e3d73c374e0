namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node of left parenthesis ("(")
    /// </summary>
    internal class LeftParenthesisNode : FormulaNode
    {
    }
}
