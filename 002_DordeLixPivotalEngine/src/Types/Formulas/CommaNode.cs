/*
 * Marks a comma among formula nodes and carries no data of its own.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node for commas
    /// </summary>
    internal class CommaNode : MarkerNode
    {
        internal CommaNode()
            : base(FormulaNodeType.Comma)
        {
        }

        internal static CommaNode CreateNode(BinaryReader reader)
        {
            // No bytes are read for a comma.
            return new CommaNode();
        }
    }
}
