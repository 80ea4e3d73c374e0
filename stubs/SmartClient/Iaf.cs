// Stands in for the smart-client shell's framework: Iaf controls, messages, domain objects, metadata and queries.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Query;
using DordeLix.Iaf.SmartClient.Message;

namespace DordeLix.Iaf.Ios.UI
{
    public class ButtonWithStyle : Button
    {
        public Color HotBackColor { get; set; }
        public Color PressedBackColor { get; set; }
    }

    public enum DisplayStyle { Default }

    public class TabControlWithStyle : TabControl
    {
        public DisplayStyle Style { get; set; }
    }

    // A panel the shell hosts in its content area or in a window of its own.
    public class PivotalWinFormPanel : Panel { }
}

namespace DordeLix.Iaf.Ios.UI.Messages
{
    public class ContextMenuCommandMessage : CommandMessage
    {
        public ContextMenuCommandMessage(string name, string text) : base(null, name) { Text = text; }
        public string Text { get; }
    }

    public class DataRowContextMenuCommandEventArguments : EventArgs
    {
        public DataRowContextMenuCommandEventArguments(ContextMenuCommandMessage selectedCommand) { SelectedCommand = selectedCommand; }
        public ContextMenuCommandMessage SelectedCommand { get; }
    }
}

namespace DordeLix.Iaf.Ios.Messaging
{
    public class IafMessageEventArgs : EventArgs
    {
        public IafMessageEventArgs(object data) { Data = data; }
        public object Data { get; }
    }
}

namespace DordeLix.Iaf.DomainObjects
{
    public interface IDomainObject
    {
        EntityMetadata Metadata { get; }
        DomainObjectAttribute GetAttribute(string name);
    }

    public class DomainObjectAttribute
    {
        public DomainObjectAttribute(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    // A row of an entity: one attribute per field.
    public class DomainObject : IDomainObject
    {
        private readonly Dictionary<string, DomainObjectAttribute> _attributes = new Dictionary<string, DomainObjectAttribute>(StringComparer.OrdinalIgnoreCase);

        public DomainObject(EntityMetadata metadata, IDictionary<string, object> values)
        {
            Metadata = metadata;
            foreach (var pair in values) _attributes[pair.Key] = new DomainObjectAttribute(pair.Key, pair.Value);
        }

        public EntityMetadata Metadata { get; }
        public DomainObjectAttribute GetAttribute(string name) => _attributes.TryGetValue(name, out DomainObjectAttribute a) ? a : null;
    }
}

namespace DordeLix.Iaf.DomainObjects.Metadata
{
    public class EntityMetadata
    {
        private readonly List<IEntityField> _fields = new List<IEntityField>();

        public EntityMetadata(MetadataCatalog catalog, string name, IEnumerable<string> fieldNames, IList<string> primaryKeyFieldNames)
        {
            Catalog = catalog;
            Name = name;
            foreach (string f in fieldNames) _fields.Add(new EntityField(this, f));
            PrimaryKeyFieldNames = primaryKeyFieldNames;
        }

        public MetadataCatalog Catalog { get; }
        public string Name { get; }
        public EntityMetadata BaseClass => this;
        public IList<IEntityField> Fields => _fields;
        public IList<string> PrimaryKeyFieldNames { get; }
        public IEntityField GetField(string name) => _fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class EntityField : IEntityField
    {
        public EntityField(EntityMetadata entity, string name) { Entity = entity; Name = name; }
        public EntityMetadata Entity { get; }
        public string Name { get; }
    }

    // The entities known to the client and the means to run a query over them.
    public class MetadataCatalog
    {
        private readonly Dictionary<string, EntityMetadata> _entities = new Dictionary<string, EntityMetadata>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<IQuery, IEnumerable<IDomainObject>> _runQuery;

        public MetadataCatalog(Func<IQuery, IEnumerable<IDomainObject>> runQuery) { _runQuery = runQuery; }

        public void AddEntity(EntityMetadata entity) => _entities[entity.Name] = entity;
        public virtual EntityMetadata GetEntityMetadata(string name) => _entities.TryGetValue(name, out EntityMetadata e) ? e : null;
        public IList<IDomainObject> Execute(IQuery query) => _runQuery(query).ToList();
    }

    public class DisplayColumnList
    {
        public DisplayColumnList(IEnumerable<DisplayColumn> columns) { Columns = new List<DisplayColumn>(columns); }
        public List<DisplayColumn> Columns { get; }
    }

    public class DisplayColumn
    {
        public enum DisplayColumnWidth { Unspecified, DesiredWidth, NoWidth, Percentage, FixedWidth, FillRemaining }

        public DisplayColumn(string name) { Name = name; }
        public string Name { get; }
        public bool IsVisible { get; set; } = true;
        public int Width { get; set; }
        public DisplayColumnWidth WidthOption { get; set; } = DisplayColumnWidth.DesiredWidth;
    }
}

namespace DordeLix.Iaf.Query
{
    public interface IEntityField
    {
        string Name { get; }
    }

    public enum SortDirectionList { Ascending, Descending }

    public interface IParam
    {
        string ParamName { get; set; }
        object ParamValue { get; set; }
    }

    public class Param : IParam
    {
        public string ParamName { get; set; }
        public object ParamValue { get; set; }
    }

    public interface IParamCollection : IEnumerable<IParam>
    {
        void Add(IParam param);
    }

    public class ParamCollection : List<IParam>, IParamCollection { }

    // A condition node: a named filter with its parameters, and the nodes under it.
    public class FilterNode
    {
        public FilterNode(string name) { Name = name; }
        public string Name { get; }
        public IParamCollection Parameters { get; set; } = new ParamCollection();
        public IList<FilterNode> Conditions { get; } = new List<FilterNode>();
        public void AddCondition(FilterNode node) => Conditions.Add(node);
    }

    public class WhereClause
    {
        public FilterNode RootNode { get; } = new FilterNode(null);
        public object CreateFilterNode(string name) => new FilterNode(name);
    }

    public interface IQuery
    {
        EntityMetadata Entity { get; }
        WhereClause Where { get; }
        IList<KeyValuePair<IEntityField, SortDirectionList>> OrderBy { get; }
        void AddOrderBy(IEntityField field, SortDirectionList direction);
    }

    public class EntityQuery : IQuery
    {
        public EntityQuery(EntityMetadata entity, bool filteredOnly) { Entity = entity; }
        public EntityMetadata Entity { get; }
        public WhereClause Where { get; } = new WhereClause();
        public IList<KeyValuePair<IEntityField, SortDirectionList>> OrderBy { get; } = new List<KeyValuePair<IEntityField, SortDirectionList>>();
        public void AddOrderBy(IEntityField field, SortDirectionList direction) => OrderBy.Add(new KeyValuePair<IEntityField, SortDirectionList>(field, direction));
    }
}
