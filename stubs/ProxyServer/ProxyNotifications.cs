// Stands in for the business server's notification queues (RNoteSE.dll): what changed in the rows of a watched search's table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// A queue watches one table of a system: it keeps the rows as they stood when it opened (or last told), and a long
    /// poll answers the first row added, changed or removed since, as &lt;noteAdd|noteUpdate|noteDelete&gt;&lt;table&gt;&lt;id&gt;,
    /// or &lt;noteNone/&gt; when the wait ends with no change, &lt;noteError/&gt; for an unknown queue.
    /// </summary>
    internal static class ProxyNotifications
    {
        private sealed class Queue
        {
            internal MemSystem System;
            internal string Table;
            internal string Key;
            internal Dictionary<string, string> Rows;
        }

        private static readonly Dictionary<string, Queue> s_queues = new Dictionary<string, Queue>();

        private static Dictionary<string, string> Snapshot(MemSystem sys, string table, string key)
        {
            return sys.Rows(table).Where(r => MemSystem.Str(r, key) != null)
                .ToDictionary(r => MemSystem.Str(r, key), r => string.Join("\u0001", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Opens a queue on the table (key: its primary key column), for LoadSearchResults2 to hand out; the caller holds the system's lock.</summary>
        internal static string Watch(MemSystem sys, string table, string key)
        {
            string id = Guid.NewGuid().ToString("N");
            lock (s_queues)
                s_queues[id] = new Queue { System = sys, Table = table, Key = key, Rows = Snapshot(sys, table, key) };
            return id;
        }

        /// <summary>"{queueId}&amp;{seconds}": waits up to the seconds for a change of the queue's table.</summary>
        internal static string Wait(string query)
        {
            string[] parts = query.Split('&');
            Queue queue;
            lock (s_queues)
                s_queues.TryGetValue(parts[0], out queue);
            if (queue == null)
                return "<noteError/>";
            int seconds = parts.Length > 1 && int.TryParse(parts[1], out int s) ? s : 60;
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                lock (queue.System.SyncRoot)
                {
                    Dictionary<string, string> now = Snapshot(queue.System, queue.Table, queue.Key);
                    string note = null, id = null;
                    id = now.Keys.FirstOrDefault(k => !queue.Rows.ContainsKey(k));
                    if (id != null)
                        note = "noteAdd";
                    else if ((id = now.Keys.FirstOrDefault(k => queue.Rows[k] != now[k])) != null)
                        note = "noteUpdate";
                    else if ((id = queue.Rows.Keys.FirstOrDefault(k => !now.ContainsKey(k))) != null)
                        note = "noteDelete";
                    if (note != null)
                    {
                        if (now.ContainsKey(id))
                            queue.Rows[id] = now[id];
                        else
                            queue.Rows.Remove(id);
                        return new XElement(note, new XElement("table", queue.Table), new XElement("id", id)).ToString(SaveOptions.DisableFormatting);
                    }
                }
                Thread.Sleep(100);
            }
            while (DateTime.UtcNow < end);
            return "<noteNone/>";
        }
    }
}
