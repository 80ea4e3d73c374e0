// Stand-in for the business server's COM type library (Pivotal.Interop.Com), client side: called members only.
using System.Collections;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Diagnostics;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRSysClnt
    {
        IRSystemFlags BMSystemFlags { get; }
        IRSystemFlags EDSystemFlags { get; }
        int ServerVersion { get; }
        string SystemName { get; }
        bool IsMobile();
    }

    public interface IPrivate_SysClnt : IRSysClnt
    {
        IRSend CreateEmail();
        IRStatisticsControl GetStatisticsControl();
        IRUserSecurity GetUserSecurity();
        Recordset private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns);
        object private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables);
        object private_ExecuteServerExtension2(byte[] payload, string fileName, string className, string methodName);
        void private_ExecuteServerScript(string taskName, string methodName, ref object parameterObject, ref object exceptionObject);
        object private_ExecuteServerTask2(byte[] payload, string taskName, string methodName);
        object private_GetMetaCollection(string metatypeInfo, bool typeIsCollection);
        string private_GetReleaseVersion();
        object private_GetServerBuildDate();
        void private_Initialize(string systemName, string localUrl, string arg2);
        void private_Initialize2(string systemName, string localUrl, string arg2, string localFullUserName, string password);
        void private_Initialize3(string systemName, string url, string kind, IRTokenCredential credential);
        IRItems private_LoadDescriptors(byte[] id, object irPriorId, string startPrefix, int maxCount, SortDirectionEnum irSortDirection, bool retrievalDirectionSucceeding, object searchId, object[] searchParameterValues);
        object private_RetrieveDataAndTemplate2(ref object irCalcParams, ref object irFormDataParameters, string taskName, string methodName, ref IRForm irFormTemplate, ref bool hasSerializedException);
    }

    public interface IRTokenCredential
    {
        string private_GetValidAccessToken();
        string private_GetUsername();
    }

    public interface IRSystemFlags
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRSystemFlag this[object index] { get; }
    }

    public interface IPrivate_Collection
    {
        bool private_ContainsName(string name);
    }

    public interface IRSystemFlag
    {
        string Name { get; }
        string Value { get; }
    }

    public interface IRItems
    {
        int Count { get; }
        IEnumerator GetEnumerator();
    }

    public interface IRItem
    {
        byte[] ItemId { get; }
        string ItemName { get; }
    }

    public interface IRUserSecurity
    {
    }

    public interface IRStatisticsControl
    {
    }

    public interface IPrivate_StatisticsControl : IRStatisticsControl
    {
        bool Enabled { get; set; }
        string private_ActiveEventName { get; set; }
        bool private_HasActiveEvent { get; }
        void ClearEvents();
        IRStatisticsEvent GetActiveEvent();
        IRStatisticsEvents GetStatisticsEvents();
        void StartEvent(string name);
        void StopEvent();
    }

    public interface IRStatisticsEvents
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRStatisticsEvent this[int index] { get; }
    }

    public interface IRStatisticsEvent
    {
    }

    public interface IPrivate_StatisticsEvent : IRStatisticsEvent
    {
        long ANMTime { get; }
        long ClientScriptCallCount { get; }
        long ClientScriptTime { get; }
        long COMPlusTime { get; }
        long IISISAPITime { get; }
        long MiddleTierCallCount { get; }
        long MiddleTierTime { get; }
        string Name { get; }
        long NetworkDataReceived { get; }
        long NetworkDataSent { get; }
        long NetworkTime { get; }
        long private_ServerProxyTime { get; }
        long private_SmartClientTime { get; }
        long ServerScriptCallCount { get; }
        long ServerScriptTime { get; }
        long SQLCallCount { get; }
        long SQLTime { get; }
        IRMTStatisticsEvents GetMTStatisticsEvents();
        TimedComponent private_StartTimer(TimedComponent component);
    }

    public interface IRMTStatisticsEvents
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRMTStatisticsEvent this[int index] { get; }
    }

    public interface IRMTStatisticsEvent
    {
        long ANMTime { get; }
        long COMPlusTime { get; }
        long IISISAPITime { get; }
        long MiddleTierTime { get; }
        string Name { get; }
        long NetworkDataReceived { get; }
        long NetworkDataSent { get; }
        long NetworkTime { get; }
        long ServerScriptCallCount { get; }
        long ServerScriptTime { get; }
        long SQLCallCount { get; }
        long SQLTime { get; }
    }

    public interface IRSend
    {
    }

    public interface IPrivate_Send : IRSend
    {
        string BCC { set; }
        string Body { set; }
        string CC { set; }
        string From { get; }
        string HTMLBodyFile { get; set; }
        string MessageId { get; }
        string private_From { set; }
        string private_HTMLBody { set; }
        string private_ReplyTo { set; }
        string Subject { get; set; }
        string To { set; }
        void AddAttachment(string path);
        string GetFaxAddress(string name, string faxNumber);
        void private_AddCustomProperty(object arg0);
        void Send();
    }
}
