/*
 * Public graph type and axis aggregation enums, mirrored by internal types nested in Enums that
 * have the same names and numbers. Between a public type and its internal twin, a numeric cast
 * maps each member to its namesake only while the numbers stay identical.
 */
namespace DordeLix.Pivotal.Engine.Types.Graphs
{
    public enum GraphType
    {
        Pie = 0,
        Bar = 1,
        Funnel = 2,
        Line = 3,
        Column = 4,
        Doughnut = 5,
        Point = 6,
        Pyramid = 7
    }

    public enum XAxisAggregationType
    {
        None = 0,
        Month = 1,
        Quarter = 2,
        Year = 3
    }

    public enum YAxisAggregationType
    {
        None = 0,
        Sum = 1,
        Count = 2
    }

    /// <summary>
    /// The codes stored in the Graph table's XAggr, YAggr and Graph_Type columns.
    /// </summary>
    internal static class Enums
    {
        internal enum GraphXAxisAggregationType
        {
            None = 0,
            Month = 1,
            Quarter = 2,
            Year = 3
        }

        internal enum GraphYAxisAggregationType
        {
            None = 0,
            Sum = 1,
            Count = 2
        }

        /// <summary>
        /// Inside Enums, an unqualified GraphType means this nested type, not the public one above.
        /// </summary>
        internal enum GraphType
        {
            Pie = 0,
            Bar = 1,
            Funnel = 2,
            Line = 3,
            Column = 4,
            Doughnut = 5,
            Point = 6,
            Pyramid = 7
        }
    }
}
