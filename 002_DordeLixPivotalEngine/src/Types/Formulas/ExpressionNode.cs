/*
 * Formula node for an expression that cannot be loaded: reading one from a binary stream always
 * throws.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  using System.IO;

  internal class ExpressionNode : UnsupportedNode
  {
    internal ExpressionNode()
      : base(FormulaNodeType.Expression)
    {
    }

    internal static ExpressionNode CreateNode(BinaryReader reader)
    {
      throw Unsupported(FormulaNodeType.Expression);
    }
  }
}
