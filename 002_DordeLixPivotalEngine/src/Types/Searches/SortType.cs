/*
 * Sort directions; None is zero, so an unset value reads as None.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    public enum SortType
    {
        None,
        Ascending,
        Descending
    }
}
