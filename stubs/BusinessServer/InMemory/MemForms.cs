// Stand-in for the business server: forms (data templates), segments and their record data, server tasks and mail stores of the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.ADODBLib;
using Pivotal.Private.Common;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemForms : MemItems<IRForm>, IRForms
    {
        internal MemForms(IEnumerable<IRForm> items) : base(items) { }
    }

    internal sealed class MemSegments : MemItems<IRSegment>, IRSegments
    {
        internal MemSegments(IEnumerable<IRSegment> items) : base(items) { }
    }

    internal sealed class MemFormFields : MemItems<IRFormField>, IRFormFields
    {
        internal MemFormFields(IEnumerable<IRFormField> items) : base(items) { }
    }

    internal sealed class MemServerScripts : MemItems<IRServerScript>, IRServerScripts
    {
        internal MemServerScripts(IEnumerable<IRServerScript> items) : base(items) { }
    }

    internal sealed class MemMailStores : MemItems<IRMailStore>, IRMailStores
    {
        internal MemMailStores(IEnumerable<IRMailStore> items) : base(items) { }
    }

    internal sealed class MemAcknowledgeMessages : MemItems<IRAcknowledgeMessage>, IRAcknowledgeMessages
    {
        internal MemAcknowledgeMessages(IEnumerable<IRAcknowledgeMessage> items) : base(items) { }
    }

    /// <summary>A form: its segments are Form_Segments rows; the first non-secondary one is the primary.</summary>
    internal sealed class MemForm : MemItem, IPrivate_Form
    {
        internal MemForm(MemProfile profile, DataRow row) : base(profile, row, "Forms_Id", "Form_Name") { }

        private IEnumerable<MemSegment> Segments => Sys.Rows("Form_Segments", "Forms_Id", MemId).OrderBy(r => MemSystem.Int(r, "Ordinal")).Select(r => new MemSegment(P, r));

        public byte[] FormId => MemId;
        public string FormName => MemName;
        public string FormDescriptor => Str("Descriptor");
        public IRClientScript GlobalClientScript => null;
        public IRSegment private_PrimarySection => Segments.FirstOrDefault(s => !s.IsSecondary);
        public IRSegments private_SecondarySections => new MemSegments(Segments.Where(s => s.IsSecondary));
        public IRServerScript ServerScript => Bin("Server_Task_Id") == null ? null : ((MemServerScripts)P.private_ServerTasks)[Bin("Server_Task_Id")];

        // Record data: one Recordset per segment (primary first) over the rows of the segment's table.
        public object AddFormData(object recordsets, ref object variantParameters) => DoAddFormData(recordsets, ref variantParameters);
        public void DeleteFormData(byte[] rowId, ref object variantParameters) => DoDeleteFormData(rowId, ref variantParameters);
        public object LoadFormData(byte[] rowId, ref object variantParameters) => DoLoadFormData(rowId, ref variantParameters);
        public object NewFormData(ref object variantParameters) => DoNewFormData(ref variantParameters);
        public void NewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset) => DoNewSecondaryData(secondaryName, ref variantParameters, recordset);
        public void SaveFormData(object recordsets, ref object variantParameters) => DoSaveFormData(recordsets, ref variantParameters);
        public object DoAddFormData(object recordsets, ref object variantParameters) => MemRecords.Store(this, recordsets, true);
        public void DoDeleteFormData(byte[] rowId, ref object variantParameters) => MemRecords.Delete(this, rowId);
        public object DoLoadFormData(byte[] rowId, ref object variantParameters) => MemRecords.Load(this, rowId);
        public object DoNewFormData(ref object variantParameters) => MemRecords.New(this);
        public void DoNewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset) => MemRecords.NewSecondary(this, secondaryName, recordset);
        public void DoSaveFormData(object recordsets, ref object variantParameters) => MemRecords.Store(this, recordsets, false);
        public void LoadFormAttachment(object recordsets, object columnId, object secondaryRowId) => MemRecords.LoadAttachment(this, recordsets, Bytes.Of(columnId), Bytes.Of(secondaryRowId));
        public void private_Execute(string methodName, ref object parameterObject, ref object exceptionObject) => RSysClntClass.ExecuteFormTask(P, this, methodName, ref parameterObject, ref exceptionObject);

        // The client's calls: the form's server task (DataTemplateServerTask) when it names one, else the form's own work;
        // an error of the task comes back serialized in the exception argument.
        public byte[] private_AddData(object irRecordsets, ref object irFormDataParameters, ref object irException)
            => Run(ref irFormDataParameters, ref irException, (t, d, p) => t.AddData(d, Data(d, irRecordsets), p).ToByteArray(), (ref object p) => (byte[])DoAddFormData(irRecordsets, ref p));

        public void private_DeleteData(byte[] rowId, ref object irFormDataParameters, ref object irException)
            => Run(ref irFormDataParameters, ref irException, (t, d, p) => { t.DeleteData(d, Id.Create(rowId), p); return true; }, (ref object p) => { DoDeleteFormData(rowId, ref p); return true; });

        public object private_LoadData(byte[] rowId, ref object irFormDataParameters, ref object irException)
            => Run(ref irFormDataParameters, ref irException, (t, d, p) => Recordsets(t.LoadData(d, Id.Create(rowId), p)), (ref object p) => DoLoadFormData(rowId, ref p));

        public object private_NewData(ref object irFormDataParameters, ref object irException)
            => Run(ref irFormDataParameters, ref irException, (t, d, p) => Recordsets(t.NewData(d, p)), (ref object p) => DoNewFormData(ref p));

        public void private_NewSecondaryData(string secondaryName, ref object irFormDataParameters, Recordset recordset, ref object irException)
            => Run(ref irFormDataParameters, ref irException,
                (t, d, p) => { t.NewSecondaryData(d, secondaryName, new CoreDataTable(recordset, secondaryName, ((MemTable)MemRecords.Section(this, secondaryName).Table).PrimaryKeyField.FieldName), p); return true; },
                (ref object p) => { DoNewSecondaryData(secondaryName, ref p, recordset); return true; });

        public void private_SaveData(object irRecordsets, ref object irFormDataParameters, ref object irException)
            => Run(ref irFormDataParameters, ref irException, (t, d, p) => { t.SaveData(d, Data(d, irRecordsets), p); return true; }, (ref object p) => { DoSaveFormData(irRecordsets, ref p); return true; });

        private delegate T Direct<T>(ref object parameters);

        private T Run<T>(ref object parameters, ref object exception, Func<DataTemplateServerTask, DataTemplate, ParameterList, T> task, Direct<T> direct)
        {
            DataTemplateServerTask serverTask = RSysClntClass.FormTask(P, this);
            if (serverTask == null)
                return direct(ref parameters);
            using (serverTask)
            {
                try
                {
                    var list = new ParameterList(parameters);
                    T result = task(serverTask, DataTemplate.Create(this), list);
                    parameters = list.ParameterListObject;
                    return result;
                }
                catch (Exception e) when (!(e is COMException))
                {
                    using (var buffer = new MemoryStream())
                    {
                        new BinaryFormatter().Serialize(buffer, e);
                        exception = buffer.ToArray();
                    }
                    return default(T);
                }
            }
        }

        private static DataSet Data(DataTemplate template, object recordsets) => DataService.FormRecordsetsToDataSet(template, recordsets);

        /// <summary>A task's data set as recordsets: its own when it wraps them, else one over each table.</summary>
        private static object Recordsets(DataSet data)
        {
            return data is CoreDataSet core ? core.ToRecordsets() : data.Tables.Cast<DataTable>().Select(t => (object)new Recordset(t)).ToArray();
        }
    }

    /// <summary>
    /// Record data of a form: one Recordset per segment (primary, then secondaries) over the rows of its table, a
    /// secondary's rows being those whose link field holds the primary's id; saving writes the recordsets' added,
    /// changed and deleted rows back into the system's tables. Attachments (binary columns) load on demand.
    /// </summary>
    internal static class MemRecords
    {
        internal static List<MemSegment> Sections(MemForm form)
        {
            return new[] { (MemSegment)form.private_PrimarySection }.Concat(((MemSegments)form.private_SecondarySections).Items.Cast<MemSegment>()).ToList();
        }

        internal static MemSegment Section(MemForm form, string name) => ((MemSegments)form.private_SecondarySections).Find(name) as MemSegment ?? throw MemSystem.NotFound(name);

        /// <summary>The section's columns: its form fields of the table, plus the table's key and the link field when the form lacks them.</summary>
        private static List<KeyValuePair<string, MemField>> Columns(MemSegment s)
        {
            var columns = ((MemFormFields)s.private_DataSectionColumns).Items.Cast<MemFormField>().Where(c => c.Field2 != null)
                .Select(c => new KeyValuePair<string, MemField>(c.MemName, (MemField)c.Field2)).ToList();
            foreach (MemField key in new[] { (MemField)s.Table.PrimaryKeyField, s.IsSecondary ? (MemField)s.LinkField : null })
                if (key != null && !columns.Any(c => Bytes.Equal(c.Value.FieldId, key.FieldId)))
                    columns.Add(new KeyValuePair<string, MemField>(key.FieldName, key));
            return columns;
        }

        private static bool IsAttachment(MemField field) => ((MemDataType)field.DataDictionary).Type == BaseType.Binary || ((MemDataType)field.DataDictionary).Type == BaseType.Graphic;

        private static Recordset Records(MemSegment s, IEnumerable<DataRow> rows, bool addNew)
        {
            List<KeyValuePair<string, MemField>> columns = Columns(s);
            var table = new DataTable(s.SegmentName) { Locale = System.Globalization.CultureInfo.InvariantCulture };
            foreach (KeyValuePair<string, MemField> c in columns)
                MemSearchCriteria.AddColumn(table, c.Key, c.Value);
            foreach (DataRow row in rows)
                table.Rows.Add(columns.Select(c => IsAttachment(c.Value) ? DBNull.Value : MemSearchCriteria.Cell(row, c.Value)).ToArray());
            table.AcceptChanges();
            if (addNew)
                table.Rows.Add(table.NewRow());
            var server = new MemServer(s.P);
            return new Recordset(table) { Recalculate = row => server.Recalculate(row, columns.Select(c => c.Value)) };
        }

        // The table under a recordset: a recordset shows only its live rows, saving needs the deleted ones too.
        private static DataTable TableOf(object recordset) => ((Recordset)recordset).Table;

        private static MemField Key(MemSegment s) => (MemField)s.Table.PrimaryKeyField;

        /// <summary>A secondary's rows: its link field holds the primary's id; ordered by its sort field.</summary>
        private static IEnumerable<DataRow> Linked(MemSegment s, byte[] primaryId)
        {
            IEnumerable<DataRow> rows = s.Sys.Rows(s.Table.TableName, ((MemField)s.LinkField).FieldName, primaryId);
            var sort = (MemField)s.SortField;
            if (sort == null)
                return rows;
            return s.SortDescending ? rows.OrderByDescending(r => MemSearchCriteria.Cell(r, sort), CellComparer.Instance) : rows.OrderBy(r => MemSearchCriteria.Cell(r, sort), CellComparer.Instance);
        }

        internal static object New(MemForm form)
        {
            return Sections(form).Select((s, i) => (object)Records(s, Enumerable.Empty<DataRow>(), i == 0)).ToArray();
        }

        internal static object Load(MemForm form, byte[] rowId)
        {
            List<MemSegment> sections = Sections(form);
            var table = (MemTable)sections[0].Table;
            form.P.Demand(table);
            DataRow record = form.Sys.RowById(table.TableName, rowId, Key(sections[0]).FieldName) ?? throw MemSystem.NotFound(rowId);
            return sections.Select((s, i) => (object)Records(s, i == 0 ? new[] { record } : Linked(s, rowId), false)).ToArray();
        }

        internal static void NewSecondary(MemForm form, string secondaryName, Recordset recordset)
        {
            MemSegment s = Section(form, secondaryName);
            if (s.AddProhibited || s.ReadOnly)
                throw new COMException("The section " + secondaryName + " takes no new rows.", MemSystem.E_ACCESSDENIED);
            recordset.AddNew();
        }

        /// <summary>Writes the recordsets' changes (checked first, then applied); returns the primary record's id.</summary>
        internal static byte[] Store(MemForm form, object recordsets, bool adding)
        {
            var sets = (object[])recordsets;
            List<MemSegment> sections = Sections(form);
            List<DataTable> tables = sets.Take(sections.Count).Select(TableOf).ToList();
            DataRow primary = tables[0]?.Rows.Cast<DataRow>().FirstOrDefault(r => r.RowState != DataRowState.Deleted);
            if (primary == null || adding != (primary.RowState == DataRowState.Added))
                throw new COMException(adding ? "No new record to add." : "No stored record to save.", MemSystem.E_INVALIDARG);
            lock (form.Sys.SyncRoot)
            {
                for (int i = 0; i < tables.Count; i++)
                    if (tables[i] != null)
                        Write(form.P, sections[i], tables[i], null, false);
                byte[] primaryId = Write(form.P, sections[0], tables[0], null, true);
                for (int i = 1; i < tables.Count; i++)
                    if (tables[i] != null)
                        Write(form.P, sections[i], tables[i], primaryId, true);
                return primaryId;
            }
        }

        private static byte[] Write(MemProfile p, MemSegment s, DataTable t, byte[] parentId, bool apply)
        {
            var table = (MemTable)s.Table;
            string pk = Key(s).FieldName;
            List<KeyValuePair<string, MemField>> columns = Columns(s).Where(c => c.Key != pk && t.Columns.Contains(c.Key)).ToList();
            string link = s.IsSecondary ? ((MemField)s.LinkField).FieldName : null;
            MemSystem sys = s.Sys;
            var server = new MemServer(p);
            foreach (DataRow r in t.Rows.Cast<DataRow>().ToList())
            {
                switch (r.RowState)
                {
                    case DataRowState.Added:
                        p.Demand(table, EnumTablePermissions.igtPerm_Insert);
                        if (!apply)
                            break;
                        if (link != null && t.Columns.Contains(link) && r.IsNull(link))
                            r[link] = parentId;
                        byte[] id = sys.NewRecordId(table.TableName);
                        DataRow added = sys.Table(table.TableName).NewRow();
                        MemSystem.Set(added, pk, id);
                        Copy(columns, r, added, false);
                        MemSystem.Set(added, "Rn_Create_User", p.MemId);
                        MemSystem.Set(added, "Rn_Create_Date", DateTime.Now);
                        sys.Table(table.TableName).Rows.Add(added);
                        server.RecalculateRecord(table.TableName, id);
                        r[pk] = id;
                        break;
                    case DataRowState.Modified:
                        p.Demand(table, EnumTablePermissions.igtPerm_Update);
                        DataRow stored = sys.RowById(table.TableName, (byte[])r[pk], pk) ?? throw MemSystem.NotFound(r[pk]);
                        if (apply)
                        {
                            Copy(columns, r, stored, true);
                            MemSystem.Set(stored, "Rn_Edit_User", p.MemId);
                            MemSystem.Set(stored, "Rn_Edit_Date", DateTime.Now);
                            server.RecalculateRecord(table.TableName, (byte[])r[pk]);
                        }
                        break;
                    case DataRowState.Deleted:
                        p.Demand(table, EnumTablePermissions.igtPerm_Delete);
                        if (apply)
                            sys.RowById(table.TableName, (byte[])r[pk, DataRowVersion.Original], pk)?.Delete();
                        break;
                }
                if (apply && parentId == null && r.RowState != DataRowState.Deleted)
                    parentId = (byte[])r[pk];
            }
            if (apply)
                t.AcceptChanges();
            return parentId;
        }

        /// <summary>Copies the row's values (a changed row: its changed values only) into the stored row.</summary>
        private static void Copy(List<KeyValuePair<string, MemField>> columns, DataRow from, DataRow to, bool changedOnly)
        {
            foreach (KeyValuePair<string, MemField> c in columns)
            {
                object value = from[c.Key];
                object original = changedOnly ? from[c.Key, DataRowVersion.Original] : null;
                if (changedOnly && (value.Equals(original) || value is byte[] a && original is byte[] b && a.SequenceEqual(b)))
                    continue;
                if (!changedOnly && value == DBNull.Value)
                    continue;
                MemServer.Store(to, c.Value, value);
            }
        }

        /// <summary>Deletes the record as a dataset does.</summary>
        internal static void Delete(MemForm form, byte[] rowId)
        {
            var table = (MemTable)Sections(form)[0].Table;
            form.P.Demand(table, EnumTablePermissions.igtPerm_Delete);
            lock (form.Sys.SyncRoot)
                MemDataset.Delete(form.Sys, table, rowId);
        }

        /// <summary>Fills the attachment column of the primary row (or of the secondary row given) with the stored bytes.</summary>
        internal static void LoadAttachment(MemForm form, object recordsets, byte[] columnId, byte[] secondaryRowId)
        {
            List<MemSegment> sections = Sections(form);
            int i = sections.FindIndex(s => (secondaryRowId != null) == s.IsSecondary && Columns(s).Any(c => Bytes.Equal(c.Value.FieldId, columnId)));
            if (i < 0)
                throw MemSystem.NotFound(columnId);
            KeyValuePair<string, MemField> column = Columns(sections[i]).First(c => Bytes.Equal(c.Value.FieldId, columnId));
            string pk = Key(sections[i]).FieldName;
            DataTable t = TableOf(((object[])recordsets)[i]);
            DataRow target = t?.Rows.Cast<DataRow>().FirstOrDefault(r => r.RowState != DataRowState.Deleted && (secondaryRowId == null || Bytes.Equal(r[pk] as byte[], secondaryRowId)))
                ?? throw MemSystem.NotFound(secondaryRowId);
            DataRow stored = form.Sys.RowById(sections[i].Table.TableName, (byte[])target[pk], pk) ?? throw MemSystem.NotFound(target[pk]);
            bool unchanged = target.RowState == DataRowState.Unchanged;
            target[column.Key] = MemSearchCriteria.Cell(stored, column.Value);
            if (unchanged)
                target.AcceptChanges();
        }
    }

    internal sealed class MemSegment : MemItem, IPrivate_Segment, IRSegment4
    {
        internal MemSegment(MemProfile profile, DataRow row) : base(profile, row, "Form_Segments_Id", "Segment_Name") { }

        private MemField FieldAt(string column) => Bin(column) == null ? null : new MemField(P, Sys.RowById("Table_Fields", Bin(column)));

        public byte[] SegmentId => MemId;
        public string SegmentName => MemName;
        public IRTable Table => new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
        public bool IsSecondary => Bool("Is_Secondary");
        public bool IsLogSecondary => Bool("Is_Log_Secondary");
        public IRTable LogSecondaryTable => IsLogSecondary ? Table : null;
        public IRField LinkField => FieldAt("Link_Field_Id");
        public IRField SortField => FieldAt("Sort_Field_Id");
        public bool SortDescending => Bool("Sort_Descending");
        public bool ReadOnly => Bool("Read_Only");
        public bool AddProhibited => Bool("Add_Prohibited");
        public bool DeleteProhibited => Bool("Delete_Prohibited");
        public IRFormFields private_DataSectionColumns => new MemFormFields(Sys.Rows("Segment_Fields", "Form_Segments_Id", MemId).OrderBy(r => MemSystem.Int(r, "Ordinal")).Select(r => new MemFormField(P, r)));
    }

    /// <summary>A form field: its table field (Field_Id) or, when disconnected, a Disconnected_Type.</summary>
    internal sealed class MemFormField : MemItem, IPrivate_FormField
    {
        internal MemFormField(MemProfile profile, DataRow row) : base(profile, row, "Segment_Fields_Id", "Unique_Name")
        {
            MemName = MemName ?? (Field2 as IRField)?.FieldName;
        }

        public byte[] FormFieldId => MemId;
        public string private_UniqueName => MemName;
        public object Field2 => Bin("Field_Id") == null ? null : new MemField(P, Sys.RowById("Table_Fields", Bin("Field_Id")));
        public object DisconnectedField => Bin("Field_Id") == null ? (object)MemName : null;
        public object DisconnectedType => Str("Disconnected_Type");
        public bool Required => Bool("Required");
        public IRFormula DefaultFormula => Str("Default_Formula") == null ? null : new MemFormula(Str("Default_Formula"));
        public string FilterParameterMap => Str("Filter_Parameter_Map");
        public IRSearch private_ForeignKeyFilter => Bin("Filter_Search_Id") == null ? null : new MemSearch(P, Sys.RowById("Saved_Lookups", Bin("Filter_Search_Id")));
    }

    /// <summary>A server task (Server_Tasks row): the .NET type it names, its workflow flags.</summary>
    internal sealed class MemServerScript : MemItem, IPrivate_ServerScript
    {
        internal MemServerScript(MemProfile profile, DataRow row) : base(profile, row, "Server_Tasks_Id", "Task_Name") { }

        public byte[] ServerScriptId => MemId;
        public string ServerScriptName => MemName;
        public string private_DisplayName => Str("Display_Name") ?? MemName;
        public string private_TypeName => Str("Type_Name");
        public string private_Path => Str("Path");
        public bool private_IsDotNet => Str("Type_Name") != null;
        public bool private_IsWorkflow => Bool("Is_Workflow");
        public bool ExecuteUsesTransaction => Bool("Uses_Transaction");
        public byte[] private_WorkflowGroupId => Bin("Workflow_Group_Id");
        public object private_DocumentationComments => Str("Documentation");
        public object private_WorkflowCompatibleMethods => (Str("Workflow_Methods") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        public object private_System => (object)P.Server ?? Sys.Name;
        public bool private_ImplementsDataTemplateMethod(string methodName) => (Str("Methods") ?? string.Empty).Split('|').Contains(methodName);

        /// <summary>An instance of the task's .NET type, found in the loaded assemblies.</summary>
        public object CreateInstance()
        {
            Type type = Type.GetType(private_TypeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(private_TypeName)).FirstOrDefault(t => t != null);
            return type == null ? throw MemSystem.NotFound(private_TypeName) : Activator.CreateInstance(type);
        }
    }

    internal sealed class MemMailStore : MemItem, IPrivate_MailStore
    {
        internal MemMailStore(MemProfile profile, DataRow row) : base(profile, row, "Mail_Stores_Id", "Mail_Store_Name") { }

        public byte[] MailStoreId => MemId;
        public string MailStoreName => MemName;
        public string EmailAddress => Str("Email_Address");
        public string MailCriteriaMatch => Str("Criteria_Match");
        public long MailStoreCheckMailTimer => Int("Check_Mail_Timer");
        public string MailStoreScriptMethod => Str("Script_Method");
        public bool Monitored => Bool("Monitored");
        public string POPServer => Str("POP_Server");
        public string POPUserName => Str("POP_User_Name");
        public string POPPassword => Str("POP_Password");
        public IRServerScript private_IRServerScript => Bin("Server_Task_Id") == null ? null : ((MemServerScripts)P.private_ServerTasks)[Bin("Server_Task_Id")];
        public IRAcknowledgeMessages AcknowledgeMessages => new MemAcknowledgeMessages(Sys.Rows("Mail_Replies", "Mail_Stores_Id", MemId).Select(r => new MemMailReply(P, r)));
    }

    internal sealed class MemMailReply : MemItem, IRAcknowledgeMessage
    {
        internal MemMailReply(MemProfile profile, DataRow row) : base(profile, row, "Mail_Replies_Id", "Description") { }

        public byte[] AcknowledgeMessageId => MemId;
        public string Description => MemName;
        public bool Match => Bool("Match");
        public IRLetterExpress LetterExpress => Bin("Mail_Merges_Id") == null ? null : new MemLetterExpress(P, Sys.RowById("Mail_Merges", Bin("Mail_Merges_Id")));
    }
}
