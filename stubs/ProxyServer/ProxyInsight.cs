// Stands in for the business server's insight search service (SearchService/api): rows of the in-memory system as JSON.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.ProxyServer
{
    /// <summary>GET SearchService/api/{table}?text=…: the rows of a table the user may read whose text cells contain the text.</summary>
    internal static class ProxyInsight
    {
        internal static string Search(MemProfile user, string tableName, string text)
        {
            var table = (MemTable)((MemTables)user.Tables)[tableName.Trim('/')];
            var fields = ((MemFields)table.Fields).Items.Cast<MemField>().ToList();
            var rows = new JArray();
            foreach (DataRow row in user.System.Rows(table.TableName))
            {
                object[] cells = fields.Select(f => MemSearchCriteria.Cell(row, f)).ToArray();
                if (!string.IsNullOrEmpty(text) && !cells.OfType<string>().Any(c => c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                var json = new JObject();
                for (int i = 0; i < fields.Count; i++)
                    json[fields[i].FieldName] = cells[i] is byte[] bytes ? (JToken)(bytes.Length == 8 ? DordeLix.Pivotal.Engine.Id.Create(bytes).ToString() : Convert.ToBase64String(bytes)) : cells[i] is DBNull ? JValue.CreateNull() : new JValue(cells[i]);
                rows.Add(json);
            }
            return new JObject { ["table"] = table.TableName, ["text"] = text, ["count"] = rows.Count, ["rows"] = rows }.ToString();
        }
    }
}
