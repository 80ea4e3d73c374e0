/*
 * Collects a message's fields, attachment paths and SMTP headers, then Send turns them into a
 * System.Net.Mail MailMessage and hands it to an SmtpClient set up from the application's mail
 * settings. Send reads everything at once, so the setters and Add calls must come before it.
 * Attachments and headers stay across sends until Dispose clears them. A fresh Message-ID is
 * stamped on each message and kept for GetMessageId only once the send succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;

namespace Pivotal.Core.Common.Email
{
    /// <summary>
    /// Sends e-mail over SMTP for the system proxy, which has no server-side send object. The SMTP
    /// host and default sender come from the application's system.net/mailSettings; with no host, messages go to the outbox folder.
    /// </summary>
    [CLSCompliant(false)]
    public class MailAdaptor : IDisposable
    {
        private readonly List<string> m_attachments = new List<string>();
        private readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();
        private string m_htmlBody;
        private string m_messageId;

        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBodyFile { get; set; }
        public string Private_ReplyTo { get; set; }

        public string Private_HTMLBody
        {
            set { m_htmlBody = value; }
        }

        public void AddAttachment(string path)
        {
            m_attachments.Add(path);
        }

        /// <summary>
        /// Takes the entries of CustomEmailMessageProperty.ToObjectArray: only SMTP headers
        /// ({"SMTP", name, value}) can travel over SMTP; MAPI properties are left out.
        /// </summary>
        public void AddCustomProperty(object properties)
        {
            // The argument must be an object[]; any other value makes this cast throw.
            foreach (object entry in (object[])properties)
            {
                object[] property = entry as object[];
                // Entries of any other shape or kind are skipped silently; the comparison is
                // case-sensitive, and a non-string value in the last slot becomes a null header
                // value.
                if (property != null && property.Length == 3 && "SMTP".Equals(property[0]))
                {
                    m_headers.Add(new KeyValuePair<string, string>((string)property[1], property[2] as string));
                }
            }
        }

        public string GetFaxAddress(string name, string faxNumber)
        {
            // A name of "Sales" and a number of "555" give "[FAX:Sales@555]".
            return string.Format(CultureInfo.InvariantCulture, "[FAX:{0}@{1}]", name, faxNumber);
        }

        /// <summary>
        /// The Message-ID header of the last message sent, or null before Send.
        /// </summary>
        public string GetMessageId()
        {
            return m_messageId;
        }

        public void Send()
        {
            using (MailMessage message = new MailMessage())
            {
                if (!string.IsNullOrEmpty(From))
                {
                    message.From = new MailAddress(From);
                }
                // Each list is split and parsed here, so a malformed address throws
                // FormatException before anything is sent.
                AddAddresses(message.To, To, ';');
                AddAddresses(message.CC, CC, ';');
                AddAddresses(message.Bcc, BCC, ';');
                AddAddresses(message.ReplyToList, Private_ReplyTo, ',');
                message.Subject = Subject;

                // The HTML file wins over Private_HTMLBody, which wins over the plain Body; only
                // the first two mark the body as HTML.
                if (!string.IsNullOrEmpty(HTMLBodyFile))
                {
                    message.Body = File.ReadAllText(HTMLBodyFile);
                    message.IsBodyHtml = true;
                }
                else if (m_htmlBody != null)
                {
                    message.Body = m_htmlBody;
                    message.IsBodyHtml = true;
                }
                else
                {
                    message.Body = Body;
                }

                foreach (string path in m_attachments)
                {
                    // Each Attachment opens its file now; disposing the message at the end of the
                    // using block releases them.
                    message.Attachments.Add(new Attachment(path));
                }
                foreach (KeyValuePair<string, string> header in m_headers)
                {
                    message.Headers.Add(header.Key, header.Value);
                }

                // The id's domain is the sender's host, or the machine name when From is empty;
                // the "N" format gives 32 hex digits without hyphens.
                string host = message.From != null ? message.From.Host : Environment.MachineName;
                string messageId = string.Format(CultureInfo.InvariantCulture, "<{0:N}@{1}>", Guid.NewGuid(), host);
                // Setting through the indexer replaces any Message-ID header that came in through
                // AddCustomProperty.
                message.Headers["Message-ID"] = messageId;

                using (SmtpClient client = new SmtpClient())
                {
                    // With no SMTP host set, the message goes as an .eml file to the stand-in business server's outbox.
                    if (string.IsNullOrEmpty(client.Host) && client.DeliveryMethod == SmtpDeliveryMethod.Network)
                    {
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = global::Pivotal.Interop.Com.InMemory.MemOutbox.Folder;
                    }
                    client.Send(message);
                }
                // Set only after the send returns, so a failed send leaves the previous id in
                // place.
                m_messageId = messageId;
            }
        }

        // The callers join recipients with ';' (reply-to with ',').
        private static void AddAddresses(MailAddressCollection addresses, string list, char separator)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }
            // "a; ;b;" gives "a" and "b": empty pieces are dropped by the split and blank ones by
            // the trim check.
            foreach (string address in list.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (address.Trim().Length > 0)
                {
                    addresses.Add(address.Trim());
                }
            }
        }

        public void Dispose()
        {
            // Only the lists are cleared; the address, subject and body properties keep their
            // values.
            m_attachments.Clear();
            m_headers.Clear();
        }
    }
}
