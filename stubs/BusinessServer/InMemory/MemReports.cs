// Stand-in for the business server: reports (Reports rows) and letters (Mail_Merges rows) of the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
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
        internal IRReportContext CreateContext() => throw new NotSupportedException();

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
        public object private_ReportDefinitionBytes => Str("Report_Definition") == null ? null : Convert.FromBase64String(Str("Report_Definition"));
        public IRCrystalParameters CrystalParameters => new MemCrystalParameters(Sys.Rows("Report_Parameters", "Reports_Id", MemId).Select(r => new MemCrystalParameter(P, r)));

        public global::Pivotal.Metadata.Database.ReportOrigin ReportOrigin
        {
            get => m_origin;
            set => m_origin = value;
        }
    }

    /// <summary>A report parameter row: Parameter_Name, Prompt, Base_Type, Default_Values ("a|b"), Minimum, Maximum, flags.</summary>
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

    /// <summary>A letter (mail merge) with its fields from Mail_Merge_Fields (Alias, Word_Alias, Field_Id, Kind).</summary>
    internal sealed class MemLetterExpress : MemItem, IPrivate_LetterExpress
    {
        internal MemLetterExpress(MemProfile profile, DataRow row) : base(profile, row, "Mail_Merges_Id", "Mail_Merge_Name") { }

        private IRLEFields Fields(string kind) => new MemLEFields(Sys.Rows("Mail_Merge_Fields", "Mail_Merges_Id", MemId)
            .Where(r => string.Equals(MemSystem.Str(r, "Kind") ?? "Template", kind, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => MemSystem.Int(r, "Sort_Index")).Select(r => new MemLEField(P, r)));

        private IRLEField Field(string kind) => ((MemLEFields)Fields(kind)).Items.FirstOrDefault();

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
        public object WordDocument => Str("Word_Document") == null ? null : Convert.FromBase64String(Str("Word_Document"));

        // Building merge data and running a merge belong to the mail-merge issue.
        public Recordset BuildRecordset(object filterType, byte[] rowId, object parms) => throw new NotSupportedException();
        public Recordset BuildRecordset2(IRSearchCriteria4 iRSearchCriteria) => throw new NotSupportedException();
        public IRStealthLESvr GetStealthLESvr() => throw new NotSupportedException();
    }

    internal sealed class MemLEField : MemItem, IPrivate_LEField
    {
        internal MemLEField(MemProfile profile, DataRow row) : base(profile, row, "Mail_Merge_Fields_Id", "Alias") { }

        public string Alias => MemName;
        public string WordAlias => Str("Word_Alias") ?? MemName;
        public IRField private_Field => new MemField(P, Sys.RowById("Table_Fields", Bin("Field_Id")));
        public bool private_CurrentUser => Bool("Current_User");
        public bool private_SortDescending => Bool("Sort_Descending");
        public int private_SortIndex => Int("Sort_Index");
        public IRFields private_LinkPath => new MemFields((Str("Link_Path") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => new MemField(P, Sys.RowById("Table_Fields", Id.Create(s).ToByteArray()))));
    }
}
