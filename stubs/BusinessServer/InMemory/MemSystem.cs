// Stand-in for the business server: the in-memory system read from a system file (a DataSet XML).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;

namespace Pivotal.Interop.Com.InMemory
{
    /// <summary>One system: its metadata tables and the rows of its tables, all in one DataSet.</summary>
    internal sealed class MemSystem
    {
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_ACCESSDENIED = unchecked((int)0x80070005);
        internal const string SampleFileName = "SampleSystem.xml";
        private static readonly Dictionary<string, MemSystem> s_systems = new Dictionary<string, MemSystem>(StringComparer.OrdinalIgnoreCase);

        internal readonly string Name;
        internal readonly DataSet Data;
        internal readonly object SyncRoot = new object();

        /// <summary>The tickles of the server side (NotificationService), oldest first, for the notification long-poll to dequeue.</summary>
        internal readonly System.Collections.Concurrent.ConcurrentQueue<MemTickle> Notifications = new System.Collections.Concurrent.ConcurrentQueue<MemTickle>();

        /// <summary>The notification queues by id: the system and table a search watches (LoadSearchResults2), for the long poll.</summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MemWatch> Watches = new System.Collections.Concurrent.ConcurrentDictionary<string, MemWatch>();

        /// <summary>Opens a notification queue on one table of this system.</summary>
        internal string Watch(byte[] tableId)
        {
            string id = Guid.NewGuid().ToString("N");
            Watches[id] = new MemWatch(this, tableId);
            return id;
        }

        private MemSystem(string name, DataSet data)
        {
            Name = name;
            Data = data;
        }

