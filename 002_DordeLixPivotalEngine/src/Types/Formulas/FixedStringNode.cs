namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System;
  using System.IO;

  #endregion

  /// <summary>
  /// Literal text stored under the FixedString tag; its payload, text and value are those of
  /// StringNode.
  /// </summary>
  internal class FixedStringNode : StringNode
  {
    #region Methods

    internal static new FixedStringNode CreateNode(BinaryReader reader)
    {
      return new FixedStringNode { String = StringNode.CreateNode(reader).String };
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.FixedString);
      writer.Write(String.ToCharArray());
      writer.Write((Int16)0);
      writer.Write((Int16)0);
    }

    #endregion
  }
}
