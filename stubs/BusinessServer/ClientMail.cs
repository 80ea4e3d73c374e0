// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's e-mail, mail-merge data and the out-of-process report system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        IRSend IPrivate_SysClnt.CreateEmail() => new MemSend(m_profile ?? throw new COMException("The client is not initialised.", global::Pivotal.Private.Common.COMExceptionConverter.E_UNEXPECTED));
        Recordset IPrivate_SysClnt.private_BuildLERecordset3(byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 iRSearchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields irDescriptorColumns, out IRLEFields irKeyColumns)
            => BuildLERecordset3(m_profile, mergeDef, joinType, tableId, filterId, iRSearchCriteria, filter, rowId, parameters, out irDescriptorColumns, out irKeyColumns);

        // A letter's fields from its definition (the engine's letter tree archive): per child node, the field (the node's
        // second id) and whether it is the current user's; named le000, le001, … as the engine names them. The template that
        // follows the tree is the table's extended property "Template".
        internal static DataTable LetterFields(byte[] mergeDef)
        {
            var fields = new DataTable("Mail_Merge_Fields");
            foreach (string column in new[] { "Alias", "Field_Id", "Current_User" })
                fields.Columns.Add(column);
            using (var reader = new global::Pivotal.Private.Core.CArchiveReader(new MemoryStream(mergeDef)))
            {
                reader.ReadInt32();
                reader.ReadString();
                reader.ReadInt32();
                for (int node = 0, nodes = 1; node < nodes; node++)
                {
                    reader.ReadInt32();
                    reader.ReadString();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                    byte[][] ids = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadBytes(8)).ToArray();
                    int[] ints = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadInt32()).ToArray();
                    Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadString()).ToList();
                    int children = reader.ReadInt32();
                    if (node == 0)
                        nodes += children;
                    else
                        fields.Rows.Add((node - 1).ToString("'le'000", CultureInfo.InvariantCulture), Id.Create(ids[1]).ToString(), ints.Length > 2 && ints[2] == 1);
                }
                fields.ExtendedProperties["Template"] = reader.ReadBytes(reader.ReadInt32());
            }
            return fields;
        }

        // Shared with the server-side system object.
        // An unsaved letter's merge rows: the columns are its definition's fields, then the table's key. The rows are the
        // search's, else the filter's (a MailMergeFilterType).
        internal static Recordset BuildLERecordset3(MemProfile profile, byte[] mergeDef, int joinType, byte[] tableId, byte[] filterId, IRSearchCriteria4 searchCriteria, object filter, byte[] rowId, object[] parameters, out IRLEFields descriptorColumns, out IRLEFields keyColumns)
        {
            var table = new MemTable(profile, profile.System.RowById("Tables", tableId) ?? throw MemSystem.NotFound(tableId));
            DataTable fields = LetterFields(mergeDef);
            var key = (MemField)table.PrimaryKeyField;
            fields.Rows.Add(key.FieldName, Id.Create(key.FieldId).ToString(), false);
            List<MemLEField> letterFields = fields.Rows.Cast<DataRow>().Select(r => new MemLEField(profile, r)).ToList();
            descriptorColumns = new MemLEFields(Enumerable.Empty<IRLEField>());
            keyColumns = new MemLEFields(new IRLEField[] { letterFields.Last() });
            var kind = (MailMergeFilterType)Convert.ToInt32(filter ?? 0, CultureInfo.InvariantCulture);
            IEnumerable<DataRow> rows = searchCriteria != null ? MemReportRows.ById(profile, table, MemReportRows.Ids(searchCriteria, key.FieldName))
                : MemReportRows.Select(profile, table, MemReportRows.Filter(kind), rowId, parameters);
            return MemReportRows.MergeRecordset(profile, letterFields, rows, joinType == (int)MailMergeJoinType.Outer, null);
        }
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
