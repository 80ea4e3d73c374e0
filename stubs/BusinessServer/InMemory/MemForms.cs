// Stand-in for the business server: forms (data templates), segments, server tasks and mail stores of the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pivotal.Interop.ADODBLib;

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

        // Record data through the form is a later issue's work.
        public object AddFormData(object recordsets, ref object variantParameters) => throw new NotSupportedException();
        public void DeleteFormData(byte[] rowId, ref object variantParameters) => throw new NotSupportedException();
        public object DoAddFormData(object recordsets, ref object variantParameters) => throw new NotSupportedException();
        public void DoDeleteFormData(byte[] rowId, ref object variantParameters) => throw new NotSupportedException();
        public object DoLoadFormData(byte[] rowId, ref object variantParameters) => throw new NotSupportedException();
        public object DoNewFormData(ref object variantParameters) => throw new NotSupportedException();
        public void DoNewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset) => throw new NotSupportedException();
        public void DoSaveFormData(object recordsets, ref object variantParameters) => throw new NotSupportedException();
        public object LoadFormData(byte[] rowId, ref object variantParameters) => throw new NotSupportedException();
        public object NewFormData(ref object variantParameters) => throw new NotSupportedException();
        public void NewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset) => throw new NotSupportedException();
        public void SaveFormData(object recordsets, ref object variantParameters) => throw new NotSupportedException();
        public void LoadFormAttachment(object arg0, object byteArray, object filterColumnValue) => throw new NotSupportedException();
        public byte[] private_AddData(object irRecordsets, ref object irFormDataParameters, ref object irException) => throw new NotSupportedException();
        public void private_DeleteData(byte[] rowId, ref object irFormDataParameters, ref object irException) => throw new NotSupportedException();
        public void private_Execute(string methodName, ref object parameterObject, ref object exceptionObject) => RSysClntClass.ExecuteFormTask(P, this, methodName, ref parameterObject, ref exceptionObject);
        public object private_LoadData(byte[] rowId, ref object irFormDataParameters, ref object irException) => throw new NotSupportedException();
        public object private_NewData(ref object irFormDataParameters, ref object irException) => throw new NotSupportedException();
        public void private_NewSecondaryData(string secondaryName, ref object irFormDataParameters, Recordset recordset, ref object irException) => throw new NotSupportedException();
        public void private_SaveData(object irRecordsets, ref object irFormDataParameters, ref object irException) => throw new NotSupportedException();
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
