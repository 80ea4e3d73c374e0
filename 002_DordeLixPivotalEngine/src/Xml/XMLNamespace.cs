/*
 * XML namespace choices; None is zero, and LifecycleServer60 is fixed at 8 rather than following
 * on as 1.
 */
namespace DordeLix.Pivotal.Engine.Xml
{
    public enum XmlNamespace
    {
        None,
        LifecycleServer60 = 8
    }
}