        /// <summary>
        /// The file comes from the AppSettings key or environment variable "BusinessServer.System.{name}"
        /// (environment: dots as underscores), else the shipped sample next to this assembly.
        /// </summary>
        internal static string FileFor(string systemName)
        {
            string key = "BusinessServer.System." + systemName;
            string path = ConfigurationManager.AppSettings[key] ?? Environment.GetEnvironmentVariable(key.Replace('.', '_'));
            if (!string.IsNullOrEmpty(path))
                return path;
            // Next to the assembly's original file (CodeBase: a shadow copy's Location lacks the sample).
            path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MemSystem).Assembly.CodeBase).LocalPath), SampleFileName);
            return File.Exists(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SampleFileName);
        }

        internal static MemSystem Open(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                throw new COMException("No system name.", E_INVALIDARG);
            lock (s_systems)
            {
                MemSystem system;
                if (s_systems.TryGetValue(systemName, out system))
                    return system;
                string path = FileFor(systemName);
                if (!File.Exists(path))
                    throw new COMException("No system file for system '" + systemName + "': " + path, E_INVALIDARG);
                var data = new DataSet();
                data.ReadXml(path);
                DataTable info = data.Tables["System"];
                string name = info != null && info.Rows.Count > 0 ? Str(info.Rows[0], "Name") : null;
                if (!string.Equals(name, systemName, StringComparison.OrdinalIgnoreCase))
                    throw new COMException("The system '" + systemName + "' is not served here (" + path + " holds '" + name + "').", E_INVALIDARG);
                return s_systems[systemName] = new MemSystem(name, data);
            }
        }

        internal DataRow Info => Data.Tables["System"].Rows[0];

        /// <summary>The rows of a table, or none when the file has no such table.</summary>
        internal IEnumerable<DataRow> Rows(string table)
        {
            DataTable t = Data.Tables[table];
            return t == null ? Enumerable.Empty<DataRow>() : t.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted);
        }

        internal IEnumerable<DataRow> Rows(string table, string column, object value)
        {
            return Rows(table).Where(r => Same(r, column, value));
        }

        internal DataRow Row(string table, string column, object value)
        {
            return Rows(table, column, value).FirstOrDefault();
        }

        /// <summary>The row of a table by its key column "{table}_Id" or the given column.</summary>
        internal DataRow RowById(string table, byte[] id, string idColumn = null)
        {
            return id == null ? null : Row(table, idColumn ?? table + "_Id", id);
        }

        /// <summary>True when the cell equals the value: ids compare as bytes, text case-insensitively.</summary>
        internal static bool Same(DataRow row, string column, object value)
        {
            if (value is byte[])
                return Bytes.Equal(Bin(row, column), (byte[])value);
            return string.Equals(Str(row, column), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        internal static string Str(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) && !row.IsNull(column) ? Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        internal static bool Bool(DataRow row, string column)
        {
            string s = Str(row, column);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        internal static int Int(DataRow row, string column)
        {
            string s = Str(row, column);
            return string.IsNullOrEmpty(s) ? 0 : int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>An id cell (16 hex digits) as its 8 bytes, or null.</summary>
        internal static byte[] Bin(DataRow row, string column)
        {
            Id id = Id.Create(Str(row, column));
            return id?.ToByteArray();
        }

        internal static object Date(DataRow row, string column)
        {
            string s = Str(row, column);
            return string.IsNullOrEmpty(s) ? (object)null : DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Stores a value into a cell, adding the column when the file has none.</summary>
        internal static void Set(DataRow row, string column, object value)
        {
            if (!row.Table.Columns.Contains(column))
                row.Table.Columns.Add(column, typeof(string));
            row[column] = value == null ? DBNull.Value
                : value is byte[] ? (object)Id.Create((byte[])value).ToString("H")
                : value is DateTime ? ((DateTime)value).ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal DataTable Table(string name)
        {
            return Data.Tables[name] ?? Data.Tables.Add(name);
        }

        /// <summary>A new record id (byte 0 = 0x00) not used by any row of the table.</summary>
        internal byte[] NewRecordId(string table)
        {
            ulong max = 0;
            foreach (DataRow r in Rows(table))
            {
                byte[] b = Bin(r, table + "_Id");
                if (b != null)
                    max = Math.Max(max, b.Aggregate(0UL, (n, x) => (n << 8) | x) & 0x00FFFFFFFFFFFFFFUL);
            }
            ulong next = max + 1;
            byte[] id = new byte[Id.IdLength];
            for (int i = Id.IdLength - 1; i >= 0; i--, next >>= 8)
                id[i] = (byte)next;
            return id;
        }

        internal static COMException NotFound(object index)
        {
            return new COMException("Item not found: " + (index is byte[] ? Id.Create((byte[])index).ToString() : Convert.ToString(index)), E_INVALIDARG);
        }
    }

    internal enum MemTickleKind
    {
        Row,
        Table,
        PartialTable
    }

    /// <summary>One tickle: the table's id, the row's id (null when the whole table is tickled) and its kind.</summary>
    internal sealed class MemTickle
    {
        internal MemTickle(byte[] tableId, byte[] rowId, MemTickleKind kind)
        {
            TableId = tableId;
            RowId = rowId;
            Kind = kind;
        }

        internal byte[] TableId { get; }
        internal byte[] RowId { get; }
        internal MemTickleKind Kind { get; }
    }

    /// <summary>A notification queue: the watched table and the tickles of it not yet polled.</summary>
    internal sealed class MemWatch
    {
        internal MemWatch(MemSystem system, byte[] tableId)
        {
            System = system;
            TableId = tableId;
        }

        internal MemSystem System { get; }
        internal byte[] TableId { get; }
        internal Queue<MemTickle> Pending { get; } = new Queue<MemTickle>();
    }

    internal static class Bytes
    {
        internal static bool Equal(byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>An id passed as a VARIANT: byte[] or an Id; null otherwise.</summary>
        internal static byte[] Of(object value)
        {
            return value as byte[] ?? (value as Id)?.ToByteArray();
        }
    }

    /// <summary>A metadata item read from one row of the system file.</summary>
    internal class MemItem
    {
        internal MemProfile P;
        internal readonly DataRow Row;
        internal readonly byte[] MemId;
        internal string MemName;

        internal MemItem(MemProfile profile, DataRow row, string idColumn, string nameColumn)
        {
            P = profile;
            Row = row;
            MemId = MemSystem.Bin(row, idColumn);
            MemName = MemSystem.Str(row, nameColumn);
        }

        internal MemSystem Sys => P.System;
        internal string Str(string column) => MemSystem.Str(Row, column);
        internal bool Bool(string column) => MemSystem.Bool(Row, column);
        internal int Int(string column) => MemSystem.Int(Row, column);
        internal byte[] Bin(string column) => MemSystem.Bin(Row, column);
        internal string UserName(string column) => MemSystem.Str(Sys.RowById("Users", Bin(column)), "Employee_Name");
    }

    /// <summary>A COM collection over items: 0-based position, id bytes or name (case-insensitive).</summary>
    internal class MemItems<T> : IEnumerable where T : class
    {
        internal readonly List<T> Items;

        internal MemItems(IEnumerable<T> items)
        {
            Items = items.ToList();
        }

        public int Count => Items.Count;

        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        public T this[object index] => Find(index) ?? throw MemSystem.NotFound(index);

        internal T Find(object index)
        {
            if (index is int)
                return (int)index >= 0 && (int)index < Items.Count ? Items[(int)index] : null;
            byte[] id = Bytes.Of(index);
            if (id != null)
                return Items.FirstOrDefault(i => Bytes.Equal(((MemItem)(object)i).MemId, id));
            string name = index as string;
            return Items.FirstOrDefault(i => string.Equals(((MemItem)(object)i).MemName, name, StringComparison.OrdinalIgnoreCase));
        }

        public T this[int index] => this[(object)index];
    }
}
