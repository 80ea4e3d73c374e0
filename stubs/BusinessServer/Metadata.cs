// Stand-in for the business server's COM type library (Pivotal.Interop.Com), metadata: called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRUserProfile
    {
    }

    public interface IPrivate_UserProfile : IRUserProfile
    {
        byte[] ContactId { get; }
        byte[] EmployeeId { get; }
        IRForms Forms { get; }
        string LoginType { get; }
        IRMailStores MailStores { get; }
        string private_EmailAddress { get; }
        string private_EmployeeName { get; }
        int private_LoginTypeIndex { get; }
        IRServerScripts private_ServerTasks { get; }
        IRLetterExpresses private_SystemMailMerges { get; }
        IRReports private_SystemReports { get; }
        IRSearchResultsLists private_SystemSearchResultLists { get; }
        IRLetterExpresses private_UserMailMerges { get; }
        IRReports private_UserReports { get; }
        IRSearches Searches { get; }
        IRGroups SecurityGroups { get; }
        IRTables Tables { get; }
        string TimeZone { get; }
        byte[] UserId { get; }
        string UserName { get; }
        bool get_FullTextSearchAllowed(object id);
        EnumObjectPermissions get_LetterExpressPermissions(object id);
        bool get_QuickSearchAllowed(object id);
        EnumObjectPermissions get_ReportPermissions(object id);
        IRSearchResultsList get_SearchResultsList(byte[] id);
        EnumTablePermissions get_TablePermissions(object id);
        object GetLocale();
        object private_CreateEmptyStaticList();
        IRSearch private_CreateNewSearch();
        IRReport private_CreateNewUserReport();
        void private_DeleteSearch(byte[] id);
        void private_DeleteStaticList(byte[] id);
        void private_DeleteUserMailMerge(byte[] id);
        void private_DeleteUserReport(byte[] id);
        void private_DeleteUserSearchResultsList(byte[] id);
        IRSearch private_DuplicateSearch(IRSearch iRSearch);
        object private_GetAllStaticLists();
        object private_GetClientFile(byte[] id);
        IRListView private_GetDefaultListViewForTable(byte[] id);
        IRField private_GetFieldInfo(byte[] columnId);
        ILangDict private_GetLDGroup(object name);
        object private_GetStaticList(object id);
        object private_GetStaticLists(byte[] id, StaticListRetrievalEnum arg1);
        IRReportDescriptions private_GetSystemReportDescriptions();
        IRSearch private_GetSystemSearch(byte[] idBytes);
        IRSearchDescriptions private_GetSystemSearchDescriptions(RetrievalTypeEnum arg0);
        IRSearchResultsList private_GetSystemSearchResultsList(object id);
        IRTable private_GetTable(object idToLoad);
        IRReportDescriptions private_GetUserReportDescriptions();
        IRSearch private_GetUserSearch(object id);
        IRSearchDescriptions private_GetUserSearchDescriptions(RetrievalTypeEnum arg0);
        IRListView private_GetUserSearchResultList(byte[] id);
        object private_SaveUserMailMerge(string name, byte[] id, byte[] tableId, byte[] definition, string subject, int joinType, byte[] filterId, AccessType defaultPermissions);
        byte[] private_SaveUserReport(string name, object idBytes, object tableBytes, bool loaded, byte[] definition, string packedSource, object sourceIdBytes, AccessType defaultPermissions, int reportDefinitionType, string description, object editDate);
        IRSearch private_SaveUserSearch(string name, AccessType defaultPermissions, IRSearchCriteria criteriaComObj);
    }

    public interface IRTables
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRTable this[object index] { get; }
    }

    public interface IRTable
    {
        IRField PrimaryKeyField { get; }
        string TableName { get; }
    }

    public interface IPrivate_Table : IRTable
    {
        bool DeleteOK { get; }
        bool DontSync { get; }
        IRFields Fields { get; }
        bool JournalAdd { get; }
        bool private_DisplayInPickList { get; }
        string private_DisplayName { get; }
        IRFields private_ForeignKeyColumns { get; }
        bool private_FullTextIndexed { get; }
        string private_PluralDisplayName { get; }
        IRFields private_ReferencingForeignKeyColumns { get; }
        int private_TableType { get; }
        byte[] TableId { get; }
        IRLetterExpresses private_GetSystemMailMerges();
        IRReportDescriptions private_GetSystemReportDescriptions(RetrievalTypeEnum arg0);
        IRSearchDescriptions private_GetSystemSearchDescriptions(RetrievalTypeEnum arg0);
        IRSearchResultsLists private_GetSystemSearchResultsLists();
        IRLetterExpresses private_GetUserMailMerges();
        IRReportDescriptions private_GetUserReportDescriptions(RetrievalTypeEnum arg0);
        IRSearchDescriptions private_GetUserSearchDescriptions(RetrievalTypeEnum arg0);
    }

    public interface IRFields
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRField this[object index] { get; }
    }

    public interface IRField
    {
        byte[] FieldId { get; }
        string FieldName { get; }
    }

    public interface IPrivate_Field : IRField
    {
        string ChoiceName { get; }
        IRChoices Choices { get; }
        IRDataDictionary DataDictionary { get; }
        string DescriptorName { get; }
        string FieldLabel { get; }
        bool Findable { get; }
        IRField ForeignField { get; }
        IRFormula Formula { get; }
        bool FullTextIndexed { get; }
        int PrimaryKeyOrdinal { get; }
        bool private_DisplayInPickList { get; }
        int private_ForeignKeyDeleteAction { get; }
        bool ProhibitUserChoice { get; }
        string ShortFieldName { get; }
        bool SystemField { get; }
        IRTable Table { get; }
        TypeEnum Type { get; }
        string UntranslatedFieldLabel { get; }
        IRField UTCLink { get; }
        IRFormula VerificationFormula { get; }
        bool private_IsContactsTableKeyId(byte[] id);
        bool private_IsUsersTableKeyId(byte[] id);
        bool private_IsWebContactsTableKeyId(byte[] id);
    }

    public interface IRDataDictionary
    {
        SubType DataAttribute { get; }
        int DecimalPlaces { get; }
        int DisplayLength { get; }
        byte[] Id { get; }
        Alignment Justification { get; }
        int Length { get; }
        int LineCount { get; }
        string Mask { get; }
        string Name { get; }
        BaseType Type { get; }
    }

    public interface IRChoices
    {
        int Count { get; }
        long GetIndexForBaseString(string baseString);
        string this[int index] { get; }
        bool UnTranslate(string targetString, out string baseString);
    }

    public interface IRForms
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRForm this[object index] { get; }
    }

    public interface IRForm
    {
        object AddFormData(object recordsets, ref object variantParameters);
        void DeleteFormData(byte[] rowId, ref object variantParameters);
        object DoAddFormData(object recordsets, ref object variantParameters);
        void DoDeleteFormData(byte[] rowId, ref object variantParameters);
        object DoLoadFormData(byte[] rowId, ref object variantParameters);
        object DoNewFormData(ref object variantParameters);
        void DoNewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset);
        void DoSaveFormData(object recordsets, ref object variantParameters);
        object LoadFormData(byte[] rowId, ref object variantParameters);
        object NewFormData(ref object variantParameters);
        void NewSecondaryData(string secondaryName, ref object variantParameters, Recordset recordset);
        void SaveFormData(object recordsets, ref object variantParameters);
    }

    public interface IPrivate_Form : IRForm
    {
        string FormDescriptor { get; }
        byte[] FormId { get; }
        string FormName { get; }
        IRClientScript GlobalClientScript { get; }
        IRSegment private_PrimarySection { get; }
        IRSegments private_SecondarySections { get; }
        IRServerScript ServerScript { get; }
        void LoadFormAttachment(object arg0, object byteArray, object filterColumnValue);
        byte[] private_AddData(object irRecordsets, ref object irFormDataParameters, ref object irException);
        void private_DeleteData(byte[] rowId, ref object irFormDataParameters, ref object irException);
        void private_Execute(string methodName, ref object parameterObject, ref object exceptionObject);
        object private_LoadData(byte[] rowId, ref object irFormDataParameters, ref object irException);
        object private_NewData(ref object irFormDataParameters, ref object irException);
        void private_NewSecondaryData(string secondaryName, ref object irFormDataParameters, Recordset recordset, ref object irException);
        void private_SaveData(object irRecordsets, ref object irFormDataParameters, ref object irException);
    }

    public interface IRFormFields
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRFormField this[int index] { get; }
    }

    public interface IRFormField
    {
    }

    public interface IPrivate_FormField : IRFormField
    {
        IRFormula DefaultFormula { get; }
        object DisconnectedField { get; }
        object DisconnectedType { get; }
        object Field2 { get; }
        string FilterParameterMap { get; }
        byte[] FormFieldId { get; }
        IRSearch private_ForeignKeyFilter { get; }
        string private_UniqueName { get; }
        bool Required { get; }
    }

    public interface IRFormula
    {
        string Text { get; }
    }

    public interface IRSegments
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRSegment this[object index] { get; }
    }

    public interface IRSegment
    {
    }

    public interface IRSegment4 : IRSegment
    {
        IRTable LogSecondaryTable { get; }
    }

    public interface IPrivate_Segment : IRSegment
    {
        bool AddProhibited { get; }
        bool DeleteProhibited { get; }
        bool IsLogSecondary { get; }
        bool IsSecondary { get; }
        IRField LinkField { get; }
        IRFormFields private_DataSectionColumns { get; }
        bool ReadOnly { get; }
        byte[] SegmentId { get; }
        string SegmentName { get; }
        bool SortDescending { get; }
        IRField SortField { get; }
        IRTable Table { get; }
    }

    public interface IRClientScripts
    {
    }

    public interface IRClientScript
    {
    }

    public interface IRServerScripts
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRServerScript this[object index] { get; }
    }

    public interface IRServerScript
    {
    }

    public interface IPrivate_ServerScript : IRServerScript
    {
        bool ExecuteUsesTransaction { get; }
        string private_DisplayName { get; }
        object private_DocumentationComments { get; }
        bool private_IsDotNet { get; }
        bool private_IsWorkflow { get; }
        string private_Path { get; }
        object private_System { get; }
        string private_TypeName { get; }
        object private_WorkflowCompatibleMethods { get; }
        byte[] private_WorkflowGroupId { get; }
        byte[] ServerScriptId { get; }
        string ServerScriptName { get; }
        object CreateInstance();
        bool private_ImplementsDataTemplateMethod(string methodName);
    }

    public interface IRGroups
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRGroup this[object index] { get; }
    }

    public interface IRGroup
    {
        string Description { get; }
        string DisplayName { get; }
        byte[] Id { get; }
        string Name { get; }
    }

    public interface IRStaticLists
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRStaticList this[object index] { get; }
    }

    public interface IRStaticList
    {
    }

    public interface IPrivate_StaticList : IRStaticList
    {
        StaticListAccessTypeEnum AccessType { get; set; }
        string Comments { get; set; }
        object CreateDate { get; }
        byte[] CreatedBy { get; }
        string Descriptor { get; }
        object EditDate { get; }
        byte[] EditedBy { get; }
        int private_Count { get; }
        string private_CreatedByEmployeeName { get; }
        string private_EditedByEmployeeName { get; }
        IRTable private_IRTable { get; }
        bool private_IsOwnedByCurrentUser { get; }
        int SavedMemberCount { get; }
        byte[] StaticListId { get; }
        string StaticListName { get; set; }
        void private_Add(byte[] item);
        void private_Clear();
        bool private_Contains(byte[] item);
        byte[] private_ElementAt(int i);
        IRListView private_ObtainListView();
        void private_Remove(byte[] item);
        void private_Save();
        IPrivate_StaticList private_SaveCreatedList();
        void private_SetTable(byte[] id, string name);
    }

    public interface ILangDict
    {
    }

    public interface IPrivate_LangDict : ILangDict
    {
        byte[] private_Id { get; }
        string private_Name { get; }
        object GetText(object name);
        object GetTextArray(object coms_ids);
        object GetTextForLang(object id, object languageId);
        object GetTextSub(object name, string[] arguments);
        IList<string> private_GetTextArrayByIdForLang(object languageName, object[] coms_ids);
        IList<string> private_GetTextArrayByNameForLang(object languageName, string[] ourNames);
        string private_GetTextSubForLang(object languageName, object name, string[] arguments);
        bool private_HasTextId(byte[] id);
        bool private_HasTextName(string name);
    }

    public interface IRMailStores
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRMailStore this[object index] { get; }
    }

    public interface IRMailStore
    {
    }

    public interface IPrivate_MailStore : IRMailStore
    {
        IRAcknowledgeMessages AcknowledgeMessages { get; }
        string EmailAddress { get; }
        string MailCriteriaMatch { get; }
        long MailStoreCheckMailTimer { get; }
        byte[] MailStoreId { get; }
        string MailStoreName { get; }
        string MailStoreScriptMethod { get; }
        bool Monitored { get; }
        string POPPassword { get; }
        string POPServer { get; }
        string POPUserName { get; }
        IRServerScript private_IRServerScript { get; }
    }

    public interface IRAcknowledgeMessages
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRAcknowledgeMessage this[object index] { get; }
    }

    public interface IRAcknowledgeMessage
    {
        byte[] AcknowledgeMessageId { get; }
        string Description { get; }
        IRLetterExpress LetterExpress { get; }
        bool Match { get; }
    }

    [Flags]
    public enum EnumTablePermissions
    {
        igtPerm_Query_None = 0,
        igtPerm_Query = 1,
        igtPerm_Insert_None = 0,
        igtPerm_Insert = 2,
        igtPerm_Update_None = 0,
        igtPerm_Update = 4,
        igtPerm_Delete_None = 0,
        igtPerm_Delete = 8
    }

    [Flags]
    public enum EnumObjectPermissions
    {
        CanView = 1,
        CanEdit = 2,
        CanExecute = 4
    }

    public enum TypeEnum
    {
        Combo = 11 // the field's base type, as BaseType.Combo
    }

    public enum RetrievalTypeEnum
    {
        retrieveKeysAndDescriptions
    }

    public enum StaticListRetrievalEnum
    {
        retrieveKeysAndDescriptions
    }

    public enum StaticListAccessTypeEnum
    {
    }

    public enum AccessTypeEnum
    {
        PublicReadWrite = 1
    }
}
