// Stand-in for the business server: reports (Reports rows) and letters (Mail_Merges rows) of the in-memory system,
// a report's run (its context) and a letter's merge recordset over the system's rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemReports : MemItems<IRReport>, IRReports
    {
        internal MemReports(IEnumerable<IRReport> items) : base(items) { }
    }

    internal sealed class MemReportDescriptions : MemItems<IRReportDescription>, IPrivate_ReportDescriptions
    {
        internal MemReportDescriptions(IEnumerable<IRReportDescription> items) : base(items) { }
        public IRReportDescription GetReportDescription(string name) => Find(name);
    }

    internal sealed class MemCrystalParameters : MemItems<IRCrystalParameter>, IRCrystalParameters
    {
        internal MemCrystalParameters(IEnumerable<IRCrystalParameter> items) : base(items) { }
    }

    internal sealed class MemLetterExpresses : MemItems<IRLetterExpress>, IRLetterExpresses
    {
        internal MemLetterExpresses(IEnumerable<IRLetterExpress> items) : base(items) { }
    }

    internal sealed class MemLEFields : MemItems<IRLEField>, IRLEFields
    {
        internal MemLEFields(IEnumerable<IRLEField> items) : base(items) { }
    }

    /// <summary>A report, also serving as its own description. Codes as the engine reads them (Source E/Q/S/A/I/R, …).</summary>
    internal sealed class MemReport : MemItem, IPrivate_Report, IPrivate_ReportDescription
    {
        /// <summary>The report's context (definition, parameters, rows), for the server-side system's CreateReportContext2.</summary>
        internal IRReportContext CreateContext() => new MemReportContext(this);

        private global::Pivotal.Metadata.Database.ReportOrigin m_origin;

        internal MemReport(MemProfile profile, DataRow row) : base(profile, row, "Reports_Id", "Report_Name")
        {
            m_origin = (global::Pivotal.Metadata.Database.ReportOrigin)Int("Report_Origin");
        }

        public byte[] Id => MemId;
        public byte[] GetId() => MemId;
        public string private_Name => MemName;
        public string GetTitle() => Str("Title") ?? MemName;
        public string GetDisplayName() => Str("Display_Name") ?? GetTitle();
        public string private_DisplayName => GetDisplayName();
        public string GetDescription() => Str("Description");
        public string Description => GetDescription();
        public string GetDestination() => Str("Destination") ?? "W";
        public string GetJoinType() => Str("Join_Type") ?? "I";
        public string GetSource() => Str("Source") ?? "E";
        public byte[] GetRecordId() => Bin("Source_Id");
        public string GetSelectionCriteriaString(string arg0, byte[] filterId) => Str("Selection_Criteria");
        public string GetSelectionCriteriaDetailString() => Str("Selection_Criteria_Detail");
        public AccessTypeEnum AccessType => (AccessTypeEnum)(int)MemProfile.Access(Row);
        public object private_AccessType => MemProfile.Access(Row);
        public byte[] CreateUser => Bin("Rn_Create_User");
        public bool IsOwnedByCurrentUser => P.IsOwner(Row);
        public byte[] private_CreatedByUserId => Bin("Rn_Create_User");
        public string private_CreatedByEmployeeName => UserName("Rn_Create_User");
        public string private_EditedByEmployeeName => UserName("Rn_Edit_User");
        public object private_EditDate => MemSystem.Date(Row, "Rn_Edit_Date");
        public IRTable private_Table => new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
        /// <summary>The definition: base64 in Report_Definition, else the file Definition_File names beside the system file.</summary>
        public object private_ReportDefinitionBytes => Str("Report_Definition") != null ? Convert.FromBase64String(Str("Report_Definition"))
            : DefinitionFile == null ? null : File.ReadAllBytes(DefinitionFile);
        internal string DefinitionFile => Str("Definition_File") == null ? null : MemReportRows.FileBeside(Sys, Str("Definition_File"));
        private IRCrystalParameters m_parameters;

        /// <summary>The parameters, part of the definition as in a report file: its Parameter elements, whose attributes are a parameter's columns; read once.</summary>
        public IRCrystalParameters CrystalParameters => m_parameters
            ?? (m_parameters = new MemCrystalParameters(MemReportRows.Parameters(private_ReportDefinitionBytes as byte[]).Select(r => new MemCrystalParameter(P, r))));

        public global::Pivotal.Metadata.Database.ReportOrigin ReportOrigin
        {
            get => m_origin;
            set => m_origin = value;
        }
    }

    /// <summary>A report parameter, a Parameter element of its definition: Parameter_Name, Prompt, Base_Type, Default_Values ("a|b"), Minimum, Maximum, flags.</summary>
    internal sealed class MemCrystalParameter : MemItem, IPrivate_CrystalParameter
    {
        internal MemCrystalParameter(MemProfile profile, DataRow row) : base(profile, row, "Report_Parameters_Id", "Parameter_Name") { }

        private string[] Defaults => (Str("Default_Values") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

        public string ParameterName => MemName;
        public string Prompt => Str("Prompt") ?? MemName;
        public BaseType ParameterType => (BaseType)Enum.Parse(typeof(BaseType), Str("Base_Type") ?? "String", true);
        public bool DisallowEditing => Bool("Disallow_Editing");
        public bool EnableDiscrete => Str("Enable_Discrete") == null || Bool("Enable_Discrete");
        public bool EnableMultipleValues => Bool("Enable_Multiple_Values");
        public bool EnableRanges => Bool("Enable_Ranges");
        public bool HasRangeLimit => Str("Minimum") != null || Str("Maximum") != null;
        public object Minimum => ConvertValue(Str("Minimum"));
        public object Maximum => ConvertValue(Str("Maximum"));
        public int NumberOfDefaultValues => Defaults.Length;
        public object GetNthDefaultValue(int index) => ConvertValue(Defaults[index]);
        public bool private_IsOptional => Bool("Is_Optional");

        /// <summary>Converts a value to the parameter's type.</summary>
        public object ConvertValue(object value)
        {
            if (value == null || value is DBNull)
                return null;
            switch (ParameterType)
            {
                case BaseType.Integer: return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                case BaseType.Currency:
                case BaseType.Double: return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                case BaseType.Boolean: return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
                case BaseType.Date:
                case BaseType.DateTime: return Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// One run of a report: the runner's filter, join type and parameter values, and the report's rows when the renderer
    /// asks for them. Its public properties are what the renderer reads: the parameter values and the standard formulas.
    /// </summary>
    internal sealed class MemReportContext : IPrivate_ReportContext
    {
        private readonly MemReport m_report;
        private readonly Dictionary<string, List<object>> m_values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        private ReportFilter m_filter;
        private ReportJoinType m_joinType;
        private object m_recordId;
        private object[] m_queryParameters;

        internal MemReportContext(MemReport report)
        {
            m_report = report;
            m_recordId = report.GetRecordId();
        }

        public string ReportDisplayName => m_report.GetDisplayName();
        public string PrintedBy => m_report.P.private_EmployeeName;
        public IDictionary Parameters => m_values;

        bool IPrivate_ReportContext.IsInternal => m_report.ReportOrigin != global::Pivotal.Metadata.Database.ReportOrigin.ExternalReport;
        object IPrivate_ReportContext.private_ReportDefinition => m_report.private_ReportDefinitionBytes;
        string IPrivate_ReportContext.private_ReportDisplayName => ReportDisplayName;

        // An external report names its own definition file.
        string IPrivate_ReportContext.private_FileName => m_report.DefinitionFile;

        void IPrivate_ReportContext.private_SetContextInformation(ReportDestination destination, ReportFilter filter, ReportJoinType joinType, object recordId, object queryParameters)
        {
            m_filter = filter;
            m_joinType = joinType;
            m_recordId = recordId ?? m_report.GetRecordId();
            m_queryParameters = queryParameters as object[];
        }

        // The string form and the 6.2-style parameter strings come only from the engine's string SetContextInformation, which nothing calls.
        void IPrivate_ReportContext.private_SetContextInformation2(string destination, string filter, string joinType, object recordId, string searchCriteria, string queryParameters, string[] queryParametersArray) => throw new NotSupportedException();
        void IPrivate_ReportContext.PassCrystalParameters(string reportParameters) => throw new NotSupportedException();
        void IPrivate_ReportContext.PassInCrystalParameter(string reportParameter) => throw new NotSupportedException();

        void IPrivate_ReportContext.SetCrystalParameter(string name, object value) => Values(name).Add(Parameter(name).ConvertValue(value));

        void IPrivate_ReportContext.SetCrystalRange(string name, object minValue, object maxValue, bool includeMin, bool includeMax)
        {
            MemCrystalParameter parameter = Parameter(name);
            Values(name).Add(string.Format(CultureInfo.InvariantCulture, "{0}{1}..{2}{3}", includeMin ? "[" : "(", parameter.ConvertValue(minValue), parameter.ConvertValue(maxValue), includeMax ? "]" : ")"));
        }

        /// <summary>The report's rows; a parameter that is not optional must have a value by now.</summary>
        object IPrivate_ReportContext.private_GetReportContextInterface(bool inProcess)
        {
            foreach (MemCrystalParameter parameter in ((MemCrystalParameters)m_report.CrystalParameters).Items)
            {
                if (!parameter.private_IsOptional && !m_values.ContainsKey(parameter.ParameterName))
                    throw new COMException("The report parameter '" + parameter.ParameterName + "' has no value.", MemSystem.E_INVALIDARG);
            }
            var table = (MemTable)m_report.private_Table;
            return MemReportRows.Table(m_report.P, table, MemReportRows.Select(m_report.P, table, m_filter, m_recordId, m_queryParameters), m_joinType == ReportJoinType.Outer);
        }

        private List<object> Values(string name)
        {
            List<object> values;
            if (!m_values.TryGetValue(name, out values))
                m_values[name] = values = new List<object>();
            return values;
        }

        private MemCrystalParameter Parameter(string name)
        {
            return (MemCrystalParameter)((MemCrystalParameters)m_report.CrystalParameters).Find(name)
                ?? throw new COMException("The report has no parameter '" + name + "'.", MemSystem.E_INVALIDARG);
        }
    }

    /// <summary>A letter (mail merge) with its fields from Mail_Merge_Fields (Alias, Word_Alias, Field_Id, Kind).</summary>
    internal sealed class MemLetterExpress : MemItem, IPrivate_LetterExpress
    {
        internal MemLetterExpress(MemProfile profile, DataRow row) : base(profile, row, "Mail_Merges_Id", "Mail_Merge_Name") { }

        private DataTable m_definition;

        // A user letter's definition, read once: its fields, with its template as the extended property "Template"; null for a system letter.
        private DataTable Definition => m_definition ?? (Str("Definition") == null ? null : m_definition = RSysClntClass.LetterFields(Convert.FromBase64String(Str("Definition"))));

        // A letter saved with a definition (a user letter) has the fields of its definition, else its Mail_Merge_Fields rows.
        private IEnumerable<DataRow> FieldRows => Definition != null ? Definition.Rows.Cast<DataRow>()
            : Sys.Rows("Mail_Merge_Fields", "Mail_Merges_Id", MemId).OrderBy(r => MemSystem.Int(r, "Sort_Index"));

        private IRLEFields Fields(string kind) => new MemLEFields(FieldRows
            .Where(r => string.Equals(MemSystem.Str(r, "Kind") ?? "Template", kind, StringComparison.OrdinalIgnoreCase)).Select(r => new MemLEField(P, r)));

        // A user letter's e-mail (fax) field is its first character field of the Mail (Fax) subtype, as the engine finds its columns.
        private IRLEField Field(string kind) => Definition == null ? ((MemLEFields)Fields(kind)).Items.FirstOrDefault()
            : AllFields.FirstOrDefault(f => ((MemField)f.private_Field).DataDictionary is MemDataType type && type.Type == BaseType.String
                && type.DataAttribute == (kind == "Email" ? SubType.Mail : SubType.Fax));

        public byte[] MailMergeId => MemId;
        public string private_Name => MemName;
        public string Title => Str("Title") ?? MemName;
        public string MergeSubject => Str("Subject");
        public int FilterType => Int("Filter_Type");
        public byte[] FilterId => Bin("Filter_Id");
        public string EmailBodyAlias => Str("Email_Body_Alias");
        public string MessageIdAlias => Str("Message_Id_Alias");
        public IRLEFields TemplateFields => Fields("Template");
        public IRLEFields DescriptorFields => Fields("Descriptor");
        public IRLEFields IdFields => Fields("Id");
        public IRLEField EmailField => Field("Email");
        public IRLEField FaxField => Field("Fax");
        public AccessType private_AccessType => MemProfile.Access(Row);
        public EnumObjectPermissions private_Permissions => P.get_LetterExpressPermissions(MemId);
        public bool private_IsOwnedByCurrentUser => P.IsOwner(Row);
        public byte[] private_CreatedByUserId => Bin("Rn_Create_User");
        public string private_CreatedByEmployeeName => UserName("Rn_Create_User");
        public string private_EditedByEmployeeName => UserName("Rn_Edit_User");
        public IRTable private_Table => new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
        public string private_BinaryDocColumnName => Str("Binary_Doc_Column");
        public string private_TextDocColumnName => Str("Text_Doc_Column");

        internal IEnumerable<MemLEField> AllFields => FieldRows.Select(r => new MemLEField(P, r));

        /// <summary>The template: the one its definition holds, base64 in Word_Document, else the file Template_File names beside the system file, else empty.</summary>
        public object WordDocument => Definition != null ? Definition.ExtendedProperties["Template"]
            : Str("Word_Document") != null ? Convert.FromBase64String(Str("Word_Document"))
            : Str("Template_File") == null ? new byte[0] : File.ReadAllBytes(MemReportRows.FileBeside(Sys, Str("Template_File")));

        /// <summary>The merge rows of a filter (none, a static list, a search with its parameter values, one row).</summary>
        public Recordset BuildRecordset(object filterType, byte[] rowId, object parms)
        {
            var table = (MemTable)private_Table;
            ReportFilter filter = MemReportRows.Filter((MailMergeFilterType)Convert.ToInt32(filterType, CultureInfo.InvariantCulture));
            return MemReportRows.MergeRecordset(P, AllFields, MemReportRows.Select(P, table, filter, rowId, parms as object[]), FilterType == (int)MailMergeJoinType.Outer, this);
        }

        /// <summary>The merge rows of a search's criteria.</summary>
        public Recordset BuildRecordset2(IRSearchCriteria4 iRSearchCriteria)
        {
            var table = (MemTable)private_Table;
            return MemReportRows.MergeRecordset(P, AllFields, MemReportRows.ById(P, table, MemReportRows.Ids(iRSearchCriteria, MemReportRows.Key(table))), FilterType == (int)MailMergeJoinType.Outer, this);
        }

        public IRStealthLESvr GetStealthLESvr() => new MemStealthLESvr(this);
    }

    internal sealed class MemLEField : MemItem, IPrivate_LEField
    {
        internal MemLEField(MemProfile profile, DataRow row) : base(profile, row, "Mail_Merge_Fields_Id", "Alias") { }

        public string Alias => MemName;
        // As the engine names a letter's column in a template: the current user's label, else its table and field name, without the characters Word refuses.
        public string WordAlias => Str("Word_Alias") ?? (private_CurrentUser ? "Current_User_" + Word(Column.UntranslatedFieldLabel, "").Replace('.', '_').Replace(' ', '_')
            : Regex.Replace(Column.Table.TableName, "^Rn_", "", RegexOptions.IgnoreCase) + "_" + Word(Column.FieldName, "."));

        private MemField Column => (MemField)private_Field;
        private static string Word(string name, string refused) => new string(name.Where(c => (",!#$%&()*+-/:;<=>\\?@[]^_`{}|~" + refused).IndexOf(c) < 0).ToArray());

        public IRField private_Field => new MemField(P, Sys.RowById("Table_Fields", Bin("Field_Id")));
        public bool private_CurrentUser => Bool("Current_User");
        public bool private_SortDescending => Bool("Sort_Descending");
        public int private_SortIndex => Int("Sort_Index");
        public IRFields private_LinkPath => new MemFields((Str("Link_Path") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => new MemField(P, Sys.RowById("Table_Fields", Id.Create(s).ToByteArray()))));
    }

    /// <summary>The records a report or a letter runs over: a table's rows chosen by a filter, laid out as a table.</summary>
    internal static class MemReportRows
    {
        internal static string FileBeside(MemSystem system, string name) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(MemSystem.FileFor(system.Name))), name);

        /// <summary>The rows a letter's filter type chooses, as a report filter.</summary>
        internal static ReportFilter Filter(MailMergeFilterType filter)
        {
            return filter == MailMergeFilterType.StaticList ? ReportFilter.StaticList
                : filter == MailMergeFilterType.Search ? ReportFilter.QueryResult
                : filter == MailMergeFilterType.SingleRow ? ReportFilter.SingleRow : ReportFilter.AllRows;
        }

        /// <summary>A definition's Parameter elements as rows, one column per attribute; none for a definition that is not XML.</summary>
        internal static IEnumerable<DataRow> Parameters(byte[] definition)
        {
            var parameters = new DataTable("Report_Parameters") { Locale = CultureInfo.InvariantCulture };
            var document = new XmlDocument();
            if (definition != null && definition.Length > 0 && definition[0] == (byte)'<')
                document.Load(new MemoryStream(definition));
            List<XmlElement> elements = document.DocumentElement?.SelectNodes("Parameter").Cast<XmlElement>().ToList() ?? new List<XmlElement>();
            foreach (string name in elements.SelectMany(e => e.Attributes.Cast<XmlAttribute>()).Select(a => a.Name).Distinct())
                parameters.Columns.Add(name);
            foreach (XmlElement element in elements)
                parameters.Rows.Add(parameters.Columns.Cast<DataColumn>().Select(c => element.HasAttribute(c.ColumnName) ? (object)element.GetAttribute(c.ColumnName) : DBNull.Value).ToArray());
            return parameters.Rows.Cast<DataRow>().ToList();
        }

        internal static string Key(MemTable table) => ((IPrivate_Field)table.PrimaryKeyField).FieldName;

        private static List<MemField> Fields(IRTable table) => ((MemFields)((IPrivate_Table)table).Fields).Items.Cast<MemField>().ToList();

        private static Type ClrType(MemField field) => MemSearchCriteria.ClrType(((MemDataType)field.DataDictionary).Type);

        /// <summary>All rows, one row or the rows of given ids (Prompt), a static list's rows, or a stored search's results (with its parameter values).</summary>
        internal static IEnumerable<DataRow> Select(MemProfile p, MemTable table, ReportFilter filter, object id, object[] parameters)
        {
            p.Demand(table);
            switch (filter)
            {
                case ReportFilter.AllRows:
                    return p.System.Rows(table.TableName).ToList();
                case ReportFilter.SingleRow:
                case ReportFilter.Prompt:
                    return ById(p, table, (id as object[] ?? new[] { id }).Select(Bytes.Of).ToList());
                case ReportFilter.StaticList:
                    return ById(p, table, p.System.Rows("Saved_List_Items", "Saved_Lists_Id", Bytes.Of(id)).Select(r => MemSystem.Bin(r, "Record_Id")).ToList());
                default:
                    DataRow search = p.System.RowById("Saved_Lookups", Bytes.Of(id)) ?? throw MemSystem.NotFound(id);
                    MemSearchCriteria criteria = MemSearchCriteria.Stored(new MemSearch(p, search));
                    foreach (object value in parameters ?? new object[0])
                        criteria.Parameter = value;
                    return ById(p, table, Ids(criteria, Key(table)));
            }
        }

        /// <summary>The rows of the ids, in their order.</summary>
        internal static IEnumerable<DataRow> ById(MemProfile p, MemTable table, List<byte[]> ids)
        {
            string key = Key(table);
            return ids.Select(id => p.System.RowById(table.TableName, id, key)).Where(r => r != null).ToList();
        }

        internal static List<byte[]> Ids(IRSearchCriteria criteria, string key)
        {
            var ids = new List<byte[]>();
            Recordset results = criteria.LoadSearchResults();
            for (results.MoveFirst(); !results.EOF; results.MoveNext())
                ids.Add(Bytes.Of(results.Fields[key].Value));
            return ids;
        }

        /// <summary>
        /// A report's rows: the table's fields, then the fields of each table a foreign key refers to ("Company.Company_Name").
        /// An inner join drops a row whose foreign key finds no row; an outer join keeps it with empty cells.
        /// </summary>
        internal static DataTable Table(MemProfile p, MemTable table, IEnumerable<DataRow> rows, bool outer)
        {
            List<MemField> fields = Fields(table);
            List<MemField> links = fields.Where(f => f.ForeignField != null).ToList();
            var result = new DataTable(table.TableName) { Locale = CultureInfo.InvariantCulture };
            foreach (MemField f in fields)
                result.Columns.Add(f.FieldName, ClrType(f));
            foreach (MemField link in links)
            {
                var target = (MemTable)((MemField)link.ForeignField).Table;
                foreach (MemField f in Fields(target))
                    result.Columns.Add(target.TableName + "." + f.FieldName, ClrType(f));
            }
            foreach (DataRow row in rows)
            {
                var values = fields.Select(f => MemSearchCriteria.Cell(row, f)).ToList();
                bool unmatched = false;
                foreach (MemField link in links)
                {
                    DataRow target = Follow(p, row, link);
                    unmatched |= target == null;
                    values.AddRange(Fields(((MemField)link.ForeignField).Table).Select(f => target == null ? DBNull.Value : MemSearchCriteria.Cell(target, f)));
                }
                if (outer || !unmatched)
                    result.Rows.Add(values.ToArray());
            }
            result.AcceptChanges();
            return result;
        }

        /// <summary>The row a foreign key field of a row refers to, or null.</summary>
        private static DataRow Follow(MemProfile p, DataRow row, MemField link)
        {
            var target = (MemField)link.ForeignField;
            return row == null ? null : p.System.RowById(((IPrivate_Table)target.Table).TableName, MemSystem.Bin(row, link.FieldName), target.FieldName);
        }

        /// <summary>
        /// A letter's merge rows: one column per letter field (its alias), read from the record, or from the signed-in user's
        /// row for a current-user field, along the field's link path; then the letter's body, message-id and document columns.
        /// An inner join (the letter's filter type 0) drops a record whose link path finds no row.
        /// </summary>
        internal static Recordset MergeRecordset(MemProfile p, IEnumerable<MemLEField> letterFields, IEnumerable<DataRow> rows, bool outer, IPrivate_LetterExpress letter)
        {
            List<MemLEField> fields = letterFields.ToList();
            var result = new DataTable("LetterExpress") { Locale = CultureInfo.InvariantCulture };
            foreach (MemLEField f in fields)
                result.Columns.Add(f.Alias, ClrType((MemField)f.private_Field));
            foreach (string name in new[] { letter?.EmailBodyAlias, letter?.MessageIdAlias, letter?.private_TextDocColumnName }.Where(n => n != null))
                result.Columns.Add(name, typeof(string));
            if (letter?.private_BinaryDocColumnName != null)
                result.Columns.Add(letter.private_BinaryDocColumnName, typeof(byte[]));
            foreach (DataRow row in rows)
            {
                var values = new List<object>();
                bool unmatched = false;
                foreach (MemLEField f in fields)
                {
                    DataRow source = f.private_CurrentUser ? p.Row : row;
                    foreach (MemField link in ((MemFields)f.private_LinkPath).Items.Cast<MemField>())
                        source = Follow(p, source, link);
                    unmatched |= source == null;
                    values.Add(source == null ? DBNull.Value : MemSearchCriteria.Cell(source, (MemField)f.private_Field));
                }
                if (outer || !unmatched)
                    result.Rows.Add(values.Concat(Enumerable.Repeat((object)DBNull.Value, result.Columns.Count - values.Count)).ToArray());
            }
            result.AcceptChanges();
            return new Recordset(result);
        }
    }
}
