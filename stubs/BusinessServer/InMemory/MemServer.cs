// Stand-in for the business server's server-side system object (Pivotal.Interop.Com IRSystem / IPrivate_System) and its datasets, over the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Formulas;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com.InMemory
{
    /// <summary>
    /// The system object that the business server hands to managed code (SystemServer) for one signed-in user:
    /// datasets over the rows of the in-memory system, transaction scopes, licences, tickles, groups and expressions.
    /// Made with <c>new MemServer(profile)</c>; its own profile serves the user's server tasks with this object as their system.
    /// </summary>
    internal sealed class MemServer : IPrivate_System
    {
        // The licence server's refusal: an error of the business server's own range (the engine reports it as an EngineException).
        internal const int E_LICENSEREFUSED = unchecked((int)0x8004C020);

        private readonly MemStatistics m_statistics = new MemStatistics();
        // One entry per open transaction scope: whether it completed. Touched only while the scope holds the system's lock.
        private readonly Stack<bool> m_scopes = new Stack<bool>();
        private bool m_doomed;
        private UserProfile m_userProfile;

        internal readonly MemProfile P;

        internal MemServer(MemProfile profile)
        {
            P = new MemProfile(profile.System, profile.Row) { Server = this };
        }

        internal MemSystem Sys => P.System;

        /// <summary>The engine's view of the user, as a server task sees it (formulas resolve tables and columns through it).</summary>
        internal UserProfile UserProfile => m_userProfile ?? (m_userProfile = SystemServer.Create(this).UserProfile);

        public string SystemName => Sys.Name;
        public string BusinessString => MemSystem.Str(Sys.Info, "Business_String");
        public string EnterpriseString => MemSystem.Str(Sys.Info, "Enterprise_String");
        public string private_BMSchema => MemSystem.Str(Sys.Info, "BM_Schema");
        public string private_EDSchema => MemSystem.Str(Sys.Info, "ED_Schema");
        public IRSystemFlags private_BMSystemFlags => new MemSystemFlags(Sys, "BM");
        public IRSystemFlags private_EDSystemFlags => new MemSystemFlags(Sys, "ED");
        public bool private_IsMobile => MemSystem.Bool(Sys.Info, "Is_Mobile");
        public int private_ServerVersion => MemSystem.Int(Sys.Info, "Server_Version");
        public bool private_UntypedServerTaskMethodExceptions => MemSystem.Bool(Sys.Info, "Untyped_Server_Task_Method_Exceptions");
        public CRServerBrand ServerBrand => string.Equals(MemSystem.Str(Sys.Info, "Server_Brand"), "Oracle", StringComparison.OrdinalIgnoreCase) ? CRServerBrand.crServerBrandOracle : CRServerBrand.crServerBrandSQLServer;
        public int private_CurrentThreadId => Thread.CurrentThread.ManagedThreadId;
        public object private_GetServerBuildDate() => MemSystem.Date(Sys.Info, "Build_Date");
        public string private_GetReleaseVersion() => MemSystem.Str(Sys.Info, "Release_Version");
        public IRUserSecurity GetUserSecurity() => P;
        public IRStatisticsControl GetStatisticsControl() => m_statistics;
        public object CreateDataset() => new MemDataset(this);

        // Served by the parts of the client that own them.
        public IRReports Reports => new MemReports(((MemReports)P.private_SystemReports).Items.Concat(((MemReports)P.private_UserReports).Items));
        public IRReportContext CreateReportContext2(IRReport report) => ((MemReport)report).CreateContext();
        public IRSearch private_CreateNewSearch() => P.private_CreateNewSearch();
        public IRSearch private_DuplicateSearch(IRSearch search) => P.private_DuplicateSearch(search);
        public object private_GetMetaCollection(string metatypeInfo, bool typeIsCollection) => RSysClntClass.GetMetaCollection(P, metatypeInfo, typeIsCollection);
        public Recordset private_BuildMailMergeRecordset(IRLetterExpress letterExpress, MailMergeFilterType filterType, byte[] rowId, object parameters) => letterExpress.BuildRecordset(filterType, rowId, parameters);

        public IRItems private_LoadDescriptors(byte[] id, object startId, string startPrefix, int maxCount, SortDirectionEnum sortDirection, bool succeeding, object searchId, object[] searchParameterValues)
            => RSysClntClass.LoadDescriptors(P, id, startId, startPrefix, maxCount, sortDirection, succeeding, searchId, searchParameterValues);

        public Recordset private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 searchCriteria, LEFilterType filterType, byte[] rowId, object[] parameters, out IRLEFields descriptorColumns, out IRLEFields keyColumns)
            => RSysClntClass.BuildLERecordset3(P, mergeDef, joinType, tableId, filterId, searchCriteria, filterType, rowId, parameters, out descriptorColumns, out keyColumns);

        // A transaction scope holds the system's lock; the outermost scope keeps the rows' changes only when every scope inside it completed.
        public void private_Enter(int transactionTimeout)
        {
            Monitor.Enter(Sys.SyncRoot);
            if (m_scopes.Count == 0)
            {
                Sys.Data.AcceptChanges();
                m_doomed = false;
            }
            m_scopes.Push(false);
        }

        public void private_Complete()
        {
            m_scopes.Pop();
            m_scopes.Push(true);
        }

        public void private_Leave()
        {
            m_doomed |= !m_scopes.Pop();
            if (m_scopes.Count == 0 && m_doomed)
                Sys.Data.RejectChanges();
            Monitor.Exit(Sys.SyncRoot);
        }

        public void AssignLicense(string userName) => throw new COMException("The licence server refuses a licence for '" + userName + "'.", E_LICENSEREFUSED);
        public void UnassignLicense(string userName) => throw new COMException("The licence server refuses to release the licence of '" + userName + "'.", E_LICENSEREFUSED);

        public void DoTickleRecord(byte[] tableId, byte[] rowId) => Tickle(tableId, rowId, MemTickleKind.Row);
        public void DoTickleTable(byte[] tableId) => Tickle(tableId, null, MemTickleKind.Table);

        public void private_DoTicklePartialTable(byte[] tableId, object[] ids)
        {
            foreach (object id in ids)
                Tickle(tableId, (byte[])id, MemTickleKind.PartialTable);
        }

        private void Tickle(byte[] tableId, byte[] rowId, MemTickleKind kind)
        {
            if (Sys.RowById("Tables", tableId) == null)
                throw MemSystem.NotFound(tableId);
            Sys.Notifications.Enqueue(new MemTickle(tableId, rowId, kind));
        }

        /// <summary>The user's groups (Group_Members) when the user, by login name or id, is of the security type (Users.Security_Type, default Intranet).</summary>
        public IRGroups private_GetSecurityGroupsForUser(string securityTypeName, object userNameOrId)
        {
            byte[] id = Bytes.Of(userNameOrId);
            DataRow user = id != null ? Sys.RowById("Users", id) : MemProfile.FindUser(Sys, (string)userNameOrId);
            if (user == null || !string.Equals(MemSystem.Str(user, "Security_Type") ?? "Intranet", securityTypeName, StringComparison.OrdinalIgnoreCase))
                throw MemSystem.NotFound(userNameOrId);
            return new MemGroups(Sys.Rows("Group_Members", "Users_Id", MemSystem.Bin(user, "Users_Id"))
                .Select(r => Sys.RowById("Security_Groups", MemSystem.Bin(r, "Security_Groups_Id"))).Where(r => r != null).Select(r => new MemGroup(P, r)));
        }

        /// <summary>Evaluates the expression (a 6-byte header, then the project's formula stream) with the workflow's variables (name/value pairs).</summary>
        public object private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; variables != null && i + 1 < variables.Length; i += 2)
                values[(string)variables[i]] = variables[i + 1];
            object value = Evaluate(expression, 6, null, values);
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            if (resultType == BaseType.Id)
                return Bytes.Of(value) ?? Id.Create(value)?.ToByteArray();
            Type type = MemSearchCriteria.ClrType(resultType);
            return value is IConvertible && type != typeof(byte[]) ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture) : value;
        }

        /// <summary>Recomputes the row's formula fields (Table_Fields.Compiled_Formula, a formula stream) from its other cells.</summary>
        public void RecalculateRecord(string tableName, byte[] rowId)
        {
            DataRow tableRow = Sys.Row("Tables", "Table_Name", tableName) ?? throw MemSystem.NotFound(tableName);
            var table = new MemTable(P, tableRow);
            List<MemField> fields = ((MemFields)table.Fields).Items.Cast<MemField>().ToList();
            lock (Sys.SyncRoot)
            {
                DataRow stored = Sys.Row(tableName, table.PrimaryKeyField.FieldName, rowId) ?? throw MemSystem.NotFound(rowId);
                var data = new DataTable(tableName) { Locale = CultureInfo.InvariantCulture };
                foreach (MemField f in fields)
                    data.Columns.Add(f.FieldName, MemSearchCriteria.ClrType(((MemDataType)f.DataDictionary).Type));
                DataRow row = data.Rows.Add(fields.Select(f => MemSearchCriteria.Cell(stored, f)).ToArray());
                foreach (MemField f in Recalculate(row, fields))
                    Store(stored, f, row[f.FieldName]);
            }
        }

        /// <summary>Computes the row's formula fields (its columns named as the fields) from its other cells; returns them.</summary>
        internal List<MemField> Recalculate(DataRow row, IEnumerable<MemField> fields)
        {
            List<MemField> formulas = fields.Where(f => f.Str("Compiled_Formula") != null).ToList();
            foreach (MemField f in formulas)
                row[f.FieldName] = Evaluate(Convert.FromBase64String(f.Str("Compiled_Formula")), 0, row, null) ?? DBNull.Value;
            return formulas;
        }

        /// <summary>Runs a formula stream with the project's formula code; workflow variables become constants of their values, the row's fields operands of their fields' types.</summary>
        internal object Evaluate(byte[] stream, int offset, DataRow row, IDictionary<string, object> variables)
        {
            var context = new FormulaContext(UserProfile, null) { CurrentDataRow = row };
            using (var reader = new BinaryReader(new MemoryStream(stream, offset, stream.Length - offset, false), Encoding.Unicode))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    FormulaNode node = FormulaNodeDelegates.Create[(int)reader.ReadUInt32()](reader);
                    if (node is WorkflowVariableNode variable)
                    {
                        object value;
                        if (variables == null || !variables.TryGetValue(variable.VariableName, out value))
                            throw new COMException("Unknown workflow variable '" + variable.VariableName + "'.", MemSystem.E_INVALIDARG);
                        node = Constant(value);
                    }
                    else if (node is ColumnRefNode column && row != null)
                    {
                        // The engine resolves column references by table only on the proxy path: the row's cell, of its field's type, is the value.
                        var field = new MemField(P, Sys.RowById("Table_Fields", column.ColumnId.ToByteArray()));
                        BaseType type = ((MemDataType)field.DataDictionary).Type;
                        context.ValueStack.Push(new FormulaOperand { Value = FormulaContext.GetDataValue(row, field.FieldName, type), OperandType = (FormulaOperandType)type });
                        continue;
                    }
                    node.DataEvaluate(context);
                }
            }
            if (context.ValueStack.Count != 1)
                throw new COMException("The expression does not give one value.", MemSystem.E_INVALIDARG);
            return context.ValueStack.Pop().Value;
        }

        private static FormulaNode Constant(object value)
        {
            switch (value)
            {
                case null: case DBNull _: return new NullValueNode();
                case string s: return new StringNode { String = s };
                case int i: return new IntegerNode { Integer = i };
                case byte b: return new IntegerNode { Integer = b };
                case double d: return new NumberNode { Number = d };
                case bool b: return new BooleanNode { Boolean = b };
                case DateTime t: return new TimestampNode { Timestamp = t };
                case byte[] id when id.Length == Id.IdLength: return new IdNode { Id = Id.Create(id) };
                default: throw new COMException("A workflow variable of type " + value.GetType().Name + " has no formula value.", MemSystem.E_INVALIDARG);
            }
        }

        /// <summary>Writes a typed value into a cell of the system file: ids as hex, binaries as base64.</summary>
        internal static void Store(DataRow row, MemField field, object value)
        {
            value = value == DBNull.Value ? null : value;
            BaseType type = ((MemDataType)field.DataDictionary).Type;
            MemSystem.Set(row, field.FieldName, value is byte[] && type != BaseType.Id ? Convert.ToBase64String((byte[])value) : value);
        }
    }

    /// <summary>
    /// A dataset: a table's rows as a Recordset of the appended fields, by primary key, by a foreign key (LinkField)
    /// or by a search's query and parameters; sorted, paged and counted. Saving writes a Recordset's batch back.
    /// </summary>
    internal sealed class MemDataset : IPrivate_Dataset, IRDatasetFields
    {
        internal const string FloatEditDate = "Rn_Float_Edit_Date";
        // Another user saved the record after it was read (its Rn_Edit_Date moved on).
        internal const int E_RECORDCHANGED = unchecked((int)0x8004C021);

        private readonly MemServer m_server;
        private readonly List<byte[]> m_fields = new List<byte[]>();
        private readonly SortedDictionary<int, object> m_parameters = new SortedDictionary<int, object>();
        private byte[] m_tableId;
        private string m_tableName;
        private bool m_ignorePermissions;
        private bool m_includeFloatEditDate;
        private bool m_useSpecifiedCreateUserId;
        private int m_start = 1;
        private int m_max = int.MaxValue;
        private object[] m_descriptorColumns;
        private object[] m_sortColumns;
        private byte[] m_queryBlob;
        private byte[] m_linkField;
        private IRQuery m_query;

        internal MemDataset(MemServer server)
        {
            m_server = server;
        }

        private MemProfile P => m_server.P;
        private MemSystem Sys => P.System;

        public int CountOfMatchingRecords { get; private set; }
        public bool CountOfMatchingRecordsRequestFlag { set { } }
        public IRDatasetFields Fields => this;
        public bool IgnorePermissions { set => m_ignorePermissions = value; }
        public byte[] LinkField { set => m_linkField = value; }
        public int MaxRowCount { set => m_max = value; }
        public object[] private_DescriptorColumns { set => m_descriptorColumns = value; }
        public bool private_IncludeFloatEditDate { set => m_includeFloatEditDate = value; }
        public byte[] private_QueryBlob { set => m_queryBlob = value; }
        public object[] private_SortColumns { set => m_sortColumns = value; }
        public bool private_UseSpecifiedCreateUserId { set => m_useSpecifiedCreateUserId = value; }
        public IRQuery Query { set => m_query = value; }
        public int StartRecord { set => m_start = value; }
        public byte[] TableId { set => m_tableId = value; }
        public string TableName { set => m_tableName = value; }

        public void Append(object fieldId) => m_fields.Add(Bytes.Of(fieldId));
        public void SetParameter(int index, object value) => m_parameters[index] = value;

        private MemTable Table
        {
            get
            {
                DataRow row = m_tableId != null ? Sys.RowById("Tables", m_tableId) : Sys.Row("Tables", "Table_Name", m_tableName);
                return row == null ? throw MemSystem.NotFound((object)m_tableId ?? m_tableName) : new MemTable(P, row);
            }
        }

        private void Demand(MemTable table, EnumTablePermissions permission)
        {
            if (!m_ignorePermissions)
                P.Demand(table, permission);
        }

        private MemField Field(MemTable table, object id)
        {
            DataRow row = Sys.RowById("Table_Fields", Bytes.Of(id) ?? Id.Create(id)?.ToByteArray());
            return row == null || !Bytes.Equal(MemSystem.Bin(row, "Table_Id"), table.TableId) ? throw MemSystem.NotFound(id) : new MemField(P, row);
        }

        /// <summary>The appended fields, after the table's primary key when it is not among them: a saved record needs its id.</summary>
        private List<MemField> RecordFields(MemTable table)
        {
            List<MemField> fields = m_fields.Select(f => Field(table, f)).ToList();
            var pk = (MemField)table.PrimaryKeyField;
            return fields.Any(f => Bytes.Equal(f.FieldId, pk.FieldId)) ? fields : new[] { pk }.Concat(fields).ToList();
        }

        /// <summary>The recordset's columns: the fields, a descriptor per descriptor column, and the edit-date stamp when asked.</summary>
        private DataTable Schema(MemTable table, List<MemField> fields, List<MemField> descriptors)
        {
            var schema = new DataTable(table.TableName) { Locale = CultureInfo.InvariantCulture };
            foreach (MemField f in fields)
                MemSearchCriteria.AddColumn(schema, f.FieldName, f);
            foreach (MemField f in descriptors)
                schema.Columns.Add(f.DescriptorName, typeof(string));
            if (m_includeFloatEditDate)
                schema.Columns.Add(FloatEditDate, typeof(DateTime));
            return schema;
        }

        public Recordset BuildNewRecordset()
        {
            MemTable table = Table;
            return new Recordset(Schema(table, RecordFields(table), new List<MemField>()));
        }

        public Recordset private_BuildRecordset(object parameter, bool disableLockHintReadCommittedLock) => BuildRecordset(parameter);

        public Recordset BuildRecordset(object parameter)
        {
            MemTable table = Table;
            Demand(table, EnumTablePermissions.igtPerm_Query);
            List<MemField> fields = RecordFields(table);
            List<MemField> descriptors = (m_descriptorColumns ?? new object[0]).Select(c => Field(table, c)).ToList();
            List<DataRow> rows = Sort(table, Matching(table, Bytes.Of(parameter))).ToList();
            CountOfMatchingRecords = rows.Count;

            DataTable result = Schema(table, fields, descriptors);
            foreach (DataRow row in rows.Skip(Math.Max(0, m_start - 1)).Take(m_max))
            {
                var values = fields.Select(f => MemSearchCriteria.Cell(row, f)).Concat(descriptors.Select(f => (object)Descriptor(f, MemSystem.Bin(row, f.FieldName)) ?? DBNull.Value)).ToList();
                if (m_includeFloatEditDate)
                    values.Add(MemSystem.Date(row, "Rn_Edit_Date") ?? DBNull.Value);
                result.Rows.Add(values.ToArray());
            }
            result.AcceptChanges();
            return new Recordset(result);
        }

        /// <summary>The rows: of the search's query (its stored conditions, the set parameters and any query tree), else by key, else all.</summary>
        private IEnumerable<DataRow> Matching(MemTable table, byte[] key)
        {
            string pk = table.PrimaryKeyField.FieldName;
            IEnumerable<DataRow> rows = Sys.Rows(table.TableName);
            if (m_query != null)
            {
                DataRow stored = Sys.RowById("Saved_Lookups", m_query.QueryId) ?? Sys.Table("Saved_Lookups").NewRow();
                MemSearchCriteria criteria = MemSearchCriteria.Stored(new MemSearch(P, stored) { Table = table });
                foreach (object value in m_parameters.Values)
                    criteria.Parameter = value;
                if (m_queryBlob != null)
                    criteria.QueryBLOB = m_queryBlob;
                criteria.private_IgnorePermissions = m_ignorePermissions;
                return MemReportRows.ById(P, table, MemReportRows.Ids(criteria, pk));
            }
            if (key == null)
                return rows;
            string column = m_linkField != null ? Field(table, m_linkField).FieldName : pk;
            return rows.Where(r => Bytes.Equal(MemSystem.Bin(r, column), key));
        }

        // Each sort column is {column id string, 1 ascending / 2 descending}, the first one first.
        private IEnumerable<DataRow> Sort(MemTable table, IEnumerable<DataRow> rows)
        {
            IOrderedEnumerable<DataRow> ordered = null;
            foreach (object[] pair in (m_sortColumns ?? new object[0]).Cast<object[]>())
            {
                MemField field = Field(table, pair[0]);
                Func<DataRow, object> key = r => MemSearchCriteria.Cell(r, field);
                bool down = Convert.ToInt32(pair[1], CultureInfo.InvariantCulture) == (int)DordeLix.Pivotal.Engine.DataServices.SortDirection.Descending;
                ordered = ordered == null ? (down ? rows.OrderByDescending(key, CellComparer.Instance) : rows.OrderBy(key, CellComparer.Instance))
                    : (down ? ordered.ThenByDescending(key, CellComparer.Instance) : ordered.ThenBy(key, CellComparer.Instance));
            }
            return ordered ?? rows;
        }

        /// <summary>The referenced row's Rn_Descriptor, else its value of the descriptor field of its table's form.</summary>
        private string Descriptor(MemField foreignKey, byte[] id)
        {
            var referenced = (MemField)foreignKey.ForeignField;
            if (id == null || referenced == null)
                return null;
            var table = (MemTable)referenced.Table;
            DataRow row = Sys.Row(table.TableName, referenced.FieldName, id);
            return MemSystem.Str(row, "Rn_Descriptor") ?? MemSystem.Str(row, MemSystem.Str(Sys.Row("Forms", "Table_Id", table.TableId), "Descriptor") ?? referenced.FieldName);
        }

        /// <summary>
        /// Saves the recordset's batch: added rows get new ids, changed rows must still carry the record's edit-date stamp,
        /// deleted rows and deleted ids are removed. Nothing is written when any row is refused.
        /// </summary>
        public void SaveRecordset(Recordset recordset)
        {
            MemTable table = Table;
            string pk = table.PrimaryKeyField.FieldName;
            Dictionary<string, MemField> fields = ((MemFields)table.Fields).Items.Cast<MemField>().ToDictionary(f => f.FieldName, StringComparer.OrdinalIgnoreCase);
            DataTable batch = recordset.Table;
            List<DataRow> changed = batch.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Added || r.RowState == DataRowState.Modified).ToList();
            List<byte[]> deleted = recordset.DeletedRecordIds.Cast<object>().Concat(batch.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted).Select(r => r[pk, DataRowVersion.Original]))
                .Select(Bytes.Of).Where(id => id != null && !Id.IsIdTemporary(id)).GroupBy(id => Id.Create(id).ToString()).Select(g => g.First()).ToList();
            lock (Sys.SyncRoot)
            {
                // Check every row first.
                foreach (DataRow row in changed)
                {
                    if (row.RowState == DataRowState.Added)
                    {
                        Demand(table, EnumTablePermissions.igtPerm_Insert);
                        continue;
                    }
                    Demand(table, EnumTablePermissions.igtPerm_Update);
                    DataRow stored = Sys.Row(table.TableName, pk, Bytes.Of(row[pk, DataRowVersion.Original])) ?? throw MemSystem.NotFound(row[pk, DataRowVersion.Original]);
                    if (batch.Columns.Contains(FloatEditDate) && !Equals(MemSystem.Date(stored, "Rn_Edit_Date") ?? DBNull.Value, row[FloatEditDate, DataRowVersion.Original]))
                        throw new COMException("The " + table.TableName + " record was changed by another user since it was read.", E_RECORDCHANGED);
                }
                if (deleted.Count > 0)
                    Demand(table, EnumTablePermissions.igtPerm_Delete);

                DataTable rows = Sys.Table(table.TableName);
                DateTime now = new DateTime(DateTime.Now.Ticks - DateTime.Now.Ticks % TimeSpan.TicksPerSecond);
                foreach (DataRow row in changed)
                {
                    bool added = row.RowState == DataRowState.Added;
                    DataRow stored = added ? rows.NewRow() : Sys.Row(table.TableName, pk, Bytes.Of(row[pk, DataRowVersion.Original]));
                    // The new stamp always moves on, also within the second of the last save.
                    DateTime stamp = MemSystem.Date(stored, "Rn_Edit_Date") is DateTime last && last >= now ? last.AddSeconds(1) : now;
                    foreach (DataColumn column in batch.Columns)
                    {
                        MemField field;
                        if (column.ColumnName != pk && fields.TryGetValue(column.ColumnName, out field))
                            MemServer.Store(stored, field, row[column]);
                    }
                    if (added)
                    {
                        byte[] id = Bytes.Of(row[pk]);
                        MemSystem.Set(stored, pk, id == null || Id.IsIdTemporary(id) ? Sys.NewRecordId(table.TableName) : id);
                        MemSystem.Set(stored, "Rn_Create_Date", stamp);
                        if (!m_useSpecifiedCreateUserId || MemSystem.Str(stored, "Rn_Create_User") == null)
                            MemSystem.Set(stored, "Rn_Create_User", P.MemId);
                        rows.Rows.Add(stored);
                    }
                    MemSystem.Set(stored, "Rn_Edit_Date", stamp);
                    MemSystem.Set(stored, "Rn_Edit_User", P.MemId);

                    // The batch takes the stored values back: the new id and the new stamps.
                    row[pk] = MemSystem.Bin(stored, pk);
                    foreach (string column in new[] { "Rn_Create_Date", "Rn_Edit_Date", FloatEditDate })
                        if (batch.Columns.Contains(column))
                            row[column] = MemSystem.Date(stored, column == FloatEditDate ? "Rn_Edit_Date" : column) ?? DBNull.Value;
                }
                foreach (byte[] id in deleted)
                    Delete(Sys, table, id);
                recordset.ClearBatch();
            }
        }

        public void DeleteRecord(byte[] rowId)
        {
            MemTable table = Table;
            Demand(table, EnumTablePermissions.igtPerm_Delete);
            lock (Sys.SyncRoot)
                Delete(Sys, table, rowId);
        }

        // Rows of other tables that refer to the deleted one follow their foreign key's delete action (also for a form's record).
        internal static void Delete(MemSystem sys, MemTable table, byte[] id)
        {
            DataRow stored = sys.Row(table.TableName, table.PrimaryKeyField.FieldName, id) ?? throw MemSystem.NotFound(id);
            foreach (MemField reference in ((MemFields)table.private_ReferencingForeignKeyColumns).Items.Cast<MemField>())
            {
                var referencing = (MemTable)reference.Table;
                foreach (DataRow row in sys.Rows(referencing.TableName, reference.FieldName, id).ToList())
                {
                    switch ((ForeignKeyDeleteAction)reference.private_ForeignKeyDeleteAction)
                    {
                        case ForeignKeyDeleteAction.SetNull: MemSystem.Set(row, reference.FieldName, null); break;
                        case ForeignKeyDeleteAction.Cascade: case ForeignKeyDeleteAction.JointCascade: Delete(sys, referencing, MemSystem.Bin(row, referencing.PrimaryKeyField.FieldName)); break;
                        case ForeignKeyDeleteAction.Restrict: throw new COMException("The " + table.TableName + " record is referred to by " + referencing.TableName + ".", MemSystem.E_ACCESSDENIED);
                    }
                }
            }
            stored.Delete();
        }
    }
}
