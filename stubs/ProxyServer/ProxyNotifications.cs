// Stands in for the business server's notification queues (RNoteSE.dll): the server side's tickles of a watched search's table.
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// A queue (MemSystem.Watches, opened by a search's LoadSearchResults2) watches one table. The tickles the server
    /// side queues on its system (MemSystem.Notifications) go to every queue watching their table, a whole-table tickle
    /// as one per row of the table; a long poll answers its queue's first one as &lt;noteUpdate&gt; for a row that
    /// stands, &lt;noteDelete&gt; for one gone (&lt;note…&gt;&lt;table&gt;name&lt;/table&gt;&lt;id&gt;row id&lt;/id&gt;),
    /// &lt;noteNone/&gt; when the wait ends with none, &lt;noteError/&gt; for an unknown queue.
    /// </summary>
    internal static class ProxyNotifications
    {
        /// <summary>"{queueId}&amp;{seconds}": waits up to the seconds for a tickle of the queue's table.</summary>
        internal static string Wait(string query)
        {
            string[] parts = query.Split('&');
            if (!MemSystem.Watches.TryGetValue(parts[0], out MemWatch watch))
                return "<noteError/>";
            int seconds = parts.Length > 1 && int.TryParse(parts[1], out int s) ? s : 60;
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            MemSystem system = watch.System;
            do
            {
                lock (system.SyncRoot)
                {
                    while (system.Notifications.TryDequeue(out MemTickle tickle))
                    {
                        string table = Table(system, tickle.TableId, out string key);
                        foreach (byte[] row in tickle.RowId != null ? new[] { tickle.RowId } : system.Rows(table).Select(r => MemSystem.Bin(r, key)).ToArray())
                            foreach (MemWatch w in MemSystem.Watches.Values.Where(x => x.System == system && Bytes.Equal(x.TableId, tickle.TableId)))
                                w.Pending.Enqueue(new MemTickle(tickle.TableId, row, tickle.Kind));
                    }
                    if (watch.Pending.Count > 0)
                    {
                        MemTickle next = watch.Pending.Dequeue();
                        string table = Table(system, next.TableId, out string key);
                        return new XElement(system.RowById(table, next.RowId, key) == null ? "noteDelete" : "noteUpdate",
                            new XElement("table", table), new XElement("id", Id.Create(next.RowId).ToString())).ToString(SaveOptions.DisableFormatting);
                    }
                }
                Thread.Sleep(100);
            }
            while (DateTime.UtcNow < end);
            return "<noteNone/>";
        }

        /// <summary>The table's name and its primary key column.</summary>
        private static string Table(MemSystem system, byte[] tableId, out string key)
        {
            key = MemSystem.Str(system.Rows("Table_Fields", "Table_Id", tableId).FirstOrDefault(r => MemSystem.Int(r, "Primary_Key_Ordinal") == 1), "Field_Name");
            return MemSystem.Str(system.RowById("Tables", tableId), "Table_Name");
        }
    }
}
