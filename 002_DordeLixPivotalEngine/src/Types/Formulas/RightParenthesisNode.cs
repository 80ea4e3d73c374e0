/*
 * Marks a closing parenthesis among formula nodes and holds no data beyond its node type.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node of right parenthesis (")")
    /// </summary>
    internal class RightParenthesisNode : MarkerNode
    {
        internal RightParenthesisNode()
            : base(FormulaNodeType.RightParenthesis)
        {
        }

        internal static RightParenthesisNode CreateNode(BinaryReader reader)
        {
            // The reader is left untouched, since this node stores nothing to read.
            return new RightParenthesisNode();
        }
    }
}
