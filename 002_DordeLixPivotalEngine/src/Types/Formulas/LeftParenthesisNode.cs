/*
 * Marks an opening parenthesis among formula nodes and carries no data of its own.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node of left parenthesis ("(")
    /// </summary>
    internal class LeftParenthesisNode : MarkerNode
    {
        internal LeftParenthesisNode()
            : base(FormulaNodeType.LeftParenthesis)
        {
        }

        internal static LeftParenthesisNode CreateNode(BinaryReader reader)
        {
            // Nothing is read, so the reader position stays where it was.
            return new LeftParenthesisNode();
        }
    }
}
