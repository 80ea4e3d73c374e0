/*
 * Holds one graph definition: IDs for its table and axis columns, raw label texts with optional
 * localization string names, axis aggregations and a chart type. The internal constructor maps the
 * database's integer codes to the API enums. Unknown aggregation codes fall back to None, but an
 * unknown chart type aborts construction. Title and label properties resolve their text through
 * GetDisplayString on each read, and column names are looked up through the base table's metadata
 * on each read. The graph can be written only through a LegacyXmlWriter that targets
 * LifecycleServer60. Runtime serialization stores the already-translated strings with empty string
 * names, so a deserialized copy shows fixed text.
 */
using DordeLix.Pivotal.Engine.Xml;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
namespace DordeLix.Pivotal.Engine.Types.Graphs
{
    /// <summary>
    /// Represents a graph definition in Lifecycle Builder.
    /// </summary>
    [XmlRoot("Graph", Namespace = "")]
    [Serializable]
    public sealed class Graph : MetadataBase, IXmlSerializable, ISerializable
    {
        #region private fields
        #region settable fields (set in constructor)
        private string m_title;
        private Id m_baseTable;
        private Id m_xAxisColumn;
        private string m_xLabel;
        private Id m_yAxisColumn;
        private string m_yLabel;
        private XAxisAggregationType m_xAggregate;
        private YAxisAggregationType m_yAggregate;
        private GraphType m_type;
        private string m_xLabelStringName;
        private string m_yLabelStringName;
        private string m_titleStringName;
        #endregion

        #endregion

        #region constructors/destructors

        /// <summary>
        /// Always throws, so instances come only from the full internal constructor or from the
        /// deserialization constructor.
        /// </summary>
        internal Graph() : base()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// The three integer parameters are database codes. They are compared against the Enums
        /// values and translated to the API enums used by the properties.
        /// </summary>
        internal Graph(Id id, string name, string title, Id baseTable, Id xAxisColumn,
                       string xLabel, Id yAxisColumn, string yLabel, int xAggr, int yAggr, int graphType,
                       string xLabelStringName, string yLabelStringName, string titleStringName)
        {
            Id = id;
            Name = name;
            m_title = title;
            m_baseTable = baseTable;
            m_xAxisColumn = xAxisColumn;
            m_xLabel = xLabel;
            m_yAxisColumn = yAxisColumn;
            m_yLabel = yLabel;

            //Map the integer enums that come back from the database to the APIs enums
            switch (xAggr)
            {
                case (int)Enums.GraphXAxisAggregationType.Month:
                    m_xAggregate = XAxisAggregationType.Month;
                    break;
                case (int)Enums.GraphXAxisAggregationType.Quarter:
                    m_xAggregate = XAxisAggregationType.Quarter;
                    break;
                case (int)Enums.GraphXAxisAggregationType.Year:
                    m_xAggregate = XAxisAggregationType.Year;
                    break;
                // Any code other than Month, Quarter or Year, including an unexpected one, becomes
                // None rather than failing construction.
                default:
                    m_xAggregate = XAxisAggregationType.None;
                    break;
            }

            switch (yAggr)
            {
                case (int)Enums.GraphYAxisAggregationType.Sum:
                    m_yAggregate = YAxisAggregationType.Sum;
                    break;
                case (int)Enums.GraphYAxisAggregationType.Count:
                    m_yAggregate = YAxisAggregationType.Count;
                    break;
                // Any code other than Sum or Count becomes None, mirroring the X axis fallback.
                default:
                    m_yAggregate = YAxisAggregationType.None;
                    break;
            }

            switch (graphType)
            {
                case (int)Enums.GraphType.Pie:
                    m_type = GraphType.Pie;
                    break;
                case (int)Enums.GraphType.Bar:
                    m_type = GraphType.Bar;
                    break;
                case (int)Enums.GraphType.Funnel:
                    m_type = GraphType.Funnel;
                    break;
                case (int)Enums.GraphType.Line:
                    m_type = GraphType.Line;
                    break;
                case (int)Enums.GraphType.Column:
                    m_type = GraphType.Column;
                    break;
                case (int)Enums.GraphType.Doughnut:
                    m_type = GraphType.Doughnut;
                    break;
                case (int)Enums.GraphType.Point:
                    m_type = GraphType.Point;
                    break;
                case (int)Enums.GraphType.Pyramid:
                    m_type = GraphType.Pyramid;
                    break;
                // Unlike the two aggregations, the chart type has no fallback. A code outside the
                // eight listed throws InvalidEnumArgumentException and no Graph is created.
                default:
                    throw new InvalidEnumArgumentException("graphType", graphType, typeof(GraphType));
            }
            m_xLabelStringName = xLabelStringName;
            m_yLabelStringName = yLabelStringName;
            m_titleStringName = titleStringName;
        }

