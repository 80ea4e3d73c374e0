namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Sum(table, column, value): the function of code 1, the same related-record total as
    /// SQLSum under its own code and name.
    /// </summary>
    internal class SumFunctionNode : SqlSumFunctionNode
    {
        internal SumFunctionNode() : base() { }

        internal static new SumFunctionNode CreateNode(BinaryReader reader)
        {
            return new SumFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            writer.Write((uint)FormulaNodeType.Function);
            writer.Write((uint)FormulaFunctionType.Sum);
        }

        internal override void ToText(FormulaContext context)
        {
            base.ToText(context);
            context.TextStack.Push("Sum" + context.TextStack.Pop().Substring("SQLSum".Length));
        }
    }
}
