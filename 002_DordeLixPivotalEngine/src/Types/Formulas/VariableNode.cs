/*
 * Formula node for a variable that cannot be loaded: reading one from a binary stream always
 * throws.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  using System.IO;

  internal class VariableNode : UnsupportedNode
  {
    internal VariableNode()
      : base(FormulaNodeType.Variable)
    {
    }

    internal static VariableNode CreateNode(BinaryReader reader)
    {
      throw Unsupported(FormulaNodeType.Variable);
    }
  }
}
