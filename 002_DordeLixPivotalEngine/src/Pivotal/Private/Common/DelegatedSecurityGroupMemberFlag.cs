/*
 * Three-state membership flag, where Unknown is zero and so is what an unset field holds.
 */
namespace Pivotal.Private.Common
{
    internal enum DelegatedSecurityGroupMemberFlag
    {
        Unknown,
        Member,
        NotMember
    }
}
