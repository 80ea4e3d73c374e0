namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  using System.IO;

  /// <summary>
  /// Base for operators written after their operand; stored as its own tag followed by the
  /// operator id, as UnaryPrefixOperatorNode is.
  /// </summary>
  internal abstract class UnaryPostfixOperatorNode : FormulaNode
  {
    #region Static Methods
    internal static UnaryPostfixOperatorNode CreateNode(BinaryReader reader)
    {
      // The next uint selects the operator factory by index; a factory whose node is not a
      // postfix operator fails the cast.
      FormulaOperatorType operatorId = (FormulaOperatorType)reader.ReadUInt32();

      return (UnaryPostfixOperatorNode)FormulaNodeDelegates.CreateOperator[(int)operatorId].Invoke(reader);
    }
    #endregion
  }
}
