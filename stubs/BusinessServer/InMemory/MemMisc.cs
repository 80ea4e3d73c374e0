// Stand-in for the business server: security groups, language dictionary, static lists, system flags and statistics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using DordeLix.Pivotal.Engine.Diagnostics;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemGroups : MemItems<IRGroup>, IRGroups
    {
        internal MemGroups(IEnumerable<IRGroup> items) : base(items) { }
    }

    internal sealed class MemStaticLists : MemItems<IRStaticList>, IRStaticLists
    {
        internal MemStaticLists(IEnumerable<IRStaticList> items) : base(items) { }
    }

    internal sealed class MemGroup : MemItem, IRGroup
    {
        internal MemGroup(MemProfile profile, DataRow row) : base(profile, row, "Security_Groups_Id", "Group_Name") { }

        public byte[] Id => MemId;
        public string Name => MemName;
        public string DisplayName => Str("Display_Name") ?? MemName;
        public string Description => Str("Description");
    }

    /// <summary>A language-dictionary group: LD_Strings rows (String_Name, Text, Language as LCID; none = any).</summary>
    internal sealed class MemLangDict : MemItem, IPrivate_LangDict
    {
        internal MemLangDict(MemProfile profile, DataRow row) : base(profile, row, "LD_Groups_Id", "Group_Name") { }

        public byte[] private_Id => MemId;
        public string private_Name => MemName;

        private DataRow Find(object idOrName, object language)
        {
            byte[] id = Bytes.Of(idOrName);
            int lcid = language == null ? (int)P.GetLocale() : language is string ? CultureInfo.GetCultureInfo((string)language).LCID : Convert.ToInt32(language, CultureInfo.InvariantCulture);
            var rows = Sys.Rows("LD_Strings", "LD_Groups_Id", MemId).Where(r => id != null ? MemSystem.Same(r, "LD_Strings_Id", id) : MemSystem.Same(r, "String_Name", idOrName)).ToList();
            return rows.FirstOrDefault(r => MemSystem.Int(r, "Language") == lcid) ?? rows.FirstOrDefault(r => MemSystem.Str(r, "Language") == null)
                ?? throw MemSystem.NotFound(idOrName);
        }

        private static string Sub(string text, string[] arguments)
        {
            for (int i = 0; arguments != null && i < arguments.Length && i < 9; i++)
                text = text.Replace("%" + (i + 1), arguments[i]);
            return text;
        }

        public bool private_HasTextId(byte[] id) => Sys.Rows("LD_Strings", "LD_Groups_Id", MemId).Any(r => MemSystem.Same(r, "LD_Strings_Id", id));
        public bool private_HasTextName(string name) => Sys.Rows("LD_Strings", "LD_Groups_Id", MemId).Any(r => MemSystem.Same(r, "String_Name", name));
        public object GetText(object name) => MemSystem.Str(Find(name, null), "Text");
        public object GetTextForLang(object id, object languageId) => MemSystem.Str(Find(id, languageId), "Text");
        public object GetTextSub(object name, string[] arguments) => Sub((string)GetText(name), arguments);
        public object GetTextArray(object ids) => ((IEnumerable)ids).Cast<object>().Select(i => (string)GetText(i)).ToList();
        public IList<string> private_GetTextArrayByIdForLang(object languageName, object[] ids) => ids.Select(i => (string)GetTextForLang(i, languageName)).ToList();
        public IList<string> private_GetTextArrayByNameForLang(object languageName, string[] names) => names.Select(i => (string)GetTextForLang(i, languageName)).ToList();
        public string private_GetTextSubForLang(object languageName, object name, string[] arguments) => Sub((string)GetTextForLang(name, languageName), arguments);
    }

    /// <summary>A static list (Saved_Lists row, items in Saved_List_Items); a new one has no row until saved.</summary>
    internal sealed class MemStaticList : MemItem, IPrivate_StaticList
    {
        private readonly List<byte[]> m_items;
        private string m_name, m_comments;
        private StaticListAccessTypeEnum m_access;
        private byte[] m_tableId;

        internal MemStaticList(MemProfile profile, DataRow row) : base(profile, row, "Saved_Lists_Id", "Saved_List_Name")
        {
            m_items = row == null ? new List<byte[]>() : Sys.Rows("Saved_List_Items", "Saved_Lists_Id", MemId).Select(r => MemSystem.Bin(r, "Record_Id")).ToList();
            m_name = MemName;
            m_comments = Str("Comments");
            m_access = (StaticListAccessTypeEnum)(row == null ? DordeLix.Pivotal.Engine.Types.AccessType.Private : MemProfile.Access(row));
            m_tableId = Bin("Table_Id");
        }

        public byte[] StaticListId => MemId;
        public string StaticListName { get => m_name; set => m_name = value; }
        public string Comments { get => m_comments; set => m_comments = value; }
        public StaticListAccessTypeEnum AccessType { get => m_access; set => m_access = value; }
        public object CreateDate => MemSystem.Date(Row, "Rn_Create_Date");
        public object EditDate => MemSystem.Date(Row, "Rn_Edit_Date");
        public byte[] CreatedBy => Row == null ? P.MemId : Bin("Rn_Create_User");
        public byte[] EditedBy => Bin("Rn_Edit_User");
        public string private_CreatedByEmployeeName => Row == null ? P.private_EmployeeName : UserName("Rn_Create_User");
        public string private_EditedByEmployeeName => UserName("Rn_Edit_User");
        public string Descriptor => m_name;
        public int SavedMemberCount => Row == null ? 0 : Sys.Rows("Saved_List_Items", "Saved_Lists_Id", MemId).Count();
        public bool private_IsOwnedByCurrentUser => Row == null || P.IsOwner(Row);
        public IRTable private_IRTable => m_tableId == null ? null : new MemTable(P, Sys.RowById("Tables", m_tableId));
        public int private_Count => m_items.Count;
        // Past the last item the enumerator is told by DISP_E_BADINDEX.
        public byte[] private_ElementAt(int i) => i < m_items.Count ? m_items[i] : throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
        public bool private_Contains(byte[] item) => m_items.Any(i => Bytes.Equal(i, item));
        public void private_Clear() => m_items.Clear();
        public void private_Remove(byte[] item) => m_items.RemoveAll(i => Bytes.Equal(i, item));

        public void private_Add(byte[] item)
        {
            if (!private_Contains(item))
                m_items.Add(item);
        }

        public void private_SetTable(byte[] id, string name)
        {
            m_tableId = id ?? MemSystem.Bin(Sys.Row("Tables", "Table_Name", name), "Tables_Id");
        }

        public IRListView private_ObtainListView() => (IRListView)P.get_SearchResultsList(m_tableId);

        public IPrivate_StaticList private_SaveCreatedList()
        {
            DataRow row;
            lock (Sys.SyncRoot)
            {
                DataTable table = Sys.Table("Saved_Lists");
                row = table.NewRow();
                MemSystem.Set(row, "Saved_Lists_Id", Sys.NewRecordId("Saved_Lists"));
                MemSystem.Set(row, "Rn_Create_User", P.MemId);
                MemSystem.Set(row, "Rn_Create_Date", DateTime.Now);
                table.Rows.Add(row);
            }
            var created = new MemStaticList(P, row);
            created.m_name = m_name;
            created.m_comments = m_comments;
            created.m_access = m_access;
            created.m_tableId = m_tableId;
            created.m_items.AddRange(m_items);
            created.private_Save();
            return created;
        }

        public void private_Save()
        {
            if (Row == null)
                throw new InvalidOperationException("A new static list is saved with private_SaveCreatedList.");
            lock (Sys.SyncRoot)
            {
                MemSystem.Set(Row, "Saved_List_Name", m_name);
                MemSystem.Set(Row, "Comments", m_comments);
                MemSystem.Set(Row, "Access_Type", (DordeLix.Pivotal.Engine.Types.AccessType)m_access);
                MemSystem.Set(Row, "Table_Id", m_tableId);
                MemSystem.Set(Row, "Rn_Edit_User", P.MemId);
                MemSystem.Set(Row, "Rn_Edit_Date", DateTime.Now);
                MemSystem.Set(Row, "Item_Count", m_items.Count);
                foreach (DataRow old in Sys.Rows("Saved_List_Items", "Saved_Lists_Id", MemId).ToList())
                    old.Delete();
                DataTable items = Sys.Table("Saved_List_Items");
                foreach (byte[] item in m_items)
                {
                    DataRow r = items.NewRow();
                    MemSystem.Set(r, "Saved_Lists_Id", MemId);
                    MemSystem.Set(r, "Record_Id", item);
                    items.Rows.Add(r);
                }
            }
            MemName = m_name;
        }
    }

    /// <summary>The system flags of one schema (System_Flags rows with Schema BM or ED).</summary>
    internal sealed class MemSystemFlags : MemItems<IRSystemFlag>, IRSystemFlags, IPrivate_Collection
    {
        internal MemSystemFlags(MemSystem system, string schema)
            : base(system.Rows("System_Flags", "Schema", schema).Select(r => new MemSystemFlag(r)))
        {
        }

        public bool private_ContainsName(string name) => Find(name) != null;
    }

    internal sealed class MemSystemFlag : MemItem, IRSystemFlag
    {
        internal MemSystemFlag(DataRow row) : base(null, row, "System_Flags_Id", "Flag_Name") { }

        public string Name => MemName;
        public string Value => Str("Value");
    }

    /// <summary>Client statistics: named events timing the work types started inside them.</summary>
    internal sealed class MemStatistics : IPrivate_StatisticsControl, IRStatisticsEvents
    {
        private readonly List<MemStatisticsEvent> m_events = new List<MemStatisticsEvent>();
        private MemStatisticsEvent m_active;

        public bool Enabled { get; set; }
        public bool private_HasActiveEvent => m_active != null;
        public string private_ActiveEventName { get => m_active?.Name; set { if (m_active != null) m_active.Name = value; } }
        public IRStatisticsEvent GetActiveEvent() => m_active;
        public IRStatisticsEvents GetStatisticsEvents() => this;
        public void ClearEvents() => m_events.Clear();
        public int Count => m_events.Count;
        public IRStatisticsEvent this[int index] => m_events[index];
        public IEnumerator GetEnumerator() => m_events.GetEnumerator();

        public void StartEvent(string name)
        {
            StopEvent();
            m_active = new MemStatisticsEvent { Name = name };
        }

        public void StopEvent()
        {
            if (m_active == null)
                return;
            m_active.private_StartTimer(TimedComponent.Client);
            if (Enabled)
                m_events.Add(m_active);
            m_active = null;
        }
    }

    /// <summary>One event: elapsed time and calls per component; no bytes cross a network in-process.</summary>
    internal sealed class MemStatisticsEvent : IPrivate_StatisticsEvent, IRMTStatisticsEvents
    {
        private readonly Dictionary<TimedComponent, long> m_ticks = new Dictionary<TimedComponent, long>();
        private readonly Stopwatch m_watch = Stopwatch.StartNew();
        private readonly Dictionary<TimedComponent, long> m_calls = new Dictionary<TimedComponent, long>();
        private TimedComponent m_current = TimedComponent.Client;

        private long Calls(TimedComponent c)
        {
            long n;
            m_calls.TryGetValue(c, out n);
            return n;
        }

        public string Name { get; set; }

        private long Ms(TimedComponent c)
        {
            long t;
            m_ticks.TryGetValue(c, out t);
            return (c == m_current ? t + m_watch.ElapsedTicks : t) * 1000 / Stopwatch.Frequency;
        }

        /// <summary>Charges the time so far to the current component and switches; returns the previous one.</summary>
        public TimedComponent private_StartTimer(TimedComponent component)
        {
            long t;
            m_ticks.TryGetValue(m_current, out t);
            m_ticks[m_current] = t + m_watch.ElapsedTicks;
            m_watch.Restart();
            TimedComponent previous = m_current;
            m_current = component;
            m_calls[component] = Calls(component) + 1;
            return previous;
        }

        public long MiddleTierTime => Ms(TimedComponent.MiddleTier);
        public long MiddleTierCallCount => Calls(TimedComponent.MiddleTier);
        public long private_SmartClientTime => Ms(TimedComponent.Client);
        public long ClientScriptTime => Ms(TimedComponent.ClientTask);
        public long ClientScriptCallCount => Calls(TimedComponent.ClientTask);
        public long private_ServerProxyTime => Ms(TimedComponent.ServerProxy);
        public long ANMTime => Ms(TimedComponent.ActiveNotification);
        public long COMPlusTime => Ms(TimedComponent.ComPlus);
        public long IISISAPITime => Ms(TimedComponent.WebServer);
        public long NetworkTime => Ms(TimedComponent.Network);
        public long ServerScriptTime => Ms(TimedComponent.ServerTask);
        public long ServerScriptCallCount => Calls(TimedComponent.ServerTask);
        public long SQLTime => Ms(TimedComponent.Database);
        public long SQLCallCount => Calls(TimedComponent.Database);
        public long NetworkDataReceived => 0;
        public long NetworkDataSent => 0;
        public IRMTStatisticsEvents GetMTStatisticsEvents() => this;
        public int Count => 0;
        public IRMTStatisticsEvent this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator GetEnumerator() => Enumerable.Empty<IRMTStatisticsEvent>().GetEnumerator();
    }
}
