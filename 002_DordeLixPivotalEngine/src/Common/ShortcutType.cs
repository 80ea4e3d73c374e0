/*
 * Two shortcut kinds; Pivotal is zero, so it is the default.
 */
namespace DordeLix.Pivotal.Engine.Common
{
    internal enum ShortcutType
    {
        Pivotal = 0,
        Internet = 1
    }
}
