// Stands in for the smart-client shell's host services: data access, language dictionary, notifications, actions, the action-object search catalog, static lists, the action-object dialogs' work and sign-in settings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Query;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.DomainObjectsProvider;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Localization;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;

namespace DordeLix.Iaf.SmartClient.Services
{
    public class DataAccessService : IDataAccessService
    {
        public DataAccessService(SystemClient systemClient) { SystemClient = systemClient; }
        public SystemClient SystemClient { get; }
    }

    // Texts from the system's resource bundle named after the group; the key itself when there is none.
    public class LanguageDictionaryService : ILanguageDictionaryService
    {
        private readonly IDataAccessService _dataAccess;
        private readonly Dictionary<string, ResourceBundle> _bundles = new Dictionary<string, ResourceBundle>();

        public LanguageDictionaryService(IDataAccessService dataAccess) { _dataAccess = dataAccess; }

        public string GetText(string group, string key) => GetTextSub(group, key, null);

        public string GetTextSub(string group, string key, List<string> substitutions)
        {
            string[] args = substitutions?.ToArray() ?? new string[0];
            ResourceBundle bundle = GetBundle(group);
            if (bundle != null && key != null && bundle.HasString(key)) return bundle.GetString(key, args);
            return args.Length == 0 ? key : key + " (" + string.Join(", ", args) + ")";
        }

