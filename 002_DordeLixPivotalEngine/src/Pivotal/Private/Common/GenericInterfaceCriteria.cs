using System;
using System.Linq;

namespace Pivotal.Private.Common
{
    /// <summary>Names a generic interface definition and the exact type arguments looked for.</summary>
    internal class GenericInterfaceCriteria
    {
        public Type InterfaceType { get; set; }

        public Type[] GenericParamTypes { get; set; }
    }

    internal static class GenericInterfaceExtensions
    {
        /// <summary>Returns the constructed interface the type implements that matches the criteria, or null.</summary>
        internal static Type FindGenericInterface(this Type type, GenericInterfaceCriteria criteria)
        {
            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType &&
                i.GetGenericTypeDefinition() == criteria.InterfaceType &&
                i.GetGenericArguments().SequenceEqual(criteria.GenericParamTypes));
        }
    }
}
