namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node for DropDownChoice
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class DropDownChoiceNode : UnsupportedNode
    {
        internal DropDownChoiceNode()
            : base(FormulaNodeType.DropDownChoice)
        {
        }

        internal static DropDownChoiceNode CreateNode(BinaryReader reader)
        {
            throw Unsupported(FormulaNodeType.DropDownChoice);
        }
    }
}
