/*
 * Direction enums for retrieval and sorting; the zero members, Unspecified and Unsorted, are the
 * defaults.
 */
namespace DordeLix.Pivotal.Engine.DataServices
{
    public enum RetrievalDirection
    {
        Unspecified = 0,
        Preceding = 1,
        Succeeding = 2
    }

    public enum SortDirection
    {
        Unsorted = 0,
        Ascending = 1,
        Descending = 2
    }
}
