// Stands in for the report renderer (Pivotal.ReportManager): a loaded report that renders what it was given
// (title, parameters, formulas, data rows) as plain text, tab-separated text, HTML, XML, RTF or a one-page PDF.
// Word and the Excel formats get RTF and tab-separated text; CrystalReport gives back the loaded definition bytes.
// A definition that names its columns and a record selection (see PivotalReportManager) lays out only those columns,
// and only the rows whose selection column holds one of the selection parameter's values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace Pivotal.ReportManager
{
    public class PivotalReport
    {
        internal string Title;
        internal byte[] Definition;
        internal DataTable Data;
        internal List<string> Columns;
        internal string SelectColumn;
        internal string SelectParameter;
        internal readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
        internal readonly List<KeyValuePair<string, object>> Formulas = new List<KeyValuePair<string, object>>();

        public byte[] Export(PivotalReportExportFormat format)
        {
            if (Definition == null)
            {
                throw new InvalidOperationException("No report is loaded.");
            }
            switch (format)
            {
                case PivotalReportExportFormat.CrystalReport: return (byte[])Definition.Clone();
                case PivotalReportExportFormat.HTML: return Encoding.UTF8.GetBytes(ToHtml());
                case PivotalReportExportFormat.XML: return ToXml();
                case PivotalReportExportFormat.PDF: return ToPdf(Lines(" "));
                case PivotalReportExportFormat.RTF:
                case PivotalReportExportFormat.EditableRTF:
                case PivotalReportExportFormat.Word: return Encoding.ASCII.GetBytes(ToRtf(Lines("\t")));
                case PivotalReportExportFormat.Text: return Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, Lines("  ")));
                default: return Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, Lines("\t")));
            }
        }

        public void Close()
        {
            Title = null;
            Definition = null;
            Data = null;
            Columns = null;
            SelectColumn = SelectParameter = null;
            Parameters.Clear();
            Formulas.Clear();
        }

        private static string Text(object value)
        {
            return Convert.ToString(value is DBNull ? null : value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private IEnumerable<string[]> Rows()
        {
            if (Data == null) yield break;
            List<string> header = new List<string>();
            foreach (DataColumn column in Data.Columns)
                if (Columns == null || Columns.Contains(column.ColumnName)) header.Add(column.ColumnName);
            yield return header.ToArray();
            List<string> selected = new List<string>();
            foreach (KeyValuePair<string, object> p in Parameters)
                if (string.Equals(p.Key, SelectParameter, StringComparison.OrdinalIgnoreCase)) selected.Add(Text(p.Value));
            foreach (DataRow row in Data.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (SelectColumn != null && !selected.Exists(v => string.Equals(v, Text(row[SelectColumn]), StringComparison.OrdinalIgnoreCase))) continue;
                string[] cells = new string[header.Count];
                for (int i = 0; i < cells.Length; i++) cells[i] = Text(row[header[i]]);
                yield return cells;
            }
        }

        private List<string> Lines(string separator)
        {
            List<string> lines = new List<string> { Title ?? string.Empty };
            foreach (KeyValuePair<string, object> p in Parameters) lines.Add(p.Key + separator + Text(p.Value));
            foreach (KeyValuePair<string, object> f in Formulas) lines.Add(f.Key + separator + Text(f.Value));
            foreach (string[] cells in Rows()) lines.Add(string.Join(separator, cells));
            return lines;
        }

        private string ToHtml()
        {
            StringBuilder html = new StringBuilder("<html><head><title>").Append(SecurityElement.Escape(Title)).Append("</title></head><body><h1>")
                .Append(SecurityElement.Escape(Title)).Append("</h1><dl>");
            foreach (KeyValuePair<string, object> p in Parameters)
                html.Append("<dt>").Append(SecurityElement.Escape(p.Key)).Append("</dt><dd>").Append(SecurityElement.Escape(Text(p.Value))).Append("</dd>");
            html.Append("</dl><table>");
            bool header = true;
            foreach (string[] cells in Rows())
            {
                html.Append("<tr>");
                foreach (string cell in cells) html.Append(header ? "<th>" : "<td>").Append(SecurityElement.Escape(cell)).Append(header ? "</th>" : "</td>");
                html.Append("</tr>");
                header = false;
            }
            return html.Append("</table></body></html>").ToString();
        }

        private byte[] ToXml()
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                xml.WriteStartElement("Report");
                xml.WriteAttributeString("Title", Title ?? string.Empty);
                foreach (var group in new[] { ("Parameter", Parameters), ("Formula", Formulas) })
                    foreach (KeyValuePair<string, object> p in group.Item2)
                    {
                        xml.WriteStartElement(group.Item1);
                        xml.WriteAttributeString("Name", p.Key);
                        xml.WriteString(Text(p.Value));
                        xml.WriteEndElement();
                    }
                string[] names = null;
                foreach (string[] cells in Rows())
                {
                    if (names == null) { names = cells; continue; }
                    xml.WriteStartElement("Row");
                    for (int i = 0; i < cells.Length; i++) xml.WriteElementString(XmlConvert.EncodeLocalName(names[i]), cells[i]);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            return stream.ToArray();
        }

        internal static string ToRtf(IEnumerable<string> lines)
        {
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 ");
            foreach (string line in lines)
            {
                foreach (char c in line)
                {
                    if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                    else if (c == '\t') rtf.Append(@"\tab ");
                    else if (c > 127) rtf.Append(@"\u").Append((int)(short)c).Append('?');
                    else rtf.Append(c);
                }
                rtf.Append(@"\par ");
            }
            return rtf.Append('}').ToString();
        }

        internal static byte[] ToPdf(List<string> lines)
        {
            StringBuilder content = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
            foreach (string line in lines)
            {
                content.Append('(');
                foreach (char c in line) content.Append(c == '(' || c == ')' || c == '\\' ? "\\" + c : (c > 126 ? "?" : c.ToString()));
                content.Append(") '\n");
            }
            content.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
