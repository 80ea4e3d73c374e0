/*
 * Operator node for the Null operator code. Reading it consumes no bytes beyond the code, and
 * writing emits the shared operator tag followed by that code, so a formula containing it
 * round-trips unchanged.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  #region

  using System.IO;

  #endregion

  /// <summary>
  /// The operator of code 0, standing for no operator: it leaves every stack as it is.
  /// </summary>
  internal class NullOperatorNode : OperatorNode
  {
    #region Constructors

    internal NullOperatorNode()
    {
    }

    #endregion

    #region Methods

    internal static NullOperatorNode CreateNode(BinaryReader reader)
    {
      return new NullOperatorNode();
    }

    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);
      writer.Write((uint)FormulaOperatorType.Null);
    }

    /// <summary>
    /// Pushing and popping nothing keeps the text, value and formula stacks balanced for the nodes
    /// around it.
    /// </summary>
    internal override void ToText(FormulaContext context)
    {
    }

    internal override void DataEvaluate(FormulaContext context)
    {
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
    }

    #endregion
  }
}