        #endregion

        #region public properties

        public string Title
        {
            get
            {
                // Returns the localized title when m_titleStringName names a string the resource
                // bundle has; otherwise returns m_title unchanged.
                return GetDisplayString(m_title, m_titleStringName);
            }
        }

        /// <summary>
        /// Gets the ID of the table containing the graph's X axis column.
        /// </summary>
        public Id BaseTable
        {
            get
            {
                return m_baseTable;
            }
        }

        public Id XAxisColumn
        {
            get
            {
                return m_xAxisColumn;
            }
        }

        public string XAxisColumnName
        {
            get
            {
                // Computed on every read: UserProfile supplies the base table's metadata, and its
                // Columns collection is indexed by XAxisColumn. This assumes the X column belongs
                // to BaseTable and that the metadata can be fetched when the property is read,
                // which includes XML writing.
                return UserProfile.GetMetaItem<Types.Database.Table>(BaseTable).Columns[XAxisColumn].Name;
            }
        }

        public string XLabel
        {
            get
            {
                return GetDisplayString(m_xLabel, m_xLabelStringName);
            }
        }

        public Id YAxisColumn
        {
            get
            {
                return m_yAxisColumn;
            }
        }

        public string YAxisColumnName
        {
            get
            {
                // Same lookup as XAxisColumnName, but for YAxisColumn, which must also belong to
                // BaseTable.
                return UserProfile.GetMetaItem<Types.Database.Table>(BaseTable).Columns[YAxisColumn].Name;
            }
        }

        public string YLabel
        {
            get
            {
                return GetDisplayString(m_yLabel, m_yLabelStringName);
            }
        }

        /// <summary>
        /// Gets the graph's X axis aggregation.
        /// </summary>
        public XAxisAggregationType XAxisAggregation
        {
            get
            {
                return m_xAggregate;
            }
        }

        /// <summary>
        /// Gets the graph's Y axis aggregation.
        /// </summary>
        public YAxisAggregationType YAxisAggregation
        {
            get
            {
                return m_yAggregate;
            }
        }

