// Stand-in for the business server's COM type library (Pivotal.Interop.Com), reports and letters: called members only.
using System.Collections;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRReports
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRReport this[object index] { get; }
    }

    public interface IRReport
    {
        global::Pivotal.Metadata.Database.ReportOrigin ReportOrigin { get; set; }
    }

    public interface IPrivate_Report : IRReport
    {
        IRCrystalParameters CrystalParameters { get; }
        object private_AccessType { get; }
        string private_CreatedByEmployeeName { get; }
        byte[] private_CreatedByUserId { get; }
        object private_EditDate { get; }
        string private_EditedByEmployeeName { get; }
        object private_ReportDefinitionBytes { get; }
        IRTable private_Table { get; }
        string GetDescription();
        string GetDestination();
        string GetDisplayName();
        byte[] GetId();
        string GetJoinType();
        byte[] GetRecordId();
        string GetSelectionCriteriaDetailString();
        string GetSelectionCriteriaString(string arg0, byte[] filterId);
        string GetSource();
        string GetTitle();
    }

    public interface IRReportDescriptions
    {
        IRReportDescription this[object index] { get; }
    }

    public interface IPrivate_ReportDescriptions : IRReportDescriptions
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRReportDescription GetReportDescription(string name);
    }

    public interface IRReportDescription
    {
    }

    public interface IPrivate_ReportDescription : IRReportDescription
    {
        AccessTypeEnum AccessType { get; }
        byte[] CreateUser { get; }
        string Description { get; }
        byte[] Id { get; }
        bool IsOwnedByCurrentUser { get; }
        string private_CreatedByEmployeeName { get; }
        string private_DisplayName { get; }
        string private_Name { get; }
    }

    public interface IRCrystalParameters
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRCrystalParameter this[int index] { get; }
    }

    public interface IRCrystalParameter
    {
        bool DisallowEditing { get; }
        bool EnableDiscrete { get; }
        bool EnableMultipleValues { get; }
        bool EnableRanges { get; }
        bool HasRangeLimit { get; }
        object Maximum { get; }
        object Minimum { get; }
        int NumberOfDefaultValues { get; }
        string ParameterName { get; }
        BaseType ParameterType { get; }
        string Prompt { get; }
        object ConvertValue(object arg0);
        object GetNthDefaultValue(int index);
    }

    public interface IPrivate_CrystalParameter : IRCrystalParameter
    {
        bool private_IsOptional { get; }
    }

    public interface IRReportContext
    {
    }

    public interface IPrivate_ReportContext : IRReportContext
    {
        bool IsInternal { get; }
        string private_FileName { get; }
        object private_ReportDefinition { get; }
        string private_ReportDisplayName { get; }
        void PassCrystalParameters(string reportParameters);
        void PassInCrystalParameter(string reportParameter);
        object private_GetReportContextInterface(bool arg0);
        void private_SetContextInformation(ReportDestination destination, ReportFilter filter, ReportJoinType joinType, object recordId, object queryParameters);
        void private_SetContextInformation2(string destination, string filter, string joinType, object recordId, string searchCriteria, string queryParameters, string[] queryParametersArray);
        void SetCrystalParameter(string name, object arg1);
        void SetCrystalRange(string name, object minValue, object maxValue, bool includeMin, bool includeMax);
    }

    public interface IRLetterExpresses
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRLetterExpress this[object index] { get; }
    }

    public interface IRLetterExpress
    {
        string Title { get; }
        Recordset BuildRecordset(object filterType, byte[] rowId, object parms);
    }

    public interface IPrivate_LetterExpress : IRLetterExpress
    {
        IRLEFields DescriptorFields { get; }
        string EmailBodyAlias { get; }
        IRLEField EmailField { get; }
        IRLEField FaxField { get; }
        byte[] FilterId { get; }
        int FilterType { get; }
        IRLEFields IdFields { get; }
        byte[] MailMergeId { get; }
        string MergeSubject { get; }
        string MessageIdAlias { get; }
        AccessType private_AccessType { get; }
        string private_BinaryDocColumnName { get; }
        string private_CreatedByEmployeeName { get; }
        byte[] private_CreatedByUserId { get; }
        string private_EditedByEmployeeName { get; }
        bool private_IsOwnedByCurrentUser { get; }
        string private_Name { get; }
        EnumObjectPermissions private_Permissions { get; }
        IRTable private_Table { get; }
        string private_TextDocColumnName { get; }
        IRLEFields TemplateFields { get; }
        object WordDocument { get; }
        Recordset BuildRecordset2(IRSearchCriteria4 iRSearchCriteria);
        IRStealthLESvr GetStealthLESvr();
    }

    public interface IRLEFields
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRLEField this[int index] { get; }
    }

    public interface IRLEField
    {
        string Alias { get; }
    }

    public interface IPrivate_LEField : IRLEField
    {
        bool private_CurrentUser { get; }
        IRField private_Field { get; }
        IRFields private_LinkPath { get; }
        bool private_SortDescending { get; }
        int private_SortIndex { get; }
        string WordAlias { get; }
    }

    public interface IRStealthLESvr
    {
    }

    public interface IPrivate_StealthLESvr : IRStealthLESvr
    {
        MailMergeDestination Destination { get; set; }
        MailMergeBodyFormat private_ContentFormat { set; }
        string private_CustomBodyContent { set; }
        string private_From { set; }
        LEOptions private_Options { set; }
        MailMergeOutputFormat private_OutputFormat { set; }
        string private_ReplyTo { set; }
        string Subject { get; set; }
        void AddAttachment(string attachmentPath);
        void private_RunLetterExpress(Recordset recordset);
    }

    public enum LEOptions
    {
        leDocument,
        leMailMessage
    }

    public enum LEFilterType
    {
        filterByNone
    }
}

namespace Pivotal.Metadata.Database
{
    public enum ReportOrigin
    {
        ExternalReport = 1
    }
}
