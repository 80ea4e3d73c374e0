// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's e-mail, mail-merge data and the out-of-process report system.
using System;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        IRSend IPrivate_SysClnt.CreateEmail() => throw new NotSupportedException();
        Recordset IPrivate_SysClnt.private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns)
            => BuildLERecordset3(m_profile, mergeDef, joinType, tableId, filterId, iRSearchCriteria, filter, rowId, parameters, out irDescriptorColumns, out irKeyColumns);

        // Shared with the server-side system object.
        internal static Recordset BuildLERecordset3(MemProfile profile, byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 searchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields descriptorColumns, out IRLEFields keyColumns) => throw new NotSupportedException();
    }

    public class RBaseSystemClass : IRBaseSystem9
    {
        IRReportContext IRBaseSystem9.CreateReportContext2(string systemName, string userName, string password, string loginType, string timeZone, string reportId) => throw new NotSupportedException();
    }

    public class RBaseSystem : RBaseSystemClass
    {
    }
}
