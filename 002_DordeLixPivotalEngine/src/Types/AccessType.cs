/*
 * Four access levels with Private as the zero default; PublicRead is numbered last, at 3.
 */
namespace DordeLix.Pivotal.Engine.Types
{
    public enum AccessType
    {
        Private = 0,
        PublicReadWrite = 1,
        Hidden = 2,
        PublicRead = 3
    }
}
