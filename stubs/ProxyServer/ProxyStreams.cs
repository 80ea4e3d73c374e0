// Stands in for the business server's HTTP endpoint: the answer streams of its metadata and form-data methods, in the layouts the engine's proxy readers take.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    internal static class ProxyStreams
    {
        internal static void Id(StreamWriterHelper w, byte[] id) => w.Write(id ?? new byte[8]);

        /// <summary>A compiled formula: its length, then the node stream (base64 in the system file); 0 for none.</summary>
        private static void Formula(StreamWriterHelper w, string compiled)
        {
            byte[] bytes = compiled == null ? new byte[0] : Convert.FromBase64String(compiled);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        internal static byte[] Done(StreamWriterHelper w)
        {
            using (w)
                return w.ToArray(false);
        }

        // SystemProxyHelper's constructor: configuration version, ClientSystemInformation, DataDictionary, tables with their column ids, key columns.
        internal static byte[] StartupInfo(MemProfile p)
        {
            MemSystem sys = p.System;
            var w = new StreamWriterHelper();
            w.Write(ConfigurationVersion(sys));
            foreach (string schema in new[] { "BM", "ED" })
            {
                List<IRSystemFlag> flags = new MemSystemFlags(sys, schema).Items;
                w.Write((ushort)flags.Count);
                foreach (IRSystemFlag flag in flags)
                {
                    w.WriteAsCRString(flag.Name);
                    w.WriteAsCRString(flag.Value);
                }
            }
            w.WriteAsCRString(string.Empty);
            w.WriteAsCRString(string.Empty);
            w.Write(false);
            w.Write(false); // not Oracle
            w.Write(false);
            w.WriteAsVariant(MemSystem.Date(sys.Info, "Build_Date"), false);
            w.WriteAsCRString(MemSystem.Str(sys.Info, "Release_Version"));
            w.Write(MemSystem.Bool(sys.Info, "Is_Mobile") ? 128 : 0);

            List<DataRow> types = sys.Rows("Data_Dictionary").ToList();
            w.Write(types.Count);
            foreach (DataRow row in types)
            {
                var type = new MemDataType(row);
                Id(w, type.Id);
                w.WriteAsCRString(type.Name);
                w.Write((byte)type.Type);
                w.Write(type.Length);
                w.Write(type.DisplayLength);
                w.Write(type.LineCount);
                w.Write(type.DecimalPlaces);
                w.WriteAsCRString(type.Mask);
                w.Write((byte)type.Justification);
                w.Write((byte)type.DataAttribute);
            }

            List<DataRow> tables = sys.Rows("Tables").ToList();
            w.Write(tables.Count);
            foreach (DataRow table in tables)
            {
                byte[] tableId = MemSystem.Bin(table, "Tables_Id");
                Id(w, tableId);
                w.WriteAsCRString(MemSystem.Str(table, "Table_Name"));
                List<DataRow> fields = sys.Rows("Table_Fields", "Table_Id", tableId).ToList();
                w.Write(fields.Count);
                foreach (DataRow field in fields)
                    Id(w, MemSystem.Bin(field, "Table_Fields_Id"));
            }
            foreach (string key in new[] { "Users_Table_Id", "Web_Contacts_Table_Id", "Contacts_Table_Id" })
            {
                DataRow table = sys.RowById("Tables", MemSystem.Bin(sys.Info, key));
                Id(w, table == null ? null : new MemTable(p, table).PrimaryKeyField?.FieldId);
            }
            return Done(w);
        }

        // UserProfile.ProxyHelper: the user, time zone, locale, login type, table security, groups hash, e-mail.
        internal static byte[] UserProfile(MemProfile p)
        {
            var w = new StreamWriterHelper();
            Id(w, p.UserId);
            w.WriteAsCRString(p.UserName);
            Id(w, p.EmployeeId);
            w.WriteAsCRString(p.private_EmployeeName);
            Id(w, p.ContactId);
            w.WriteAsCRString(p.TimeZone);
            w.Write((int)p.GetLocale());
            w.WriteAsCRString(p.LoginType);
            w.Write(p.private_LoginTypeIndex);
            List<IRTable> tables = ((MemTables)p.Tables).Items;
            w.Write(tables.Count);
            foreach (MemTable table in tables)
            {
                Id(w, table.TableId);
                w.Write((int)p.get_TablePermissions(table.TableId));
                w.Write(p.get_QuickSearchAllowed(table.TableId));
                w.Write(p.get_FullTextSearchAllowed(table.TableId));
                Id(w, (p.get_SearchResultsList(table.TableId) as MemItem)?.MemId);
            }
            w.WriteAsCRString(string.Join(",", p.GroupIds.Select(g => BitConverter.ToString(g)).OrderBy(g => g)));
            w.WriteAsCRString(p.private_EmailAddress);
            return Done(w);
        }

        // Table.ProxyHelper, with its ColumnCollection of Column records.
        internal static byte[] Table(MemTable t)
        {
            var w = new StreamWriterHelper();
            w.Write((short)MemSystem.Int(t.Sys.Info, "Server_Version"));
            Id(w, t.TableId);
            List<IRField> fields = ((MemFields)t.Fields).Items;
            w.Write(fields.Count);
            foreach (MemField field in fields)
                Column(w, field);
            Id(w, t.PrimaryKeyField?.FieldId);
            for (int i = 0; i < 6; i++)
                Id(w, null);
            w.WriteAsCRString(t.TableName);
            w.Write(t.DeleteOK);
            w.Write(t.DontSync);
            w.Write(t.JournalAdd);
            Id(w, null);
            for (int i = 0; i < 3; i++)
                w.WriteAsCRString(string.Empty);
            w.Write(t.private_DisplayInPickList);
            w.Write(t.private_FullTextIndexed);
            w.WriteAsCRString(t.private_DisplayName);
            w.WriteAsCRString(t.private_PluralDisplayName);
            w.Write((byte)t.private_TableType);
            return Done(w);
        }

        private static void Column(StreamWriterHelper w, MemField f)
        {
            if (f.VerificationFormula != null)
                throw new NotSupportedException("The stand-in server has no compiled verification formulas.");
            w.Write((short)5);
            Id(w, f.FieldId);
            Id(w, ((MemDataType)f.DataDictionary).Id);
            var foreign = (MemField)f.ForeignField;
            Id(w, foreign?.FieldId);
            if (foreign != null)
                Id(w, foreign.Bin("Table_Id"));
            w.WriteAsCRString(f.FieldName);
            w.WriteAsCRString(f.ShortFieldName);
            w.WriteAsCRString(f.FieldLabel);
            w.WriteAsCRString(f.UntranslatedFieldLabel);
            w.WriteAsCRString(string.Empty); // alias
            var choices = (MemChoices)f.Choices;
            w.Write((byte)(choices == null ? 0 : 1));
            if (choices != null)
            {
                w.Write((short)1);
                w.Write(choices.Count);
                for (int i = 0; i < choices.Count; i++)
                {
                    choices.UnTranslate(choices[i], out string baseValue);
                    w.WriteAsCRString(baseValue);
                    w.Write(baseValue != choices[i]);
                    if (baseValue != choices[i])
                        w.WriteAsCRString(choices[i]);
                    w.Write(i);
                }
                w.WriteAsCRString(null); // no user choices list
            }
            Formula(w, f.Str("Compiled_Formula"));
            Formula(w, null);
            w.Write(0);
            w.Write(f.PrimaryKeyOrdinal == 1 ? 1 : 0);
            w.Write(f.PrimaryKeyOrdinal);
            w.Write(f.Int("Display_Order"));
            w.Write(((MemDataType)f.DataDictionary).DisplayLength);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(f.ProhibitUserChoice);
            foreach (bool flag in new[] { false, f.SystemField, false, false, false, false })
                w.Write(flag);
            w.Write(f.Findable);
            w.Write(f.SystemField);
            Id(w, (f.UTCLink as MemField)?.FieldId);
            w.Write(f.FullTextIndexed);
            w.Write((byte)f.private_ForeignKeyDeleteAction);
            w.Write(f.private_DisplayInPickList);
        }

        // DataTemplate.ProxyHelper: the form, its server task, primary and secondary sections, descriptor.
        internal static byte[] Form(MemForm f)
        {
            var w = new StreamWriterHelper();
            w.Write((short)4);
            Id(w, f.FormId);
            w.WriteAsCRString(f.FormName);
            var task = (MemServerScript)f.ServerScript;
            Id(w, task?.MemId);
            if (task != null)
            {
                w.WriteAsCRString(task.MemName);
                w.WriteAsCRString(string.Empty); // description
                w.Write(task.ExecuteUsesTransaction);
                w.WriteAsCRString(task.private_DisplayName);
            }
            Section(w, (MemSegment)f.private_PrimarySection);
            List<IRSegment> secondaries = ((MemSegments)f.private_SecondarySections).Items;
            w.Write(secondaries.Count);
            foreach (MemSegment segment in secondaries)
                Section(w, segment);
            w.WriteAsCRString(f.FormDescriptor);
            return Done(w);
        }

        private static IEnumerable<MemFormField> Fields(MemSegment s) => ((MemFormFields)s.private_DataSectionColumns).Items.Cast<MemFormField>();

        private static MemField FieldOf(MemFormField c)
        {
            if (c.DefaultFormula != null || c.private_ForeignKeyFilter != null)
                throw new NotSupportedException("The stand-in server has no compiled default formulas or foreign key filters.");
            return c.Field2 as MemField ?? throw new NotSupportedException("The stand-in server serves table columns only.");
        }

        // DataSection.ProxyHelper (SEGMENT_VERSION 2) with its DataSectionColumn records.
        private static void Section(StreamWriterHelper w, MemSegment s)
        {
            w.Write((short)2);
            Id(w, s.SegmentId);
            w.WriteAsCRString(s.SegmentName);
            w.Write(s.IsSecondary);
            Id(w, ((MemTable)s.Table).TableId);
            List<MemFormField> columns = Fields(s).ToList();
            w.Write(columns.Count);
            foreach (MemFormField c in columns)
            {
                Id(w, FieldOf(c).FieldId);
                w.WriteAsCRString(c.MemName);
                w.Write(c.Int("Ordinal"));
                w.Write(c.Required);
                Formula(w, null);  // default value
                w.Write(false);    // no foreign key search
                w.Write(false);    // not created by the proxy
                Id(w, null);       // no base data type: a table column
                Formula(w, null);
                Id(w, null);
                Id(w, c.FormFieldId);
            }
            Id(w, (s.LinkField as MemField)?.FieldId);
            Id(w, (s.SortField as MemField)?.FieldId);
            w.Write(s.IsLogSecondary);
            w.Write(s.SortDescending);
            w.Write(s.AddProhibited);
            w.Write(s.DeleteProhibited);
            w.Write(s.ReadOnly);
            Id(w, (s.LogSecondaryTable as MemTable)?.TableId);
        }

        private static DataTable Records(MemSegment s, IEnumerable<DataRow> rows)
        {
            List<MemFormField> columns = Fields(s).ToList();
            var result = new DataTable(s.SegmentName);
            foreach (MemFormField c in columns)
                result.Columns.Add(c.MemName, MemSearchCriteria.ClrType(((MemDataType)FieldOf(c).DataDictionary).Type));
            foreach (DataRow row in rows)
                result.Rows.Add(columns.Select(c => MemSearchCriteria.Cell(row, FieldOf(c))).ToArray());
            return result;
        }

        /// <summary>The system's configuration version (System.Configuration_Version, 0 when none).</summary>
        internal static int ConfigurationVersion(MemSystem sys) => MemSystem.Int(sys.Info, "Configuration_Version");

        // A group of SecurityGroupCollection: id, name, display name, description.
        internal static void SecurityGroup(StreamWriterHelper w, MemGroup g)
        {
            Id(w, g.MemId);
            w.WriteAsCRString(g.MemName);
            w.WriteAsCRString(g.Str("Display_Name") ?? g.MemName);
            w.WriteAsCRString(g.Str("Description"));
        }

        // DescriptorDictionary: count, then id and label.
        internal static byte[] Descriptors(IRItems items)
        {
            var w = new StreamWriterHelper();
            w.Write(items.Count);
            foreach (IRItem item in items)
            {
                Id(w, item.ItemId);
                w.WriteAsCRString(item.ItemName);
            }
            return Done(w);
        }

        /// <summary>A copy of the table under a recordset, its current values accepted (deleted rows left out).</summary>
        internal static DataTable ToTable(Recordset recordset, string name)
        {
            DataTable table = recordset.Table.Copy();
            table.TableName = name ?? "Data";
            table.AcceptChanges();
            return table;
        }

        /// <summary>A section's columns, typed as their fields, with no rows: what a new secondary row is added to.</summary>
        internal static DataTable EmptySection(MemSegment s) => Records(s, Enumerable.Empty<DataRow>());

        /// <summary>
        /// The tables of a form's data set as they came over the wire, made recordsets for the form: the primary row is
        /// an update (a new one when its id is temporary or none); a secondary row is new when its id is temporary,
        /// deleted when the deleted-secondary stream names it (per secondary: a count, then the ids), else an update.
        /// An update's original values are the record's as the form loads it now, so that only what the client changed
        /// counts as changed.
        /// </summary>
        internal static object[] ToRecordsets(MemForm f, object[] tables, byte[] deletedSecondaryIds)
        {
            var deleted = new HashSet<string>();
            if (deletedSecondaryIds != null)
                using (var reader = new StreamReaderHelper(deletedSecondaryIds))
                    for (int i = 1; i < tables.Length; i++)
                        for (int n = reader.ReadInt(); n > 0; n--)
                            deleted.Add(BitConverter.ToString(reader.ReadBytes(8)));
            List<MemSegment> segments = MemRecords.Sections(f);
            object[] loaded = null;
            var result = new object[tables.Length];
            for (int i = 0; i < tables.Length; i++)
            {
                var sent = (DataTable)tables[i];
                string pk = ((MemTable)segments[i].Table).PrimaryKeyField.FieldName;
                DataTable table = sent.Clone();
                foreach (DataRow row in sent.Rows)
                {
                    object id = sent.Columns.Contains(pk) ? row[pk] : DBNull.Value;
                    bool isNew = id is DBNull || DordeLix.Pivotal.Engine.Id.IsIdTemporary(id);
                    DataRow copy = table.Rows.Add(row.ItemArray);
                    if (isNew)
                        continue;
                    object none = null;
                    loaded = loaded ?? (object[])f.DoLoadFormData((byte[])id, ref none);
                    DataTable before = i < loaded.Length ? ((Recordset)loaded[i]).Table : null;
                    DataRow original = before?.Rows.Cast<DataRow>().FirstOrDefault(r => r[pk] is byte[] b && b.SequenceEqual((byte[])id));
                    foreach (DataColumn c in table.Columns)
                        if (original != null && before.Columns.Contains(c.ColumnName))
                            copy[c] = original[c.ColumnName];
                    copy.AcceptChanges();
                    if (id is byte[] bytes && deleted.Contains(BitConverter.ToString(bytes)))
                        copy.Delete();
                    else
                        copy.ItemArray = row.ItemArray;
                    if (copy.RowState == DataRowState.Unchanged)
                        copy.SetModified();
                }
                var recordset = new Recordset(table);
                foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Deleted))
                    recordset.AddDeletedRecordId(row[pk, DataRowVersion.Original]);
                result[i] = recordset;
            }
            return result;
        }
    }
}
