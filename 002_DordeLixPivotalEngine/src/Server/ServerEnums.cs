/*
 * A public DBMS kind and an internal schema kind, each with None at zero.
 */
namespace DordeLix.Pivotal.Engine.Server
{
    public enum DbmsType
    {
        None = 0,
        SqlServer = 1,
        Oracle = 2
    }

    internal enum SchemaType
    {
        None = 0,
        User = 1,
        System = 2
    }
}
