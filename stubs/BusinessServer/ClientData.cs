// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's descriptors and metadata collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        object IPrivate_SysClnt.private_GetMetaCollection(string metatypeInfo, bool typeIsCollection) => GetMetaCollection(m_profile, metatypeInfo, typeIsCollection);

        IRItems IPrivate_SysClnt.private_LoadDescriptors(byte[] id, object irPriorId, string startPrefix, int maxCount, SortDirectionEnum irSortDirection, bool retrievalDirectionSucceeding, object searchId, object[] searchParameterValues)
            => LoadDescriptors(m_profile, id, irPriorId, startPrefix, maxCount, irSortDirection, retrievalDirectionSucceeding, searchId, searchParameterValues);

        // Shared with the server-side system object.

        /// <summary>
        /// The table's records as id → descriptor pairs, ordered by descriptor (then id): from the start record (the prior id,
        /// else the first whose descriptor is at or past the prefix) on, or back from it; at most maxCount; a search's rows only
        /// when a search is given.
        /// </summary>
        internal static IRItems LoadDescriptors(MemProfile profile, byte[] id, object priorId, string startPrefix, int maxCount, SortDirectionEnum sortDirection, bool succeeding, object searchId, object[] searchParameterValues)
        {
            var table = (MemTable)profile.private_GetTable(id);
            profile.Demand(table);
            string pk = table.PrimaryKeyField.FieldName;
            IEnumerable<DataRow> rows = profile.System.Rows(table.TableName);
            byte[] search = Bytes.Of(searchId);
            if (search != null)
            {
                HashSet<string> ids = MemSearchCriteria.Ids(profile, search, searchParameterValues);
                rows = rows.Where(r => ids.Contains(Id.Create(MemSystem.Bin(r, pk))?.ToString()));
            }
            bool down = sortDirection == SortDirectionEnum.SortDirectionDescending;
            var items = rows.Select(r => new MemDescriptor(MemSystem.Bin(r, pk), Descriptor(table, r))).ToList();
            items.Sort((a, b) => (down ? -1 : 1) * (string.Compare(a.ItemName, b.ItemName, StringComparison.OrdinalIgnoreCase) is int c && c != 0 ? c
                : string.CompareOrdinal(BitConverter.ToString(a.ItemId), BitConverter.ToString(b.ItemId))));

            byte[] prior = Bytes.Of(priorId);
            int start = prior != null ? items.FindIndex(i => Bytes.Equal(i.ItemId, prior))
                : !string.IsNullOrEmpty(startPrefix) ? items.FindIndex(i => i.ItemName.StartsWith(startPrefix, StringComparison.OrdinalIgnoreCase)
                    || (down ? -1 : 1) * string.Compare(i.ItemName, startPrefix, StringComparison.OrdinalIgnoreCase) > 0)
                : succeeding ? 0 : items.Count - 1;
            if (prior != null && start < 0)
                throw MemSystem.NotFound(prior);
            if (start < 0)
                start = succeeding ? items.Count : items.Count - 1;
            IEnumerable<MemDescriptor> taken = succeeding ? items.Skip(start) : items.Take(start + 1).Reverse();
            return new MemDescriptors(maxCount > 0 ? taken.Take(maxCount) : taken);
        }

        /// <summary>A record's descriptor: its Rn_Descriptor, else its table's findable text fields joined by spaces.</summary>
        internal static string Descriptor(MemTable table, DataRow row)
        {
            return MemSystem.Str(row, "Rn_Descriptor") ?? string.Join(" ", ((MemFields)table.Fields).Items.Cast<MemField>()
                .Where(f => f.Findable).Select(f => MemSystem.Str(row, f.FieldName)).Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// A metadata collection that the engine's profile does not build from the user object: the engine's builder of that
        /// collection runs over the system file's rows its data spec selects; the result goes back serialized (BinaryFormatter).
        /// metatypeInfo is "{type full name} {module version id}", the type a collection type or, when not typeIsCollection, its item type.
        /// </summary>
        internal static object GetMetaCollection(MemProfile profile, string metatypeInfo, bool typeIsCollection)
        {
            string typeName = (metatypeInfo ?? string.Empty).Split(' ')[0];
            Type type = typeof(IMetadataCollection).Assembly.GetType(typeName) ?? throw MemSystem.NotFound(typeName);
            foreach (Type builderType in typeof(MetadataCollectionBuilderBase).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(MetadataCollectionBuilderBase).IsAssignableFrom(t)))
            {
                var builder = (MetadataCollectionBuilderBase)Activator.CreateInstance(builderType, true);
                IMetadataCollection collection;
                try
                {
                    if (builder.SecuritySpec != null)
                        builder.SecurityData = Select(profile.System, builder.SecuritySpec);
                    collection = builder.BuildCollection(Select(profile.System, builder.DataSpec));
                }
                catch (Exception e) when (!(e is COMException))
                {
                    continue; // the system file lacks what this builder reads
                }
                if (typeIsCollection ? collection.GetType() != type : collection.MetadataType != type)
                    continue;
                using (var buffer = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(buffer, collection);
                    return buffer.ToArray();
                }
            }
            throw MemSystem.NotFound(typeName);
        }

        /// <summary>The rows of each table spec that pass its filter, with the spec's columns typed from their text.</summary>
        private static DataSet Select(MemSystem system, DataSpec spec)
        {
            var data = new DataSet { Locale = CultureInfo.InvariantCulture };
            foreach (TableSpec t in spec.TableSpecs)
            {
                List<DataRow> rows = system.Rows(t.TableName).Where(r => Passes(system, t.FilterExpression, r)).ToList();
                DataTable table = data.Tables.Add(t.TableName);
                foreach (string name in t.ColumnNames)
                {
                    object[] cells = rows.Select(r => Typed(name, MemSystem.Str(r, name))).ToArray();
                    table.Columns.Add(name, cells.FirstOrDefault(c => c != DBNull.Value)?.GetType() ?? typeof(string));
                }
                foreach (DataRow r in rows)
                    table.Rows.Add(t.ColumnNames.Select(n => Typed(n, MemSystem.Str(r, n))).ToArray());
            }
            return data;
        }

        private static object Typed(string column, string text)
        {
            if (text == null)
                return DBNull.Value;
            if (column.EndsWith("_Id", StringComparison.OrdinalIgnoreCase) && Id.IsIdHexString(text))
                return Id.Create(text).ToByteArray();
            if (bool.TryParse(text, out bool b))
                return b;
            if (DateTime.TryParseExact(text, "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d;
            return text;
        }

        private static bool Passes(MemSystem system, SpecExpression filter, DataRow row)
        {
            switch (filter)
            {
                case null:
                    return true;
                case UnarySpecExpression u:
                    return Value(u.Operand, row) != null;
                case BinarySpecExpression b:
                    return string.Equals(Value(b.LeftOperand, row), Value(b.RightOperand, row), StringComparison.OrdinalIgnoreCase);
                case LinkSpecExpression l:
                    string child = MemSystem.Str(row, l.Child.ColumnName);
                    return system.Rows(l.Parent.TableName).Any(p => Passes(system, l.ParentFilterExpression, p) && string.Equals(MemSystem.Str(p, l.Parent.ColumnName), child, StringComparison.OrdinalIgnoreCase));
                default:
                    throw new COMException("Unknown filter " + filter.GetType().Name + ".", MemSystem.E_INVALIDARG);
            }
        }

        private static string Value(SpecExpression e, DataRow row)
        {
            return e is ColumnSpecExpression c ? MemSystem.Str(row, c.ColumnName) : Convert.ToString(((ConstantSpecExpression)e).Value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class MemDescriptor : IRItem
    {
        internal MemDescriptor(byte[] id, string name)
        {
            ItemId = id;
            ItemName = name;
        }

        public byte[] ItemId { get; }
        public string ItemName { get; }
    }

    internal sealed class MemDescriptors : IRItems
    {
        private readonly List<MemDescriptor> m_items;

        internal MemDescriptors(IEnumerable<MemDescriptor> items)
        {
            m_items = items.ToList();
        }

        public int Count => m_items.Count;
        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }
}
