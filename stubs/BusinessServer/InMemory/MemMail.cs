// Stand-in for the business server's mail and letter server: e-mails go as .eml files into an outbox folder, and a
// letter's merge fills its template («Word alias» fields) from each row into documents in a merge output folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using Pivotal.Core.Common.Email;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com.InMemory
{
    /// <summary>
    /// The folders: AppSettings key or environment variable (dots as underscores) "BusinessServer.Outbox" and
    /// "BusinessServer.MergeOutput", else "BusinessServer/Outbox" and "BusinessServer/MergeOutput" under the temporary folder.
    /// </summary>
    internal static class MemOutbox
    {
        internal static string Folder => Setting("BusinessServer.Outbox", "Outbox");
        internal static string MergeOutputFolder => Setting("BusinessServer.MergeOutput", "MergeOutput");

        private static string Setting(string key, string name)
        {
            string path = ConfigurationManager.AppSettings[key] ?? Environment.GetEnvironmentVariable(key.Replace('.', '_'));
            path = string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "BusinessServer", name) : Path.GetFullPath(path);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>An e-mail from the signed-in user, sent by the engine's SMTP adaptor, which drops it in the outbox when no SMTP host is set.</summary>
    internal sealed class MemSend : IPrivate_Send
    {
        private readonly MailAdaptor m_mail = new MailAdaptor();

        internal MemSend(MemProfile profile)
        {
            m_mail.From = profile.private_EmailAddress;
        }

        public string To { set => m_mail.To = value; }
        public string CC { set => m_mail.CC = value; }
        public string BCC { set => m_mail.BCC = value; }
        public string Body { set => m_mail.Body = value; }
        public string From => m_mail.From;
        public string private_From { set => m_mail.From = value; }
        public string private_ReplyTo { set => m_mail.Private_ReplyTo = value; }
        public string private_HTMLBody { set => m_mail.Private_HTMLBody = value; }
        public string HTMLBodyFile { get => m_mail.HTMLBodyFile; set => m_mail.HTMLBodyFile = value; }
        public string Subject { get => m_mail.Subject; set => m_mail.Subject = value; }
        public string MessageId => m_mail.GetMessageId();
        public void AddAttachment(string path) => m_mail.AddAttachment(path);
        public void private_AddCustomProperty(object properties) => m_mail.AddCustomProperty(properties);
        public void Send() => m_mail.Send();

        // The stand-in's fax gateway takes the number's digits at the domain "fax".
        public string GetFaxAddress(string name, string faxNumber)
        {
            return string.Format(CultureInfo.InvariantCulture, "\"{0}\" <{1}@fax>", name, new string((faxNumber ?? string.Empty).Where(char.IsDigit).ToArray()));
        }
    }

    /// <summary>
    /// A letter's merge server. Each row of the merge recordset fills the template. Printer, WordDocument, TextDocument and
    /// BinaryDocument write one document per row into the merge output folder's subfolder of that name (text as .txt, Pdf as
    /// .pdf, the Word formats as .rtf); Mail and Fax send one message per row to the row's e-mail or fax column, with the
    /// merged text as body, or the document attached when the options ask for it; LogOnly writes nothing. The text document,
    /// binary document, message-id and body columns of the row take what was written or sent.
    /// </summary>
    internal sealed class MemStealthLESvr : IPrivate_StealthLESvr
    {
        private readonly MemLetterExpress m_letter;
        private readonly List<string> m_attachments = new List<string>();
        private MailMergeBodyFormat m_contentFormat;
        private string m_customBody;
        private string m_from;
        private string m_replyTo;
        private LEOptions m_options = LEOptions.leMailMessage;
        private MailMergeOutputFormat m_outputFormat = MailMergeOutputFormat.Word;

        internal MemStealthLESvr(MemLetterExpress letter)
        {
            m_letter = letter;
            Subject = letter.MergeSubject;
        }

        public MailMergeDestination Destination { get; set; }
        public string Subject { get; set; }
        public MailMergeBodyFormat private_ContentFormat { set => m_contentFormat = value; }
        public string private_CustomBodyContent { set => m_customBody = value; }
        public string private_From { set => m_from = value; }
        public LEOptions private_Options { set => m_options = value; }
        public MailMergeOutputFormat private_OutputFormat { set => m_outputFormat = value; }
        public string private_ReplyTo { set => m_replyTo = value; }
        public void AddAttachment(string attachmentPath) => m_attachments.Add(attachmentPath);

        public void private_RunLetterExpress(Recordset recordset)
        {
            var template = (byte[])m_letter.WordDocument;
            List<MemLEField> fields = m_letter.AllFields.ToList();
            MailMergeOutputFormat format = Destination == MailMergeDestination.TextDocument ? MailMergeOutputFormat.Text
                : Destination == MailMergeDestination.BinaryDocument ? m_outputFormat : MailMergeOutputFormat.Word;
            string folder = Path.Combine(MemOutbox.MergeOutputFolder, Destination.ToString());
            int number = 0;
            for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
            {
                string text = fields.Aggregate(Encoding.UTF8.GetString(template), (t, f) => t.Replace("«" + f.WordAlias + "»", Text(recordset.Fields[f.Alias].Value)));
                byte[] document = Document(text, format);
                string file = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}", m_letter.Title, ++number, Extension(format)));
                if (Destination != MailMergeDestination.LogOnly)
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(file, document);
                }
                if (Destination == MailMergeDestination.Mail || Destination == MailMergeDestination.Fax)
                    Send(recordset, m_options == LEOptions.leDocument ? m_customBody : text, m_options == LEOptions.leDocument ? file : null);
                Store(recordset, m_letter.private_TextDocColumnName, Destination == MailMergeDestination.TextDocument ? text : null);
                Store(recordset, m_letter.private_BinaryDocColumnName, Destination == MailMergeDestination.BinaryDocument ? document : null);
            }
        }

        private void Send(Recordset recordset, string body, string document)
        {
            var mail = new MemSend(m_letter.P);
            IRLEField column = Destination == MailMergeDestination.Mail ? m_letter.EmailField : m_letter.FaxField;
            string address = column == null ? null : Text(recordset.Fields[column.Alias].Value);
            if (string.IsNullOrEmpty(address))
                return;
            IRLEField descriptor = ((MemLEFields)m_letter.DescriptorFields).Items.FirstOrDefault();
            mail.To = Destination == MailMergeDestination.Mail ? address : mail.GetFaxAddress(descriptor == null ? address : Text(recordset.Fields[descriptor.Alias].Value), address);
            if (!string.IsNullOrEmpty(m_from))
                mail.private_From = m_from;
            if (!string.IsNullOrEmpty(m_replyTo))
                mail.private_ReplyTo = m_replyTo;
            mail.Subject = Subject;
            if (m_contentFormat == MailMergeBodyFormat.Html)
                mail.private_HTMLBody = body;
            else
                mail.Body = body;
            foreach (string attachment in document == null ? m_attachments : m_attachments.Concat(new[] { document }))
                mail.AddAttachment(attachment);
            mail.Send();
            Store(recordset, m_letter.MessageIdAlias, mail.MessageId);
            Store(recordset, m_letter.EmailBodyAlias, body);
        }

        private static void Store(Recordset recordset, string column, object value)
        {
            if (column != null && value != null)
                recordset.Fields[column].Value = value;
        }

        private static string Text(object value)
        {
            return value is byte[] ? Id.Create((byte[])value).ToString() : Convert.ToString(value is DBNull ? null : value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string Extension(MailMergeOutputFormat format) => format == MailMergeOutputFormat.Text ? ".txt" : format == MailMergeOutputFormat.Pdf ? ".pdf" : ".rtf";

        // Text as it is; Pdf and the rich-text formats laid out by the report renderer stand-in's writers.
        private static byte[] Document(string text, MailMergeOutputFormat format)
        {
            List<string> lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            return format == MailMergeOutputFormat.Text ? Encoding.UTF8.GetBytes(text)
                : format == MailMergeOutputFormat.Pdf ? global::Pivotal.ReportManager.PivotalReport.ToPdf(lines)
                : Encoding.ASCII.GetBytes(global::Pivotal.ReportManager.PivotalReport.ToRtf(lines));
        }
    }
}
