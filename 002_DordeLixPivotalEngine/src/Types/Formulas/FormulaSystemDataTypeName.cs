namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Full names of the CLR types operand values take; constants so that they can be case labels.
    /// </summary>
    internal static class FormulaSystemDataTypeName
    {
        internal const string String = "System.String";
        internal const string DateTime = "System.DateTime";
        internal const string Double = "System.Double";
        internal const string Int32 = "System.Int32";
    }
}
