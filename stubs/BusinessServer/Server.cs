// Stand-in for the business server's COM type library (Pivotal.Interop.Com), server side: called members only.
using System.Collections;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRSystem
    {
    }

    public interface IPrivate_System : IRSystem
    {
        string BusinessString { get; }
        string EnterpriseString { get; }
        string private_BMSchema { get; }
        IRSystemFlags private_BMSystemFlags { get; }
        int private_CurrentThreadId { get; }
        string private_EDSchema { get; }
        IRSystemFlags private_EDSystemFlags { get; }
        bool private_IsMobile { get; }
        int private_ServerVersion { get; }
        bool private_UntypedServerTaskMethodExceptions { get; }
        IRReports Reports { get; }
        CRServerBrand ServerBrand { get; }
        string SystemName { get; }
        void AssignLicense(string userName);
        object CreateDataset();
        IRReportContext CreateReportContext2(IRReport arg0);
        void DoTickleRecord(byte[] tableIdArray, byte[] pIdToTickle);
        void DoTickleTable(byte[] id);
        IRStatisticsControl GetStatisticsControl();
        IRUserSecurity GetUserSecurity();
        Recordset private_BuildLERecordset3(byte[] arg0, int joinType, byte[] id, byte[] arg3, IRSearchCriteria4 searchCriteria, LEFilterType filterType, byte[] arg6, object[] parameters, out IRLEFields descriptorColumns, out IRLEFields keyColumns);
        Recordset private_BuildMailMergeRecordset(IRLetterExpress letterExpress, MailMergeFilterType filterType, byte[] arg2, object parametersObject);
        void private_Complete();
        IRSearch private_CreateNewSearch();
        void private_DoTicklePartialTable(byte[] id, object[] idArray);
        IRSearch private_DuplicateSearch(IRSearch iRSearch);
        void private_Enter(int transactionTimeout);
        object private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables);
        object private_GetMetaCollection(string metatypeInfo, bool typeIsCollection);
        string private_GetReleaseVersion();
        IRGroups private_GetSecurityGroupsForUser(string securityTypeName, object userName);
        object private_GetServerBuildDate();
        void private_Leave();
        IRItems private_LoadDescriptors(byte[] id, object startId, string startPrefix, int maxCount, SortDirectionEnum sortDirection, bool succeedingRetrieval, object searchId, object[] searchParameterValues);
        void RecalculateRecord(string name, byte[] rowId);
        void UnassignLicense(string userName);
    }

    public interface IRBaseSystem9
    {
        IRReportContext CreateReportContext2(string systemName, string userName, string password, string loginType, string timeZone, string reportId);
    }

    public interface IPrivate_Dataset
    {
        int CountOfMatchingRecords { get; }
        bool CountOfMatchingRecordsRequestFlag { set; }
        IRDatasetFields Fields { get; }
        bool IgnorePermissions { set; }
        byte[] LinkField { set; }
        int MaxRowCount { set; }
        object[] private_DescriptorColumns { set; }
        bool private_IncludeFloatEditDate { set; }
        byte[] private_QueryBlob { set; }
        object[] private_SortColumns { set; }
        bool private_UseSpecifiedCreateUserId { set; }
        IRQuery Query { set; }
        int StartRecord { set; }
        byte[] TableId { set; }
        string TableName { set; }
        Recordset BuildNewRecordset();
        Recordset BuildRecordset(object parameter);
        void DeleteRecord(byte[] rowId);
        Recordset private_BuildRecordset(object parameter, bool disableLockHintReadCommittedLock);
        void SaveRecordset(Recordset recordset);
        void SetParameter(int arg0, object param);
    }

    public interface IRDatasetFields
    {
        void Append(object fieldId);
    }

    public interface IPrivate_Recordset
    {
        ICollection DeletedRecordIds { get; }
        void AddDeletedRecordId(object arg0);
        void private_GetFieldChanged(out object[] fieldChanged);
    }

    public enum CRServerBrand
    {
        crServerBrandOracle,
        crServerBrandSQLServer
    }
}
