/*
 * Group membership states and security kinds; zero gives Unknown and Intranet as defaults.
 */
namespace DordeLix.Pivotal.Engine.SecurityServices
{
    public enum GroupMember
    {
        Unknown = 0,
        Member = 1,
        NotMember = 2
    }

    public enum SecurityType
    {
        Intranet = 0,
        Extranet = 1
    }
}
