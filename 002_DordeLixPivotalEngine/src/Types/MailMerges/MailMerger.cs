using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine.Mail;
using DordeLix.Pivotal.Engine.DataServices;

namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	/// <summary>
	/// Mail merger class for performing mail merges. A mail merge performs user-selected
	/// operations using any number of records from a table. Operations include printing, faxing,
	/// or sending email.
	/// </summary>
	public class MailMerger
	{
		/// <summary>
		/// Holds the server through its private interface so the private_ settings and
		/// private_RunLetterExpress can be reached; the public interface is handed back through
		/// IRStealthLESvr.
		/// </summary>
		IPrivate_StealthLESvr m_stealthLESvr;

		// Mail merge-specific options that can be altered on the fly.
		MailMergeOptions m_options;

		/// <summary>
		/// Used by Run for non-email merges or when no options are set; TransferSettings replaces
		/// it with the options' list when that list is non-empty.
		/// </summary>
		List<EmailMessageAttachment> m_attachments = new List<EmailMessageAttachment>();

		private MailMerger()
		{
		}

		private MailMerger(IRStealthLESvr stealthLESvr)
		{
			m_stealthLESvr = (IPrivate_StealthLESvr)stealthLESvr;
		}

		/// <summary>
		/// Returns null rather than throwing when there is no server object, so callers must check
		/// the result.
		/// </summary>
		internal static MailMerger Create(IRStealthLESvr stealthLESvr)
		{
			if (stealthLESvr == null)
			{
				return null;
			}

			return new MailMerger(stealthLESvr);
		}

		internal IRStealthLESvr IRStealthLESvr
		{
			get
			{
				return m_stealthLESvr;
			}
		}

		/// <summary>
		/// Gets or sets how the mail merge will be performed (via fax, print, email, etc.)
		/// </summary>
		public MailMergeDestination Destination
		{
			get
			{
				try
				{
					return m_stealthLESvr.Destination;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
			set
			{
				try
				{
					m_stealthLESvr.Destination = value;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		public MailMergeOptions MailMergeOptions
		{
			get
			{
				return m_options;
			}
			set
			{
				m_options = value;
			}
		}

		/// <summary>
		/// Gets or sets the subject for an email mail merge.
		/// </summary>
		[Obsolete("Use EmailMailMergeOptions.Subject or FaxMailMergeOptions.Subject instead.\n" +
					"Create an EmailMailMergeOptions or FaxMailMergeOptions instance, set its Subject, and assign it to MailMerger.MailMergeOptions.\n")]
		public string Subject
		{
			get
			{
				try
				{
					return m_stealthLESvr.Subject;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
			set
			{
				try
				{
					m_stealthLESvr.Subject = value;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/// <summary>
		/// Gets the attachments added to the mail merge.
		/// </summary>
		[Obsolete("Use EmailMailMergeOptions.Attachments or FaxMailMergeOptions.Attachments instead.\n" +
					"Create an EmailMailMergeOptions or FaxMailMergeOptons instance, set its Attachments, and assign it to MailMerger.MailMergeOptions.\n")]
		public ICollection<EmailMessageAttachment> Attachments
		{
			get
			{

				// With email options assigned, items added here go into those options, not into
				// the legacy list.
				EmailMailMergeOptions emailOptions = m_options as EmailMailMergeOptions;
				if( emailOptions != null )
				{
					return emailOptions.Attachments;
				}

				return m_attachments;
			}
		}

		/// <summary>
		/// Runs the mail merge on the specified data.
		/// </summary>
		/// <param name="data">The data to perform the mail merge on.</param>
		/// <exception name="ArgumentNullException">If null is specified for the data.</exception>
		/// <exception name="EngineException">If an error occurred when trying to run the mail merge.</exception>
		public void Run(DataTable data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// Settings must be pushed before attachments are added, because TransferSettings may
			// swap m_attachments for the options' list.
			TransferSettings();

			try
			{
				using (var temporaryDirectory = new TemporaryDirectory())
				{
					// Add attachments.
					foreach ( var attachment in m_attachments )
					{
						string attachmentPath = attachment.Path;

						// An attachment with no path exists only in memory, so it is written to
						// disk first; the server only accepts file paths.
						if ( string.IsNullOrEmpty( attachmentPath ) )
						{
							// Create an empty folder corresponding to the attachment file we want to create.
							attachmentPath = Path.Combine( temporaryDirectory.TemporaryFiles.TempDir, Guid.NewGuid().ToString( "N" ) );
							Directory.CreateDirectory( attachmentPath );

							// Write the file's content, using a file name that reflects the attachment name.
							attachmentPath = Path.Combine( attachmentPath, AttachmentService.SanitizeFileName( attachment.Name ) );
							using( var file = new FileStream( attachmentPath, FileMode.Create ) )
							{
								file.Write( attachment.Content, 0, attachment.Content.Length );
							}

							// Register the file for cleanup.
							temporaryDirectory.TemporaryFiles.AddFile( attachmentPath, false );
						}

						m_stealthLESvr.AddAttachment( attachmentPath );
					}

					// The cast throws InvalidCastException for a plain DataTable; only a
					// CoreDataTable carries the recordset the server needs.
					CoreDataTable coreDataTable = (CoreDataTable)data;
					m_stealthLESvr.private_RunLetterExpress( coreDataTable.Recordset );
					// Resync refreshes the table after the merge, since the run works on the
					// underlying recordset rather than the DataTable rows.
					coreDataTable.Resync();
				}
			}
			catch(COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}

		/// <summary>
		/// Copies the typed options onto the server for the current destination. The options type
		/// must match the destination or an InvalidOperationException is thrown; destinations with
		/// no case here leave the server unchanged.
		/// </summary>
		private void TransferSettings()
		{
			if( m_options == null )
			{
				return;
			}

			try
			{
				MailMergeDestination destination = Destination;
				switch( destination )
				{
					case MailMergeDestination.Fax:
						FaxMailMergeOptions faxOptions = m_options as FaxMailMergeOptions;
						if( faxOptions == null )
						{
							throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, CoreResource.InvalidMailMergeSettings, Destination ) );
						}

						m_stealthLESvr.private_ContentFormat = faxOptions.BodyFormat;
						m_stealthLESvr.private_Options = faxOptions.MergeToAttachment ? LEOptions.leDocument : LEOptions.leMailMessage;
						m_stealthLESvr.private_CustomBodyContent = faxOptions.MessageBody;
						m_stealthLESvr.private_From = faxOptions.From;
						// An empty subject keeps whatever subject is already on the server instead
						// of clearing it.
						if( ! string.IsNullOrEmpty( faxOptions.Subject ) )
						{
							m_stealthLESvr.Subject = faxOptions.Subject;
						}
						if( faxOptions.Attachments.Count > 0 )
						{
							// If the options' collection is not a List, this sets m_attachments to
							// null and Run fails while adding attachments.
							m_attachments = faxOptions.Attachments as List<EmailMessageAttachment>;
						}
						break;

					case MailMergeDestination.Mail:
						EmailMailMergeOptions emailOptions = m_options as EmailMailMergeOptions;
						if( emailOptions == null )
						{
							throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, CoreResource.InvalidMailMergeSettings, Destination ) );
						}

						m_stealthLESvr.private_ContentFormat = emailOptions.BodyFormat;
						m_stealthLESvr.private_Options = emailOptions.MergeToAttachment ? LEOptions.leDocument : LEOptions.leMailMessage;
						m_stealthLESvr.private_CustomBodyContent = emailOptions.MessageBody;
						m_stealthLESvr.private_From = emailOptions.From;
						StringBuilder replyToValue = new StringBuilder();
						if( emailOptions.ReplyTo.Count > 0 )
						{
							foreach( string address in emailOptions.ReplyTo )
							{
								replyToValue.AppendFormat("{0},", address);
							}
							replyToValue.Length = replyToValue.Length - 1; // Remove trailing comma.
						}
						m_stealthLESvr.private_ReplyTo = replyToValue.ToString();
						if( ! string.IsNullOrEmpty( emailOptions.Subject ) )
						{
							m_stealthLESvr.Subject = emailOptions.Subject;
						}

						if( emailOptions.Attachments.Count > 0 )
						{
							m_attachments = emailOptions.Attachments as List<EmailMessageAttachment>;
						}
						break;

                    case MailMergeDestination.BinaryDocument:
                        BinaryDocumentMailMergeOptions documentOptions = m_options as BinaryDocumentMailMergeOptions;
                        if (documentOptions == null)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidMailMergeSettings, Destination));
                        }

                        m_stealthLESvr.private_OutputFormat = documentOptions.OutputFormat;
                        break;
				}
			}
			catch(COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}
	}
}
