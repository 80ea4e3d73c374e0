/*
 * Tags a class with a provider name and a method name, both stored as given and exposed read-only;
 * the tag can be applied once per class and is not inherited by subclasses.
 */
using System;

namespace DordeLix.Pivotal.Engine.Server
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class AuthenticationProviderAttribute : Attribute
    {
        private readonly string m_providerName;
        private readonly string m_methodName;

        
        public AuthenticationProviderAttribute(string providerName, string methodName)
        {
            m_providerName = providerName;
            m_methodName = methodName;
        }

        
        public string ProviderName => m_providerName;

        
        public string MethodName => m_methodName;
    }
}
