/*
 * Alignment, foreign key delete action and table type codes; Table's helpers add one to a raw
 * code, so raw zero maps to TableType.Table.
 */
namespace DordeLix.Pivotal.Engine.Types.Database
{
    public enum Alignment
    {
        Left = 0,
        Right = 1,
        Centre = 2
    }

    public enum ForeignKeyDeleteAction
    {
        Unspecified = 0,
        Cascade = 1,
        SetNull = 2,
        Restrict = 3,
        JointCascade = 4
    }

    public enum TableType
    {
        None = 0,
        Table = 1,
        SystemView = 2,
        ReadOnlyView = 3
    }
}
