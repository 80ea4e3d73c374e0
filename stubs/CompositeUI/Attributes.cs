// Stands in for Microsoft's Composite UI Application Block: the attributes read by build-up and module loading.
using System;

namespace Microsoft.Practices.CompositeUI
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public class ServiceDependencyAttribute : Attribute
    {
        public Type Type { get; set; }
        public bool Required { get; set; } = true;
    }

    // Marks a class that module loading registers in the root work item's services.
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public ServiceAttribute() { }
        public ServiceAttribute(Type registerAs) { RegisterAs = registerAs; }
        public Type RegisterAs { get; }
    }
}

namespace Microsoft.Practices.CompositeUI.SmartParts
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SmartPartAttribute : Attribute { }
}
