/*
 * Base class for operator nodes. The reader picks the concrete operator by its code through a
 * delegate table. Subclasses write the Operator tag through base.Write before their own code, and
 * binary operators share one helper for formula-stack tracking.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System.IO;

  #endregion

  internal abstract class OperatorNode : FormulaNode
  {
    #region Constructors

    internal OperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static OperatorNode CreateNode(BinaryReader reader)
    {
      // The Operator tag has already been consumed at this point; only the operator code follows,
      // and it is used directly as the table index.
      var operatorType = (FormulaOperatorType)reader.ReadUInt32();
      return (OperatorNode)FormulaNodeDelegates.CreateOperator[(int)operatorType](reader);
    }

    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Operator);
    }

    protected void BinaryOperatorTrackCopyHelper(FormulaContext context, FormulaOperatorType operatorType)
    {
      // We'll need to check the types of both operands
      FormulaStackEntry operand = context.FormulaStack.Pop();
      FormulaStackEntry operand2 = context.FormulaStack.Pop();

      // The result type of the merged entry comes from the coercion table for this operator and
      // the two operand result types, left first.
      BinaryOperandCoercion coercions = FormulaOperandCoercions.GetBinaryOperandCoercion(operatorType, operand2.ResultType, operand.ResultType);

      // Now copy the two bits into the return value
      var entry = new FormulaStackEntry();
      // Left nodes, then right nodes, then this operator keep postfix order: for a And b the entry
      // holds [a, b, And].
      entry.FormulaNodes.AddRange(operand2.FormulaNodes);
      entry.FormulaNodes.AddRange(operand.FormulaNodes);
      entry.FormulaNodes.Add(this);
      entry.ResultType = coercions.ResultType;

      // Push the operands back on the stack
      context.FormulaStack.Push(entry);
    }

    #endregion
  }
}
