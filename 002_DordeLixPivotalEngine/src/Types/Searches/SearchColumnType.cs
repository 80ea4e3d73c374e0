/*
 * Column visibility choices for a search; DataSetOnly is zero, so an unset value reads as
 * DataSetOnly.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    public enum SearchColumnType
    {
        DataSetOnly,
        Invisible,
        Visible
    }
}
