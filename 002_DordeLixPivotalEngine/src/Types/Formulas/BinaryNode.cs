namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node of binary values
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class BinaryNode : UnsupportedNode
    {
        internal BinaryNode()
            : base(FormulaNodeType.Binary)
        {
        }

        internal static BinaryNode CreateNode(BinaryReader reader)
        {
            throw Unsupported(FormulaNodeType.Binary);
        }
    }
}
