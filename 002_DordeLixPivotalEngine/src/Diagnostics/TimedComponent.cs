/*
 * Ten named components numbered zero through nine; Client, at zero, is the default value.
 */
namespace DordeLix.Pivotal.Engine.Diagnostics
{
    public enum TimedComponent
    {
        Client = 0,
        ClientTask = 1,
        ServerProxy = 2,
        Network = 3,
        WebServer = 4,
        ComPlus = 5,
        MiddleTier = 6,
        ServerTask = 7,
        Database = 8,
        ActiveNotification = 9
    }
}
