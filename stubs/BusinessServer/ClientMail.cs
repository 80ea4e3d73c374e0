// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's e-mail, mail-merge data and the out-of-process report system.
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        IRSend IPrivate_SysClnt.CreateEmail() => new MemSend(m_profile ?? throw new COMException("The client is not initialised.", unchecked((int)0x8000FFFF)));
        Recordset IPrivate_SysClnt.private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns)
            => BuildLERecordset3(m_profile, mergeDef, joinType, tableId, filterId, iRSearchCriteria, filter, rowId, parameters, out irDescriptorColumns, out irKeyColumns);

        // Shared with the server-side system object.
        internal static Recordset BuildLERecordset3(MemProfile profile, byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 searchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields descriptorColumns, out IRLEFields keyColumns) => throw new NotSupportedException();
    }

    /// <summary>The out-of-process report system: signs the user in and gives the context of a report the user sees (id as hex).</summary>
    public class RBaseSystemClass : IRBaseSystem9
    {
        IRReportContext IRBaseSystem9.CreateReportContext2(string systemName, string userName, string password, string loginType, string timeZone, string reportId)
        {
            MemSystem system = MemSystem.Open(systemName);
            DataRow user = MemProfile.FindUser(system, userName);
            if (user == null || !string.Equals(MemSystem.Str(user, "Password") ?? string.Empty, password, StringComparison.Ordinal))
                throw new COMException("Logon failed: unknown user name or bad password.", MemSystem.E_ACCESSDENIED);
            var profile = new MemProfile(system, user);
            byte[] id = Id.Create(reportId)?.ToByteArray();
            DataRow report = profile.Items("Reports", true).Concat(profile.Items("Reports", false)).FirstOrDefault(r => MemSystem.Same(r, "Reports_Id", id))
                ?? throw MemSystem.NotFound(reportId);
            return new MemReport(profile, report).CreateContext();
        }
    }

    public class RBaseSystem : RBaseSystemClass
    {
    }
}
