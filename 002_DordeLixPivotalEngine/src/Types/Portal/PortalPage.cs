using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Portal
{
    /// <summary>
    /// This type represents the portal pages in the Object Model. Portal pages are page
    /// templates within Pivotal that allow the user to add the page to the user's own portal.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "portalPage", Namespace = "")]
    public sealed class PortalPage : MetadataBase, IXmlSerializable
    {
        private string m_address;
        private bool m_isPathAbsolute;
        private string m_content;
        private Id m_taskpad;
        private string m_portalPageDisplayName;
        private string m_portalPageStringName;

        // This type is created by the portal page collection - it should not be created 
        // directly by Object Model users.
        internal PortalPage()
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Values are stored as given with no validation. Address, content, taskpad and the names
        /// may be null.
        /// </summary>
        internal PortalPage(Id id, string name, string address, bool pathAbsolute, 
            string content, Id taskpad, string portalPageDisplayName, 
            string portalPageStringName)
        {
            this.Id = id;
            Name = name;
            m_address = address;
            m_isPathAbsolute = pathAbsolute;
            m_content = content;
            m_taskpad = taskpad;
            m_portalPageDisplayName = portalPageDisplayName;
            m_portalPageStringName = portalPageStringName;
        }

        /// <summary>
        /// The effective portal page URL.
        /// </summary>
        public string Address
        {
            get
            {
                return m_address;
            }
        }

        /// <summary>
        /// Specifies whether the URL is absolute, that is, a complete address on the Web or an intranet.
        /// </summary>
        /// <value><see langword="true"/> if the URL is absolute; otherwise, <see langword="false"/>.</value>
        public bool IsPathAbsolute
        {
            get
            {
                return m_isPathAbsolute;
            }
        }

        /// <summary>
        /// The portal page content (for OOTB pages in legacy versions of CRM,
        /// this will contain the ASP page).
        /// </summary>
        public string Content
        {
            get
            {
                return m_content;
            }
        }

        /// <summary>
        /// The unique identifier of the task pad for this portal page.
        /// </summary>
        public Id TaskPadId
        {
            get
            {
                return m_taskpad;
            }
        }

        /// <summary>
        /// Gets the friendly name of the <see cref="PortalPage"/> object.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return GetDisplayString(m_portalPageDisplayName, 
                    m_portalPageStringName);
            }
        }

        // This method applies localization to produce the display name. If there is no 
        // resource availalble (or ever translated), the untranslated display name is used.
        private string GetDisplayString(string untranslatedString, string ldString)
        {
            // return untranslated string if there is no string defined for the field
            if (String.IsNullOrEmpty(ldString))
            {
                return untranslatedString;
            }

            // get the metadata resource bundle
            Localization.ResourceBundle bundle = UserProfile.
                GetMetaItem<Localization.ResourceBundle>("METADATA_PORTALPAGES");

            // return the untranslated display string if there is no localized string
            // for this item
            if (!bundle.HasString(ldString))
            {
                return untranslatedString;
            }

            // return the localized string
            return bundle.GetString(ldString);
        }


        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reading is not supported. Deserializing leaves the object unchanged.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
        }

        /// <summary>
        /// Only LegacyXmlWriter is accepted. With the Lifecycle Server 6.0 namespace, the fields
        /// are written as child elements of the portalPage root, and with any other namespace
        /// nothing is written.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            Xml.LegacyXmlWriter legacyWriter = writer as Xml.LegacyXmlWriter;
            if (legacyWriter != null)
            {
                if (legacyWriter.TargetNamespace == Xml.XmlNamespace.LifecycleServer60)
                {
                    writer.WriteElementString("portalPageId", Id.ToString("X"));
                    writer.WriteElementString("portalPageName", Name);
                    writer.WriteElementString("portalPageDisplayName", DisplayName);
                    writer.WriteElementString("portalAddress", Address);
                    // The legacy format uses "1" and "0" instead of true and false.
                    writer.WriteElementString("portalPathIsAbsolute", IsPathAbsolute ? "1" : "0");
                    writer.WriteElementString("portalPageContent", Content);
                    // A missing taskpad is written as an empty element rather than being omitted.
                    writer.WriteElementString("portalPageTaskPad", TaskPadId == null ? "" : TaskPadId.ToString("X"));
                    writer.Flush();
                }
            }
            else
            {
                throw new ArgumentException(CoreResource.UnsupportedXmlWriter, "writer");
            }
        }
    }
}
