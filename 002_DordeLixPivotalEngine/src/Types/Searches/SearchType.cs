/*
 * Kinds of search; Normal is zero, so an unset value reads as Normal.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    public enum SearchType
    {
        Normal,
        Quick,
        FullText
    }
}
