using System;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Types.EmailManagement
{
	/// <summary>
	/// Represents an attachment to a email message
	/// </summary>
	[Serializable]
	public class Attachment
	{
		/// <summary>
		/// Gets or sets the name of the attachment
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the content ID of the attachment
		/// </summary>
		public string ContentId { get; set; }

		/// <summary>
		/// Gets a value indicating if this attachment is inline in the email
		/// </summary>
		public bool Inline { get; set; }

		/// <summary>
		/// Gets or sets the attachment content
		/// </summary>
		public byte[] Content { get; set; }
	}

	/// <summary>
	/// Represents an attachment collection for email
	/// </summary>
	[Serializable]
	public class AttachmentCollection: List<Attachment>
	{
		/// <summary>
		/// Initializes a new instance of AttachmentCollection
		/// </summary>
		public AttachmentCollection()
			: base()
		{
		}
	}

	/// <summary>
	/// Represents a named custom header
	/// </summary>
	[Serializable]
	public class Header
	{
		/// <summary>
		/// Gets or sets the header name
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the header value
		/// </summary>
		public string Value { get; set; }
	}

	/// <summary>
	/// Represents a header collection
	/// </summary>
	[Serializable]
	public class HeaderCollection: List<Header>
	{
		/// <summary>
		/// Initializes a new instance of HeaderCollection
		/// </summary>
		public HeaderCollection()
			: base()
		{
		}
	}

	/// <summary>
	/// Represents an email message in the mail store
	/// </summary>
	[Serializable]
	public class MailStoreMessage
	{
		/// <summary>
		/// Gets or sets the email HTML body
		/// </summary>
		public string BodyHtml { get; set; }

		/// <summary>
		/// Gets or sets the email body for a plain text email message
		/// </summary>
		public string BodyText { get; set; }

		/// <summary>
		/// Gets or sets the to recipient
		/// </summary>
		public string To { get; set; }

		/// <summary>
		/// Gets ops sets the cc recipients
		/// </summary>
		public string Cc { get; set; }

		/// <summary>
		/// Gets or sets the bcc recipients
		/// </summary>
		public string Bcc { get; set; }

		/// <summary>
		/// Gets or sets the sender of the email
		/// </summary>
		public string From { get ; set;}

		/// <summary>
		/// Gets or sets the email sender
		/// </summary>
		public string Sender { get; set; }

		/// <summary>
		/// Gets or sets the message id
		/// </summary>
		public string MessageId { get; set; }

		/// <summary>
		/// Gets or sets the subject of the email message
		/// </summary>
		public string Subject { get; set ; }

		/// <summary>
		/// Gets or sets reply to email addresses
		/// </summary>
		public string ReplyTo { get; set; }

		/// <summary>
		/// Gets or sets the date the email was sent
		/// </summary>
		public DateTimeOffset SentDate { get; set; }

		/// <summary>
		/// Gets or sets the raw message content - the Internet message format (https://tools.ietf.org/html/rfc5322) representation of the email
		/// </summary>
		public byte[] RawMessage { get; set; }

		/// <summary>
		/// Gets or sets the name of the email store where this message is found
		/// </summary>
		public string MailStoreName { get; set; }

		/// <summary>
		/// Gets or sets the recipient of the email
		/// </summary>
		/// <remarks>
		/// Old emails may not have this property so in that case the property will have a null value
		/// </remarks>
		public string Recipient { get; set; }

		/// <summary>
		/// Gets or sets the email custom headers for the message
		/// </summary>
		public HeaderCollection Headers { get; set; }

		/// <summary>
		/// Gets the list of attachments to the email message
		/// </summary>
		public AttachmentCollection Attachments { get; set; }
	}
}
