// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): every member throws until a later issue fills them.
using System;
using System.Collections;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public class RSysClntClass : IPrivate_SysClnt
    {
        IRSend IPrivate_SysClnt.CreateEmail() => throw new NotSupportedException();
        IRStatisticsControl IPrivate_SysClnt.GetStatisticsControl() => throw new NotSupportedException();
        IRUserSecurity IPrivate_SysClnt.GetUserSecurity() => throw new NotSupportedException();
        Recordset IPrivate_SysClnt.private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_ExecuteServerExtension2(byte[] payload, string fileName, string className, string methodName) => throw new NotSupportedException();
        void IPrivate_SysClnt.private_ExecuteServerScript(string taskName, string methodName, ref object parameterObject, ref object exceptionObject) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_ExecuteServerTask2(byte[] payload, string taskName, string methodName) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_GetMetaCollection(string metatypeInfo, bool typeIsCollection) => throw new NotSupportedException();
        string IPrivate_SysClnt.private_GetReleaseVersion() => throw new NotSupportedException();
        object IPrivate_SysClnt.private_GetServerBuildDate() => throw new NotSupportedException();
        void IPrivate_SysClnt.private_Initialize(string systemName, string localUrl, string arg2) => throw new NotSupportedException();
        void IPrivate_SysClnt.private_Initialize2(string systemName, string localUrl, string arg2, string localFullUserName, string password) => throw new NotSupportedException();
        void IPrivate_SysClnt.private_Initialize3(string systemName, string url, string kind, IRTokenCredential credential) => throw new NotSupportedException();
        IRItems IPrivate_SysClnt.private_LoadDescriptors(byte[] id, object irPriorId, string startPrefix, int maxCount, SortDirectionEnum irSortDirection, bool retrievalDirectionSucceeding, object searchId, object[] searchParameterValues) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_RetrieveDataAndTemplate2(ref object irCalcParams, ref object irFormDataParameters, string taskName, string methodName, ref IRForm irFormTemplate, ref bool hasSerializedException) => throw new NotSupportedException();
        IRSystemFlags IRSysClnt.BMSystemFlags { get => throw new NotSupportedException(); }
        IRSystemFlags IRSysClnt.EDSystemFlags { get => throw new NotSupportedException(); }
        int IRSysClnt.ServerVersion { get => throw new NotSupportedException(); }
        string IRSysClnt.SystemName { get => throw new NotSupportedException(); }
        bool IRSysClnt.IsMobile() => throw new NotSupportedException();
    }

    public class RBaseSystemClass : IRBaseSystem9
    {
        IRReportContext IRBaseSystem9.CreateReportContext2(string systemName, string userName, string password, string loginType, string timeZone, string reportId) => throw new NotSupportedException();
    }

    public class RBaseSystem : RBaseSystemClass
    {
    }
}
