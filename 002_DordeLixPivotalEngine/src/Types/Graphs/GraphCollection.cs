/*
 * Holds Graph definitions in the shared metadata collection base; only engine code can fill it,
 * through Add. Its only output path is legacy XML, written as a sequence of graph elements, one
 * per item. That output is produced only for a LegacyXmlWriter targeting LifecycleServer60,
 * matching the rule Graph follows when written on its own.
 */
using DordeLix.Pivotal.Engine.Xml;
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
namespace DordeLix.Pivotal.Engine.Types.Graphs
{
    /// <summary>
    /// Represents a collection of graphs defined in Lifecycle Builder.
    /// </summary>
    [XmlRoot("graphs", Namespace = "")]
    [Serializable]
    public sealed class GraphCollection :
        MetadataCollectionBase<Graph>,
        IXmlSerializable
    {
        #region constructors/destructors

        internal GraphCollection() : base()
        {
        }

        #endregion

        #region public methods

        internal void Add(Graph item)
        {
            // Storage and lookup rules, such as how duplicates are handled, come from the base
            // class's AddItem.
            AddItem(item);
        }
        #endregion

        #region IXmlSerializable interface implementation

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Non-legacy writers throw, and a legacy writer aimed at another namespace gets no
            // output.
            LegacyXmlWriter lxw = writer as LegacyXmlWriter;
            if (lxw != null)
            {
                // all LXW's target a namespace ... we can only deal with
                // LS6 right now
                if (lxw.TargetNamespace == XmlNamespace.LifecycleServer60)
                {
                    // Each graph is wrapped in its own graph element. Every graph resolves its
                    // column names while being written, so all of their base tables' metadata must
                    // be reachable.
                    foreach (var item in this)
                    {
                        writer.WriteStartElement("graph");
                        writer.WriteElementString("graphId", item.Id.ToString("X"));
                        writer.WriteElementString("graphName", item.Name);
                        writer.WriteElementString("graphTitle", item.Title);
                        writer.WriteElementString("graphType", ((int)item.TypeOfGraph).ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString("tableId", item.BaseTable.ToString("X"));

                        writer.WriteStartElement("xAxis");
                        writer.WriteElementString("axisLabel", item.XLabel);
                        writer.WriteElementString("fieldId", item.XAxisColumn.ToString("X"));
                        writer.WriteElementString("fieldName", item.XAxisColumnName);
                        writer.WriteElementString("aggregationType", ((int)item.XAxisAggregation).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        writer.WriteStartElement("yAxis");
                        writer.WriteElementString("axisLabel", item.YLabel);
                        writer.WriteElementString("fieldId", item.YAxisColumn.ToString("X"));
                        writer.WriteElementString("fieldName", item.YAxisColumnName);
                        writer.WriteElementString("aggregationType", ((int)item.YAxisAggregation).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                        // Closes the graph element opened at the top of the loop; without it, each
                        // following graph would nest inside the previous one.
                        writer.WriteEndElement();
                        // Flushed after each graph, so graphs written before any later failure
                        // have already reached the underlying writer.
                        writer.Flush();
                    }
                }
            }
            else
            {
                // this is a coding error
                throw new ArgumentException(global::Pivotal.Core.CoreResource.UnsupportedXmlWriter, "writer");
            }
        }

        #endregion
    }
}