        private ResourceBundle GetBundle(string group)
        {
            if (group == null || _dataAccess?.SystemClient == null) return null;
            if (!_bundles.TryGetValue(group, out ResourceBundle bundle))
            {
                try { bundle = _dataAccess.SystemClient.UserProfile.GetMetaItem<ResourceBundle>(group); }
                catch (Exception) { bundle = null; }
                _bundles[group] = bundle;
            }
            return bundle;
        }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string name, string tableName, string recordId, object[] args)
        {
            Name = name; TableName = tableName; RecordId = recordId; Args = args;
        }
        public string Name { get; }
        public string TableName { get; }
        public string RecordId { get; }
        public object[] Args { get; }
    }

    // Delivers each notification to the handlers subscribed to its name.
    public class NotificationService : INotificationService
    {
        private readonly Dictionary<string, List<EventHandler<NotificationEventArgs>>> _handlers = new Dictionary<string, List<EventHandler<NotificationEventArgs>>>();

        public void Subscribe(string name, EventHandler<NotificationEventArgs> handler)
        {
            if (!_handlers.TryGetValue(name, out var list)) _handlers[name] = list = new List<EventHandler<NotificationEventArgs>>();
            list.Add(handler);
        }

        public void FireNotification(string name, string tableName, string recordId, object[] args)
        {
            if (!_handlers.TryGetValue(name, out var list)) return;
            var e = new NotificationEventArgs(name, tableName, recordId, args);
            foreach (var handler in list.ToArray()) handler(this, e);
        }
    }

    public class ActionTarget : IActionTarget
    {
        public ActionTarget(ActionContent contentType) { ActionContentType = contentType; }
        public ActionContent ActionContentType { get; }
    }

    public class MetaQueryActionTarget : ActionTarget, IMetaQueryActionTarget
    {
        public MetaQueryActionTarget() : base(ActionContent.PivotalObject) { }
        public MetaQueryTarget TargetType { get; set; }
        public object Table { get; set; }
        public MetaQueryAdditionalFilter AdditionalFilter { get; set; }
        public override string ToString() => TargetType.ToString();
    }

    public class SearchActionTarget : ActionTarget, ISearchActionTarget
    {
        public SearchActionTarget() : base(ActionContent.Search) { }
        public object Search { get; set; }
        public Id Table { get; set; }
    }

    public class ReportActionTarget : ActionTarget, IReportActionTarget
    {
        public ReportActionTarget() : base(ActionContent.Report) { }
        public Id Table { get; set; }
        public Id RecordId { get; set; }
        public ParameterList ParameterList { get; set; }
        public string TableName { get; set; }
    }

    public class LetterExpressActionTarget : ActionTarget, ILetterExpressActionTarget
    {
        public LetterExpressActionTarget() : base(ActionContent.DocServerTask) { }
        public Id Table { get; set; }
        public Id RecordId { get; set; }
        public ParameterList ParameterList { get; set; }
    }

    public class StaticListActionTarget : ActionTarget, IStaticListActionTarget
    {
        public StaticListActionTarget() : base(ActionContent.StaticList) { }
        public object Table { get; set; }
        public Id StaticList { get; set; }
    }

    public class PivotalAction : CommandMessage, IAction, IActionInternal
    {
        public PivotalAction(string name, ActionCommand command, ActionContent contentType, object target) : base(null, name)
        {
            Command = command; ContentType = contentType; Target = target;
        }
        public ActionContent ContentType { get; }
        public object Target { get; }
        public ActionCommand Command { get; }
        public ActionTargetWindow TargetWindow { get; set; }
        public object ModalReturnValue { get; set; }
        public bool SaveInHistory { get; set; }
        public bool IsLegacyModal { get; set; }
    }

    // Hands each action to the running add-ins until one handles it.
    public class ActionService : IActionService
    {
        private static readonly Dictionary<Type, Func<IActionTarget>> Targets = new Dictionary<Type, Func<IActionTarget>>
        {
            { typeof(IMetaQueryActionTarget), () => new MetaQueryActionTarget() },
            { typeof(ISearchActionTarget), () => new SearchActionTarget() },
            { typeof(IReportActionTarget), () => new ReportActionTarget() },
            { typeof(ILetterExpressActionTarget), () => new LetterExpressActionTarget() },
            { typeof(IStaticListActionTarget), () => new StaticListActionTarget() },
        };

        [ServiceDependency]
        public WorkItem WorkItem { get; set; }

        public T CreateActionTarget<T>() where T : class, IActionTarget => (T)Targets[typeof(T)]();

        public IAction CreateAction(string name, ActionCommand command, ActionContent contentType, object target)
            => new PivotalAction(name, command, contentType, target);

        // The host's own programs, for the actions no add-in takes.
        public HostActionHandlers Handlers => _handlers ?? (_handlers = new HostActionHandlers(WorkItem));
        private HostActionHandlers _handlers;

        public void ExecuteAction(IAction action)
        {
            foreach (PivotalApplicationAddin addin in PivotalApplicationAddin.Addins)
                if (addin.WorkItem == WorkItem && addin.ExecuteAction(action)) return;
            Handlers.Handle(action);
        }
    }

    public class StaticListInternalService : IStaticListInternalService
    {
        private readonly IDataAccessService _dataAccess;
        public StaticListInternalService(IDataAccessService dataAccess) { _dataAccess = dataAccess; }

        public bool DeleteStaticList(Id staticListId)
        {
            _dataAccess.SystemClient.UserProfile.DeleteMetaItem<StaticList>(staticListId);
            return true;
        }
    }

    // The duplicate and properties dialogs' work: a user's copy of an item, or a new name and description, saved through the user profile.
    public class ActionObjectInternalService : IActionObjectInternalService
    {
        private readonly IDataAccessService _dataAccess;
        public ActionObjectInternalService(IDataAccessService dataAccess) { _dataAccess = dataAccess; }
        private UserProfile Profile => _dataAccess.SystemClient.UserProfile;

        public string GetName(MetaQueryTarget target, Id id, out string description)
        {
            IMetadataItem item = Get(target, id) ?? throw new ArgumentOutOfRangeException(nameof(target), target, null);
            description = (item as Report)?.Description ?? (item as StaticList)?.Comments;
            return item.Name;
        }

        public bool Duplicate(MetaQueryTarget target, Id id, string newName, string description)
        {
            IMetadataItem item = Get(target, id);
            IMetadataItem copy = item is Search ? Profile.NewMetaItem<UserSearch>(item) : item is Report ? Profile.NewMetaItem<UserReport>(item)
                : item is MailMerge ? Profile.NewMetaItem<UserMailMerge>(item) : item is StaticList ? (IMetadataItem)Profile.NewMetaItem<StaticList>(item) : null;
            return Save(copy, newName, description);
        }

        // A user search is saved by name: under a new name it is saved as a new search, and the old one is deleted.
        public bool SaveProperties(MetaQueryTarget target, Id id, string name, string description)
        {
            IMetadataItem item = Get(target, id);
            bool saved = Save(item, name, description);
            if (item is UserSearch && item.Id != id) Profile.DeleteMetaItem<UserSearch>(id);
            return saved;
        }

        // The item of a list: a system or a user's search, report or letter, or a static list.
        private IMetadataItem Get(MetaQueryTarget target, Id id)
        {
            switch (target)
            {
                case MetaQueryTarget.Filters: return Profile.GetSearch(id);
                case MetaQueryTarget.Reports: return Profile.GetReport(id);
                case MetaQueryTarget.LetterExpress: return Profile.GetMailMerge(id);
                case MetaQueryTarget.Actions: return Profile.GetMetaItem<StaticList>(id);
                default: return null;
            }
        }

        // A user's item takes the name, and the description where it keeps one, and is saved; a system item is not.
        private bool Save(IMetadataItem item, string name, string description)
        {
            switch (item)
            {
                case UserSearch search: search.Name = name; break;
                case UserReport report: report.Name = name; report.Description = description; break;
                case UserMailMerge merge: merge.Name = name; break;
                case StaticList list: list.Name = name; list.Comments = description; break;
                default: return false;
            }
            Profile.SaveMetaItem(item);
            return true;
        }
    }

    // A system or a user's search, report or letter by its id.
    internal static class ProfileItems
    {
        public static Search GetSearch(this UserProfile profile, Id id) => id.IsSystemId ? (Search)profile.GetMetaItem<SystemSearch>(id) : profile.GetMetaItem<UserSearch>(id);
        public static Report GetReport(this UserProfile profile, Id id) => id.IsSystemId ? (Report)profile.GetMetaItem<SystemReport>(id) : profile.GetMetaItem<UserReport>(id);
        public static MailMerge GetMailMerge(this UserProfile profile, Id id) => id.IsSystemId ? (MailMerge)profile.GetMetaItem<SystemMailMerge>(id) : profile.GetMetaItem<UserMailMerge>(id);
    }

    // The signed-in user's sign-in settings, kept in a file of the user's (one line: AutoLogin=True|False) and read back at the next start.
    public class AuthenticationService : IAuthenticationServiceInternal
    {
        private readonly string _path;

        public AuthenticationService(string userName, string path)
        {
            _path = path;
            bool autoLogin = true;
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                    if (line.StartsWith("AutoLogin=", StringComparison.Ordinal)) autoLogin = bool.Parse(line.Substring("AutoLogin=".Length));
            ArchivedUser = new AuthenticationUserInfo { UserName = userName, AutoLogin = autoLogin };
            LoggedInUser = new AuthenticationUserInfo { UserName = userName, AutoLogin = autoLogin };
        }

        public AuthenticationUserInfo LoggedInUser { get; }
        public AuthenticationUserInfo ArchivedUser { get; }

        public void UpdateUserInfo()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, "AutoLogin=" + ArchivedUser.AutoLogin + Environment.NewLine);
        }
    }

    // The action-object entities (<table>PivotalInternalUseOnly): the rows of the table, read through the engine.
    public class SearchInternalService : ISearchInternalService
    {
        public const string NamedFilter = "PivotalSearchOnActionObjectInternalUseOnly";
        private const string EntitySuffix = "PivotalInternalUseOnly";
        private readonly IDataAccessService _dataAccess;
        private readonly ActionObjectCatalog _catalog;

        public SearchInternalService(IDataAccessService dataAccess)
        {
            _dataAccess = dataAccess;
            _catalog = new ActionObjectCatalog(this);
        }

        public MetadataCatalog CrmMetadataCatalog => _catalog;
        private SystemClient Client => _dataAccess.SystemClient;

        public void AddParametersToNamedFilterNode(ref FilterNode filterNode, IParamCollection parameters) => filterNode.Parameters = parameters;

        // One shortcut file per selected item (its kind and id), dropped as files.
        public IDataObject CreateDropFileForSelections(IEnumerable<IDomainObject> selections, ActionContent contentType)
        {
            string folder = Path.Combine(Path.GetTempPath(), "PivotalShortcuts");
            Directory.CreateDirectory(folder);
            var files = new StringCollection();
            foreach (IDomainObject selection in selections)
            {
                object value = selection.GetAttribute(selection.Metadata.PrimaryKeyFieldNames[0])?.Value;
                if (value == null) continue;
                Id id = Id.Create(value);
                string path = Path.Combine(folder, contentType + "_" + id.ToString("H") + ".si");
                File.WriteAllText(path, contentType + Environment.NewLine + id);
                files.Add(path);
            }
            var data = new DataObject();
            data.SetFileDropList(files);
            return data;
        }

        public bool IsSearchHasCustomSQL(Id searchId) => GetSearch(searchId)?.AdvancedDefinition != null;

        public bool IsSearchHasReadOnlyFields(Id searchId) => IsSearchReadOnly(searchId);

        public bool IsSearchReadOnly(Id searchId) => !(GetSearch(searchId) is UserSearch user) || user.IsReadOnly;

        public bool DeleteSearch(Id searchId)
        {
            Client.UserProfile.DeleteMetaItem<UserSearch>(searchId);
            return true;
        }

        private Search GetSearch(Id id) => id == null ? null : Client.UserProfile.GetSearch(id);

        // Every row of the table, as a search over the table gives it.
        internal DataTable LoadTable(string tableName)
        {
            UserSearch search = Client.UserProfile.NewMetaItem<UserSearch, Table>(tableName);
            return Client.DataService.LoadData(search.CreateSearchCriteria());
        }

        internal EntityMetadata CreateEntity(string entityName)
        {
            if (!entityName.EndsWith(EntitySuffix, StringComparison.Ordinal)) return null;
            Table table = Client.UserProfile.GetMetaItem<Table>(entityName.Substring(0, entityName.Length - EntitySuffix.Length));
            var fields = table.Columns.Select(c => c.Name).ToList();
            fields.AddRange(new[] { "Table_Name", "CreatedByEmplyeeName", "CreatedByEmployeeName", "EditedByEmployeeName", "Is_ReadOnly", "CanEditWithDesigner" }.Where(f => !fields.Contains(f)));
            return new EntityMetadata(_catalog, entityName, fields, new[] { table.PrimaryKeyColumn.Name });
        }

        internal IEnumerable<IDomainObject> Run(IQuery query)
        {
            string tableName = query.Entity.Name.Substring(0, query.Entity.Name.Length - EntitySuffix.Length);
            var parameters = new Dictionary<string, object>();
            foreach (FilterNode node in query.Where.RootNode.Conditions.Where(n => n.Name == NamedFilter))
                foreach (IParam p in node.Parameters) parameters[p.ParamName] = p.ParamValue;

            var names = new Dictionary<object, string>();
            List<IDomainObject> rows = LoadTable(tableName).Rows.Cast<DataRow>()
                .Select(r => (IDomainObject)new DomainObject(query.Entity, RowValues(r, query.Entity, names)))
                .Where(o => Matches(o, parameters)).ToList();

            IOrderedEnumerable<IDomainObject> ordered = null;
            foreach (var order in query.OrderBy)
            {
                Func<IDomainObject, object> key = o => o.GetAttribute(order.Key.Name)?.Value;
                bool desc = order.Value == SortDirectionList.Descending;
                ordered = ordered == null
                    ? (desc ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                    : (desc ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
            }
            return ordered ?? (IEnumerable<IDomainObject>)rows;
        }

        private IDictionary<string, object> RowValues(DataRow row, EntityMetadata entity, Dictionary<object, string> names)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in row.Table.Columns) values[c.ColumnName] = row.IsNull(c) ? null : row[c];
            values.TryGetValue("Table_Id", out object tableId);
            if (!values.ContainsKey("Table_Name") && tableId != null) values["Table_Name"] = TableName(tableId);
            values.TryGetValue("Rn_Create_User", out object creator);
            values.TryGetValue("Rn_Edit_User", out object editor);
            string createdBy = UserName(creator, names);
            foreach (string f in new[] { "CreatedByEmplyeeName", "CreatedByEmployeeName" })
                if (!values.ContainsKey(f)) values[f] = createdBy;
            if (!values.ContainsKey("EditedByEmployeeName")) values["EditedByEmployeeName"] = UserName(editor, names);
            // Only the signed-in user's own items can be changed from the lists.
            bool readOnly = creator == null || Id.Create(creator) != Client.UserProfile.UserId;
            if (!values.ContainsKey("Is_ReadOnly")) values["Is_ReadOnly"] = readOnly;
            if (!values.ContainsKey("CanEditWithDesigner")) values["CanEditWithDesigner"] = !readOnly;
            return values;
        }

        private string TableName(object tableId)
        {
            try { return Client.UserProfile.GetMetaItem<Table>(Id.Create(tableId)).Name; }
            catch (Exception) { return null; }
        }

        // The employee name of a user id: the signed-in user's own, else the one in the user's row.
        private string UserName(object userId, Dictionary<object, string> names)
        {
            if (userId == null) return null;
            Id id = Id.Create(userId);
            if (id == Client.UserProfile.UserId) return Client.UserProfile.EmployeeName;
            if (names.Count == 0)
            {
                names[string.Empty] = null;
                try
                {
                    DataTable users = LoadTable("Users");
                    string nameColumn = users.Columns.Contains("Employee_Name") ? "Employee_Name" : "Rn_Descriptor";
                    foreach (DataRow r in users.Rows)
                        if (users.Columns.Contains(nameColumn) && !r.IsNull("Users_Id"))
                            names[Id.Create(r["Users_Id"]).ToString()] = r[nameColumn] as string;
                }
                catch (Exception) { }
            }
            return names.TryGetValue(id.ToString(), out string name) ? name : null;
        }

        private bool Matches(IDomainObject o, IDictionary<string, object> p)
        {
            object Value(string f) => o.GetAttribute(f)?.Value;
            if (p.TryGetValue("TableName", out object table) && table is string t && t.Length > 0
                && !string.Equals(Value("Table_Name") as string, t, StringComparison.OrdinalIgnoreCase)) return false;
            p.TryGetValue("Filter", out object filter);
            switch (filter?.ToString())
            {
                case "Recent":
                    return Value("Last_Run_Date") != null;
                case "My":
                    return Value("Rn_Create_User") != null && Id.Create(Value("Rn_Create_User")) == Client.UserProfile.UserId;
                case "Find":
                    if (p.TryGetValue("SearchText", out object text) && text is string s && s.Length > 0
                        && (Value("Saved_Lookup_Name") as string ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    if (p.TryGetValue("TableId", out object tableId) && tableId is Id tid
                        && (Value("Table_Id") == null || Id.Create(Value("Table_Id")) != tid)) return false;
                    if (p.TryGetValue("UserName", out object user) && user is string u && u.Length > 0
                        && !string.Equals(Value("CreatedByEmplyeeName") as string, u, StringComparison.OrdinalIgnoreCase)) return false;
                    return !(p.TryGetValue("IsOnlySystemSearch", out object sys) && sys is bool b && b) || Value("Rn_Create_User") == null;
                default:
                    return true;
            }
        }

        private class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : 1) : -1;
                if (x is string a && y is string b) return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
                return x is IComparable c && x.GetType() == y.GetType() ? c.CompareTo(y) : string.CompareOrdinal(x.ToString(), y.ToString());
            }
        }
    }

    // Creates each action-object entity on first use from the table's columns.
    public class ActionObjectCatalog : CrmMetadataCatalog
    {
        private readonly SearchInternalService _service;

        public ActionObjectCatalog(SearchInternalService service) : base(service.Run) { _service = service; }

        public override EntityMetadata GetEntityMetadata(string name)
        {
            EntityMetadata entity = base.GetEntityMetadata(name);
            if (entity == null && (entity = _service.CreateEntity(name)) != null) AddEntity(entity);
            return entity;
        }
    }
}
