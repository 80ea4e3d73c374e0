/*
 * Formula node for a property that cannot be loaded: reading one from a binary stream always
 * throws.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  using System.IO;

  internal class PropertyNode : UnsupportedNode
  {
    internal PropertyNode()
      : base(FormulaNodeType.Property)
    {
    }

    internal static PropertyNode CreateNode(BinaryReader reader)
    {
      throw Unsupported(FormulaNodeType.Property);
    }
  }
}
