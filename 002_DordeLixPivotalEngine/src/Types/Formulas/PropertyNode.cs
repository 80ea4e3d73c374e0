namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  /// <summary>
  /// Not implemented here.
  /// </summary>
  internal class PropertyNode : FormulaNode
  {
  }
}