        /// <summary>
        /// Gets the graph type.
        /// </summary>
        public GraphType TypeOfGraph
        {
            get
            {
                return m_type;
            }
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Tries three steps in order. With no string name, the raw text is returned and
        /// UserProfile is not touched. Otherwise the resource bundle is fetched and the translation
        /// is used only if the bundle has that name. For example, title "Sales" with string name
        /// "SalesTitle" returns the bundle's text if "SalesTitle" exists and "Sales" if it does
        /// not.
        /// </summary>
        private string GetDisplayString(string untranslatedString, string ldString)
        {
            if (string.IsNullOrEmpty(ldString))
            {
                return untranslatedString;
            }

            Types.Localization.ResourceBundle ld = UserProfile.GetMetaItem<Types.Localization.ResourceBundle>(string.Empty);
            if (!ld.HasString(ldString))
            {
                return untranslatedString;
            }

            return ld.GetString(ldString);
        }
        #endregion

        #region IXmlSerializable interface implementation

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            return;
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Writers that are not a LegacyXmlWriter throw an ArgumentException. A LegacyXmlWriter
            // with a namespace other than LifecycleServer60 gets no output at all.
            LegacyXmlWriter lxw = writer as LegacyXmlWriter;
            if (lxw != null)
            {
                // all LXW's target a namespace ... we can only deal with
                // LS6 right now
                if (lxw.TargetNamespace == XmlNamespace.LifecycleServer60)
                {
                    // No enclosing element is written here; the child elements go into whatever
                    // element the caller has open. IDs are written as hex, and numeric enum values
                    // use the invariant culture so the output does not depend on locale.
                    writer.WriteElementString("graphId", Id.ToString("X"));
                    writer.WriteElementString("graphName", Name);
                    writer.WriteElementString("graphTitle", Title);
                    // Writes the API enum's integer value, not the database code the constructor
                    // received.
                    writer.WriteElementString("graphType", ((int)TypeOfGraph).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("tableId", BaseTable.ToString("X"));

                    // Each axis is a nested element with the same four children: label, field ID,
                    // field name and aggregation. Writing the field name triggers the metadata
                    // lookup in the column-name property.
                    writer.WriteStartElement("xAxis");
                    writer.WriteElementString("axisLabel", XLabel);
                    writer.WriteElementString("fieldId", XAxisColumn.ToString("X"));
                    writer.WriteElementString("fieldName", XAxisColumnName);
                    writer.WriteElementString("aggregationType", ((int)XAxisAggregation).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();

                    writer.WriteStartElement("yAxis");
                    writer.WriteElementString("axisLabel", YLabel);
                    writer.WriteElementString("fieldId", YAxisColumn.ToString("X"));
                    writer.WriteElementString("fieldName", YAxisColumnName);
                    writer.WriteElementString("aggregationType", ((int)YAxisAggregation).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.Flush();
                }
            }
            else
            {
                // this is a coding error
                throw new ArgumentException(global::Pivotal.Core.CoreResource.UnsupportedXmlWriter, "writer");
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Constructor so object is ISerializable
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        private Graph(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Every key read here must match, case for case, a key written in GetObjectData, or
            // GetValue fails.
            Id = (Id)info.GetValue("Id", typeof(Id));
            Name = (string)info.GetValue("Name", typeof(string));
            m_baseTable = (Id)info.GetValue("BaseTable", typeof(Id));
            m_xAxisColumn = (Id)info.GetValue("xAxisColumn", typeof(Id));
            m_yAxisColumn = (Id)info.GetValue("yAxisColumn", typeof(Id));
            m_xAggregate = (XAxisAggregationType)info.GetValue("xAxisAggregate", typeof(XAxisAggregationType));
            m_yAggregate = (YAxisAggregationType)info.GetValue("yAxisAggregate", typeof(YAxisAggregationType));
            m_type = (GraphType)info.GetValue("type", typeof(GraphType));
            // The string names were stored as empty strings, so GetDisplayString returns these
            // stored texts directly after deserialization without consulting a resource bundle.
            m_title = (string)info.GetValue("Title", typeof(string));
            m_titleStringName = (string)info.GetValue("TitleStringName", typeof(string));
            m_xLabel = (string)info.GetValue("XLabel", typeof(string));
            m_xLabelStringName = (string)info.GetValue("XLabelStringName", typeof(string));
            m_yLabel = (string)info.GetValue("YLabel", typeof(string));
            m_yLabelStringName = (string)info.GetValue("YLabelStringName", typeof(string));
        }

        /// <summary>
        /// Implement this method to serialize data. The method is called
        /// on serialization.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }

            // The key names, including the mixed casing of "BaseTable" and "xAxisColumn", are
            // paired with the deserialization constructor and must be changed in both places
            // together.
            info.AddValue("Id", Id);
            info.AddValue("Name", Name);
            info.AddValue("BaseTable", m_baseTable);
            info.AddValue("xAxisColumn", m_xAxisColumn);
            info.AddValue("yAxisColumn", m_yAxisColumn);
            info.AddValue("xAxisAggregate", m_xAggregate);
            info.AddValue("yAxisAggregate", m_yAggregate);
            info.AddValue("type", m_type);
            // Any localizable strings are translated before getting serialized.
            // However, leave the string name empty so it does not get replaced when deserialized.
            info.AddValue("Title", GetDisplayString(m_title, m_titleStringName));
            info.AddValue("TitleStringName", string.Empty);
            info.AddValue("XLabel", GetDisplayString(m_xLabel, m_xLabelStringName));
            info.AddValue("XLabelStringName", string.Empty);
            info.AddValue("YLabel", GetDisplayString(m_yLabel, m_yLabelStringName));
            info.AddValue("YLabelStringName", string.Empty);
        }

        #endregion
    }
}
