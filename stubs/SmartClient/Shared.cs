// Stands in for the smart-client shell's framework: environment settings, file paths, string helpers and the client service locator.
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Practices.CompositeUI;

namespace DordeLix.Shared
{
    public interface IEnvSection
    {
        string GetPropertyIf(string name, string defaultValue);
    }

    // The environment of the running thread: an XML settings document read by section path.
    public class IafEnvironment
    {
        private readonly XmlDocument _document;

        public IafEnvironment(XmlDocument document) { _document = document; }

        public IEnvSection GetSectionIf(string path)
        {
            XmlElement element = _document?.DocumentElement?.SelectSingleNode(path) as XmlElement;
            return element == null ? null : new EnvSection(element);
        }

        private class EnvSection : IEnvSection
        {
            private readonly XmlElement _element;
            public EnvSection(XmlElement element) { _element = element; }

            // "@name" reads an attribute, any other name a child element's text.
            public string GetPropertyIf(string name, string defaultValue)
            {
                XmlNode node = _element.SelectSingleNode(name);
                return node == null ? defaultValue : (node is XmlAttribute a ? a.Value : node.InnerText);
            }
        }
    }

    public static class IafMgr
    {
        // The shell is given no settings document.
        public static IafEnvironment ThreadEnvironment { get; } = new IafEnvironment(null);
    }

    public static class IosFile
    {
        public static string ToLocalPath(string uri) => new Uri(uri).LocalPath;
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}

namespace DordeLix.Iaf.SmartClient.Framework.WorkItems
{
    // Services of the client reached from code that holds no work item.
    public class ClientAPIService
    {
        private readonly WorkItem _workItem;
        public ClientAPIService(WorkItem workItem) { _workItem = workItem; }
        public T GetService<T>() => _workItem.Services.Get<T>();
    }

    public static class ClientContext
    {
        public static ClientAPIService ClientAPIService { get; set; }
    }
}
