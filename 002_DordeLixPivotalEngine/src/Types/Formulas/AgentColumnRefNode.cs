/*
 * Formula node for an agent column reference that cannot be loaded: reading one from a binary
 * stream always throws.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  using System.IO;

  internal class AgentColumnRefNode : UnsupportedNode
  {
    internal AgentColumnRefNode()
      : base(FormulaNodeType.AgentColumnRef)
    {
    }

    internal static AgentColumnRefNode CreateNode(BinaryReader reader)
    {
      throw Unsupported(FormulaNodeType.AgentColumnRef);
    }
  }
}
