/*
 * Holds the portal pages of a user profile and writes them out as XML for the legacy writer. Pages
 * enter only through the internal Add. The explicit WriteXml walks the collection in enumeration
 * order and emits one portalPage element per page, with the same child elements a single
 * PortalPage writes. Any other XmlWriter type is rejected with an ArgumentException.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Private.Common;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Types.Database;
using System.Xml.Schema;
using System.Xml;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Portal
{
    /// <summary>
    /// Represents the collection of portal pages available from within an Object Model.
    /// </summary>
    /// <remarks>
    /// This type has no public constructor. Obtain it from the user profile instead.
    /// For example,
    /// <code>
    ///   UserProfile profile = session.OpenProfile(BOR.GLOBAL_USER_PROFILE);
    ///   PortalPageCollection pp = profile.PortalPages;
    /// </code>
    /// returns a list of the portal pages meta data.
    /// </remarks>
    [Serializable]
    [XmlRoot(ElementName = "portalPages", Namespace = "")]
    public sealed class PortalPageCollection : MetadataCollectionBase<PortalPage>, IXmlSerializable
    {
        internal PortalPageCollection()
        {
        }

        /// <summary>
        /// Passes the page straight to the base collection's AddItem, so only engine code can fill
        /// the collection.
        /// </summary>
        internal void Add(PortalPage item)
        {
            AddItem(item);
        }

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            Xml.LegacyXmlWriter legacyWriter = writer as Xml.LegacyXmlWriter;
            if (legacyWriter != null)
            {
                // A LegacyXmlWriter aimed at any namespace other than LifecycleServer60 gets no
                // output at all, and no exception.
                if (legacyWriter.TargetNamespace == Xml.XmlNamespace.LifecycleServer60)
                {
                    // An empty collection writes no portalPage elements here.
                    foreach (PortalPage portalpage in this)
                    {
                        writer.WriteStartElement("portalPage");
                        writer.WriteElementString("portalPageId", portalpage.Id.ToString("X"));
                        writer.WriteElementString("portalPageName", portalpage.Name);
                        writer.WriteElementString("portalPageDisplayName", portalpage.DisplayName);
                        writer.WriteElementString("portalAddress", portalpage.Address);
                        // The flag is written as 1 or 0, not as true or false.
                        writer.WriteElementString("portalPathIsAbsolute", portalpage.IsPathAbsolute ? "1" : "0");
                        writer.WriteElementString("portalPageContent", portalpage.Content);
                        // A page with no task pad still gets an empty portalPageTaskPad element,
                        // so each record keeps the same seven children.
                        writer.WriteElementString("portalPageTaskPad", portalpage.TaskPadId == null ? "" : portalpage.TaskPadId.ToString("X"));
                        writer.WriteEndElement();
                        // Flushing after each page hands every finished record to the underlying
                        // output as soon as it is written.
                        writer.Flush();
                    }
                }
            }
            else
            {
                // Reached for any writer that is not a LegacyXmlWriter.
                throw new ArgumentException(CoreResource.UnsupportedXmlWriter, "writer");
            }
        }
    }
}
