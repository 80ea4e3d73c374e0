// Stands in for the report renderer (Pivotal.ReportManager): loads a report definition file and takes the report
// context's values. The context is typed object here (its interfaces live in the engine): parameters are read from an
// IDictionary (name -> value or values) that is the context or one of its public properties; standard formulas are
// the context's public scalar properties; the data source may be a DataTable, a DataSet (first table) or an IEnumerable.
// A definition file in XML (<Report Title="…"><Column Name="…"/>…<Selection Column="…" Parameter="…"/></Report>) gives the
// title, the columns laid out and the record selection; any other definition lays out every column.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Pivotal.ReportManager
{
    public static class PivotalReportManager
    {
        public static void LoadReport(PivotalReport report, string fileName, object reportContextInterface)
        {
            report.Close();
            report.Definition = File.ReadAllBytes(fileName);
            report.Title = Path.GetFileNameWithoutExtension(fileName);
            report.Data = ToTable(reportContextInterface);
            if (report.Definition.Length == 0 || report.Definition[0] != (byte)'<') return;
            XmlDocument definition = new XmlDocument();
            definition.Load(new MemoryStream(report.Definition));
            XmlElement root = definition.DocumentElement;
            if (root.HasAttribute("Title")) report.Title = root.GetAttribute("Title");
            XmlNodeList columns = root.SelectNodes("Column");
            if (columns.Count > 0) report.Columns = new List<string>();
            foreach (XmlElement column in columns) report.Columns.Add(column.GetAttribute("Name"));
            XmlElement selection = root.SelectSingleNode("Selection") as XmlElement;
            if (selection != null && report.Data != null && report.Data.Columns.Contains(selection.GetAttribute("Column")))
            {
                report.SelectColumn = selection.GetAttribute("Column");
                report.SelectParameter = selection.GetAttribute("Parameter");
            }
        }

        public static void SetCrystalParameters(PivotalReport report, object reportContext)
        {
            List<IDictionary> sources = new List<IDictionary>();
            if (reportContext is IDictionary) sources.Add((IDictionary)reportContext);
            foreach (KeyValuePair<string, object> member in Members(reportContext))
            {
                if (member.Value is IDictionary) sources.Add((IDictionary)member.Value);
            }
            foreach (IDictionary source in sources)
            {
                foreach (DictionaryEntry entry in source)
                {
                    IEnumerable values = entry.Value is string ? null : entry.Value as IEnumerable;
                    foreach (object value in values ?? new[] { entry.Value })
                    {
                        report.Parameters.Add(new KeyValuePair<string, object>(Convert.ToString(entry.Key), value));
                    }
                }
            }
        }

        public static void SetStandardFormulas(PivotalReport report, object reportContext)
        {
            foreach (KeyValuePair<string, object> member in Members(reportContext))
            {
                if (member.Value == null || member.Value is string || member.Value.GetType().IsPrimitive || member.Value is DateTime)
                {
                    report.Formulas.Add(member);
                }
                if (member.Key.EndsWith("ReportDisplayName", StringComparison.Ordinal) && member.Value is string)
                {
                    report.Title = (string)member.Value;
                }
            }
        }

        private static IEnumerable<KeyValuePair<string, object>> Members(object source)
        {
            if (source == null) yield break;
            foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;
                object value;
                try { value = property.GetValue(source, null); }
                catch (TargetInvocationException) { continue; }
                yield return new KeyValuePair<string, object>(property.Name, value);
            }
        }

        private static DataTable ToTable(object source)
        {
            if (source is DataTable) return (DataTable)source;
            if (source is DataSet) return ((DataSet)source).Tables.Count > 0 ? ((DataSet)source).Tables[0] : null;
            if (!(source is IEnumerable) || source is string || source is IDictionary) return null;
            DataTable table = new DataTable("Data");
            table.Columns.Add("Value");
            foreach (object item in (IEnumerable)source) table.Rows.Add(item);
            return table;
        }
    }
}
