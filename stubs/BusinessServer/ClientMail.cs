// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's e-mail, mail-merge data and the out-of-process report system.
using System;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        IRSend IPrivate_SysClnt.CreateEmail() => throw new NotSupportedException();
        Recordset IPrivate_SysClnt.private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns) => throw new NotSupportedException();
    }

    public class RBaseSystemClass : IRBaseSystem9
    {
        IRReportContext IRBaseSystem9.CreateReportContext2(string systemName, string userName, string password, string loginType, string timeZone, string reportId) => throw new NotSupportedException();
    }

    public class RBaseSystem : RBaseSystemClass
    {
    }
}
