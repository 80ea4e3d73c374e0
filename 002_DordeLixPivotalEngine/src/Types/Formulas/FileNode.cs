namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.IO;

    /// <summary>
    /// Formula Node of file values
    /// </summary>
    /// <remarks>
    /// This formula node is currently not used.
    /// </remarks>
    internal class FileNode : UnsupportedNode
    {
        internal FileNode()
            : base(FormulaNodeType.File)
        {
        }

        internal static FileNode CreateNode(BinaryReader reader)
        {
            throw Unsupported(FormulaNodeType.File);
        }
    }
}
