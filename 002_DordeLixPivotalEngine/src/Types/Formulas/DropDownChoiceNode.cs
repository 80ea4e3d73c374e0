namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Formula Node for DropDownChoice
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class DropDownChoiceNode : FormulaNode
    {
    }
}
