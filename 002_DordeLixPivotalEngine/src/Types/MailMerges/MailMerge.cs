/*
 * Exposes a mail merge definition through one surface that is backed by one of two private
 * helpers. SystemHelper reads every value live from a COM letter-express object. ProxyHelper reads
 * values from a serialized stream and fetches the rest from the server only when they are first
 * needed. The last call to the IRLetterExpress setter or to LoadFromStream decides which helper is
 * active, and each call replaces the previous one. Public properties call internal virtual Get
 * methods that forward to the helper, so a derived class can override any Get method.
 */
using System;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using Pivotal.Interop.Com;
using Pivotal.Core;
using Pivotal.Private.Core;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine;


namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	/// <summary>
	/// Base for mail merge metadata items. Until the IRLetterExpress setter or LoadFromStream has
	/// run, the helper is null and any member that reads it throws NullReferenceException.
	/// </summary>
	public abstract class MailMerge : IMetadataItem
	{
		/// <summary>
		/// The only state this class holds. It is replaced wholesale by the setter or by
		/// LoadFromStream, and every member reads through it.
		/// </summary>
		private IHelper m_helper;

		internal MailMerge()
		{
		}

		/// <summary>
		/// The getter returns the object passed to the setter when SystemHelper is active, and null
		/// when ProxyHelper is active. Setting a value discards any stream-loaded helper and its
		/// cached data.
		/// </summary>
		internal IRLetterExpress IRLetterExpress
		{
			get
			{
				return m_helper.IRLetterExpress;
			}
			set
			{
				m_helper = new SystemHelper(value);
			}
		}

		/// <summary>
		/// ProxyHelper consumes the reader inside its constructor. The reader must therefore sit at
		/// the start of a serialized mail merge, beginning with its leading bool flag.
		/// </summary>
		internal void LoadFromStream(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}

		internal Id GetCreatedByUserId()
		{
			return m_helper.CreatedByUserId;
		}

		internal bool GetIsReadOnly()
		{
			return m_helper.IsReadOnly;
		}

		internal AccessType GetDefaultPermissions()
		{
			return m_helper.DefaultPermissions;
		}

		internal string GetEditedByEmployeeName()
		{
			return m_helper.EditedByEmployeeName;
		}

		internal string GetCreatedByEmployeeName()
		{
			return m_helper.CreatedByEmployeeName;
		}

		internal EnumObjectPermissions ObjectPermissions
		{
			get
			{
				return m_helper.ObjectPermissions;
			}
		}

		#region IMetadataItem Members

		public Id Id
		{
			get
			{
				return GetId();
			}
		}

		internal virtual Id GetId()
		{
			return m_helper.GetId();
		}

		public string Name
		{
			get
			{
				return GetName();
			}
		}

		internal virtual string GetName()
		{
			return m_helper.GetName();
		}

		#endregion

		public Id FilterId
		{
			get
			{
				return GetFilterId();
			}
		}

		internal virtual Id GetFilterId()
		{
			return m_helper.GetFilterId();
		}

		public MailMergeJoinType JoinType
		{
			get
			{
				return GetJoinType();
			}
		}

		internal virtual MailMergeJoinType GetJoinType()
		{
			return m_helper.GetJoinType();
		}

		/// <summary>The message subject.</summary>
		public string Subject
		{
			get
			{
				return GetSubject();
			}
		}

		internal virtual string GetSubject()
		{
			return m_helper.GetSubject();
		}

		public Database.Table Table
		{
			get
			{
				return GetTable();
			}
		}

		internal virtual Database.Table GetTable()
		{
			return m_helper.GetTable();
		}

		public Stream DocumentTemplate
		{
			get
			{
				return GetDocumentTemplate();
			}
		}

		internal virtual Stream GetDocumentTemplate()
		{
			return m_helper.GetDocumentTemplate();
		}

		/// <summary>
		/// Returns null both when the helper has no column and when the column exists but has no
		/// underlying Column. Callers need only one null check; for example, a column object whose
		/// Column is null yields null here.
		/// </summary>
		public MailMergeColumn MailColumn
		{
			get
			{
				MailMergeColumn mailColumn = GetMailColumn();
				if(mailColumn != null)
				{
					if(mailColumn.Column == null)
					{
						return null;
					}
					return mailColumn;
				}
				return null;
			}
		}

		internal virtual MailMergeColumn GetMailColumn()
		{
			return m_helper.GetMailColumn();
		}

		/// <summary>
		/// Uses the same two-level null filtering as MailColumn, applied to the fax column.
		/// </summary>
		public MailMergeColumn FaxColumn
		{
			get
			{
				MailMergeColumn faxColumn = GetFaxColumn();
				if(faxColumn != null)
				{
					if(faxColumn.Column == null)
					{
						return null;
					}
					return faxColumn;
				}
				return null;
			}
		}

		internal virtual MailMergeColumn GetFaxColumn()
		{
			return m_helper.GetFaxColumn();
		}

		/// <summary>
		/// Reaches the COM server through the helper's letter-express object, so it depends on a
		/// SystemHelper-backed instance. A COMException is rethrown in the form returned by
		/// COMExceptionConverter.Convert.
		/// </summary>
		internal virtual MailMerger GetMailMerger()
		{
			try
			{
				return MailMerger.Create(((IPrivate_LetterExpress)m_helper.IRLetterExpress).GetStealthLESvr());
			}
			catch(COMException ex)
			{
				throw COMExceptionConverter.Convert(ex);
			}
		}



		/// <summary>
		/// The four column-name properties are not virtual and go straight to the helper. Under
		/// ProxyHelper they are fixed constants; under SystemHelper they are read from COM on each
		/// access.
		/// </summary>
		public string MessageBodyColumnName
		{
			get
			{
				return m_helper.MessageBodyColumnName;
			}
		}

		public string MessageIdColumnName
		{
			get
			{
				return m_helper.MessageIdColumnName;
			}
		}

		public string TextDocumentColumnName
		{
			get
			{
				return m_helper.TextDocumentColumnName;
			}
		}

		public string BinaryDocumentColumnName
		{
			get
			{
				return m_helper.BinaryDocumentColumnName;
			}
		}

		public MailMergeColumnCollection MailMergeColumns
		{
			get
			{
				return GetMailMergeColumns();
			}
		}

		internal virtual MailMergeColumnCollection GetMailMergeColumns()
		{
			return m_helper.GetMailMergeColumns();
		}

		public MailMergeColumnCollection DescriptorColumns
		{
			get
			{
				return GetDescriptorColumns();
			}
		}

		internal virtual MailMergeColumnCollection GetDescriptorColumns()
		{
			return m_helper.GetDescriptorColumns();
		}

		public MailMergeColumnCollection KeyColumns
		{
			get
			{
				return GetKeyColumns();
			}
		}

		internal virtual MailMergeColumnCollection GetKeyColumns()
		{
			return m_helper.GetKeyColumns();
		}

		public string DisplayName
		{
			get
			{
				return GetDisplayName();
			}
		}

		internal virtual string GetDisplayName()
		{
			return m_helper.GetDisplayName();
		}

		#region SystemHelper

		/// <summary>
		/// Reads each value from the COM object on every call and caches nothing. Each member
		/// catches only COMException and rethrows the converted exception, so other exceptions pass
		/// through unchanged.
		/// </summary>
		private class SystemHelper : IHelper
		{
			/// <summary>
			/// The constructor casts its argument to this interface, so an object that does not
			/// implement it fails with InvalidCastException at construction rather than on first
			/// use.
			/// </summary>
			private IPrivate_LetterExpress m_letterExpress;

			internal SystemHelper(IRLetterExpress letterExpress)
			{
				m_letterExpress = (IPrivate_LetterExpress)letterExpress;
			}

			public IRLetterExpress IRLetterExpress
			{
				get { return m_letterExpress; }
			}

			public Id CreatedByUserId
			{
				get
				{
					// Returns null when the helper was built with a null object, instead of
					// touching COM.
					if (m_letterExpress == null)
					{
						return null;
					}
					else
					{
						try
						{
							return Id.Create(((IPrivate_LetterExpress)IRLetterExpress).private_CreatedByUserId, false);
						}
						catch (COMException ex)
						{
							throw COMExceptionConverter.Convert(ex);
						}
					}
				}
			}

			public bool IsReadOnly
			{
				get
				{
					// Not read-only when there is no object or the current user owns it. Otherwise
					// the result is read-only unless the CanEdit bit is set; for example,
					// permissions without CanEdit give true.
					if ((m_letterExpress == null) || ((IPrivate_LetterExpress)IRLetterExpress).private_IsOwnedByCurrentUser)
					{
						return false;
					}
					else
					{
						try
						{
							return !(((((IPrivate_LetterExpress)IRLetterExpress).private_Permissions & EnumObjectPermissions.CanEdit) == EnumObjectPermissions.CanEdit));
						}
						catch (COMException ex)
						{
							throw COMExceptionConverter.Convert(ex);
						}
					}
				}
			}

			public AccessType DefaultPermissions
			{
				get
				{
					try
					{
						return m_letterExpress.private_AccessType;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public string EditedByEmployeeName
			{
				get
				{
					try
					{
						return m_letterExpress.private_EditedByEmployeeName;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public string CreatedByEmployeeName
			{
				get
				{
					try
					{
						return m_letterExpress.private_CreatedByEmployeeName;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public EnumObjectPermissions ObjectPermissions
			{
				get
				{
					try
					{
						return m_letterExpress.private_Permissions;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public Id GetId()
			{
				try
				{
					return Id.Create(m_letterExpress.MailMergeId, false);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public string GetName()
			{
				try
				{
					return m_letterExpress.private_Name;
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public Id GetFilterId()
			{
				try
				{
					return Id.Create(m_letterExpress.FilterId, false);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public MailMergeJoinType GetJoinType()
			{
				try
				{
					// FilterType 0 maps to Inner and 1 to Outer. Any other value throws
					// InvalidOperationException, which the COMException handler does not catch.
					switch (m_letterExpress.FilterType)
					{
						case 0:
							return MailMergeJoinType.Inner;
						case 1:
							return MailMergeJoinType.Outer;
						default:
							throw new InvalidOperationException();
					}
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public string GetSubject()
			{
				try
				{
					return m_letterExpress.MergeSubject;
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public Database.Table GetTable()
			{
				try
				{
					return Database.Table.Create(m_letterExpress.private_Table);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public Stream GetDocumentTemplate()
			{
				try
				{
					// The COM value is cast to a byte array. Each call returns a new non-writable
					// stream over that array, positioned at 0.
					return new MemoryStream((byte[])m_letterExpress.WordDocument, false);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public MailMergeColumn GetMailColumn()
			{
				try
				{
					// Wraps EmailField. The MailColumn property above later turns a column that
					// has no underlying Column into null.
					return SystemMailMergeColumn.Create(m_letterExpress.EmailField);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public MailMergeColumn GetFaxColumn()
			{
				try
				{
					return SystemMailMergeColumn.Create(m_letterExpress.FaxField);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public string MessageBodyColumnName
			{
				get
				{
					try
					{
						return m_letterExpress.EmailBodyAlias;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public string MessageIdColumnName
			{
				get
				{
					try
					{
						return m_letterExpress.MessageIdAlias;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public string TextDocumentColumnName
			{
				get
				{
					try
					{
						return m_letterExpress.private_TextDocColumnName;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public string BinaryDocumentColumnName
			{
				get
				{
					try
					{
						return m_letterExpress.private_BinaryDocColumnName;
					}
					catch (COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public MailMergeColumnCollection GetMailMergeColumns()
			{
				try
				{
					// The three collection getters build from TemplateFields, DescriptorFields and
					// IdFields respectively.
					return SystemMailMergeColumnCollection.Create(m_letterExpress.TemplateFields);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public MailMergeColumnCollection GetDescriptorColumns()
			{
				try
				{
					return SystemMailMergeColumnCollection.Create(m_letterExpress.DescriptorFields);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public MailMergeColumnCollection GetKeyColumns()
			{
				try
				{
					return SystemMailMergeColumnCollection.Create(m_letterExpress.IdFields);
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}

			public string GetDisplayName()
			{
				try
				{
					// Reads Title through the IRLetterExpress property rather than through the
					// private interface field.
					return IRLetterExpress.Title;
				}
				catch (COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}
		}

		#endregion

		#region ProxyHelper

		/// <summary>
		/// Holds values read from a stream. The basic record covers identity, names, subject,
		/// table, permissions and audit names. Join type, filter id and the column sets load lazily
		/// through EnsureFullyLoaded. The template document is fetched by a separate server call
		/// and then cached.
		/// </summary>
		private class ProxyHelper : IHelper
		{
			/// <summary>
			/// Fixed column names returned in proxy mode. The body name also serves as the text
			/// document column name.
			/// </summary>
			private const string MailMergeBodyColumnName = "LetterExpress@Body";
			private const string MailMergeMsgIdColumnName = "LetterExpress@MsgId";
			private const string MailMergeBinaryColumnName = "LetterExpress@Binary";
			private UserProfile m_userProfile;

			private Id m_mailMergeId;
			private string m_name;
			private string m_displayName;
			private string m_subject;
			private Database.Table m_table;
			private EnumObjectPermissions m_permissions;
			private Id m_createdByUserId;
			private AccessType m_accessType;
			private string m_editedByEmployeeName;
			private string m_createdByEmployeeName;

			private Id m_filterId;
			private MailMergeJoinType m_joinType;
			private SystemMailMergeColumn m_emailColumn;
			private SystemMailMergeColumn m_faxColumn;
			private MailMergeColumnCollection m_mailMergeColumns;
			private MailMergeColumnCollection m_descriptorColumns;
			private MailMergeColumnCollection m_keyColumns;

			/// <summary>
			/// Computed in LoadFromStreamBasic by comparing the profile's user id with the creator
			/// id read from the stream.
			/// </summary>
			private bool m_ownedByCurrentUser;
			/// <summary>
			/// Becomes true either in the constructor, when the stream held the full record, or
			/// after a successful EnsureFullyLoaded.
			/// </summary>
			private bool m_isFullyLoaded;
			/// <summary>
			/// Cached template bytes, which stay null until the first GetDocumentTemplate call.
			/// </summary>
			private byte[] m_wordDocumentTemplate;

			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				m_userProfile = userProfile;

				// A leading flag: true means only the basic fields follow, false means the full
				// record follows.
				bool isBasic = reader.ReadBool();
				if(!isBasic)
				{
					LoadFromStream(reader);
					m_isFullyLoaded = true;
				}
				else
				{
					LoadFromStreamBasic(reader);
				}
			}

			private void LoadFromStreamBasic(StreamReaderHelper reader)
			{
				// The read order must match the writer: id bytes of Id.IdLength, name, display
				// name, subject, table id, permissions int, creator id, access type int, edited-by
				// name, created-by name.
				m_mailMergeId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_name = reader.ReadAsCRString();
				m_displayName = reader.ReadAsCRString();
				m_subject = reader.ReadAsCRString();
				// The stream holds only the table's id; the Table object is resolved through the
				// user profile's metadata.
				m_table = m_userProfile.GetMetaItem<Database.Table>(Id.Create(reader.ReadBytes(Id.IdLength)));
				m_permissions = (EnumObjectPermissions)reader.ReadInt();
				m_createdByUserId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_accessType = (AccessType)reader.ReadInt();
				m_editedByEmployeeName = reader.ReadAsCRString();
				m_createdByEmployeeName = reader.ReadAsCRString();

				m_ownedByCurrentUser = m_userProfile.UserId == m_createdByUserId;
			}

			private void LoadFromStream(StreamReaderHelper reader)
			{
				// A full record is the basic fields followed, in this order, by join type, filter
				// id, the template, descriptor and key collections, then the email column and fax
				// column.
				LoadFromStreamBasic(reader);

				m_joinType = (MailMergeJoinType)reader.ReadInt();
				m_filterId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_mailMergeColumns = SystemMailMergeColumnCollection.Create(reader, m_userProfile);
				m_descriptorColumns = SystemMailMergeColumnCollection.Create(reader, m_userProfile);
				m_keyColumns = SystemMailMergeColumnCollection.Create(reader, m_userProfile);

				m_emailColumn = SystemMailMergeColumn.Create(reader, m_userProfile);
				m_faxColumn = SystemMailMergeColumn.Create(reader, m_userProfile);
			}

			private void EnsureFullyLoaded()
			{
				if (!m_isFullyLoaded)
				{
					// Requests the record from the server by the merge id's bytes and expects the
					// full form. This reload also rereads the basic fields, overwriting earlier
					// values with the server's.
					using (StreamReaderHelper reader = new StreamReaderHelper(m_userProfile.SystemProxyHelper.CallServerMethod(true, m_userProfile, "GetLetterExpress", m_mailMergeId.ToByteArray()) as byte[]))
					{
						bool isBasic = reader.ReadBool();
						if (isBasic)
						{
							// A basic-only reply is rejected. Because the flag below is not set,
							// the next lazy getter tries the server call again.
							throw new InvalidDataException();
						}
						else
						{
							LoadFromStream(reader);
						}
					}
					// Set only after a successful load, so any exception above leaves the object
					// in its partly loaded state.
					m_isFullyLoaded = true;
				}
			}


			public IRLetterExpress IRLetterExpress
			{
				get
				{
					// Proxy mode has no COM object behind it.
					return null;
				}
			}

			public Id CreatedByUserId
			{
				get
				{
					return m_createdByUserId;
				}
			}

			public bool IsReadOnly
			{
				get
				{
					// A system id is never treated as owned, so even its creator needs CanEdit.
					// For example, a non-system id owned by the current user gives false, while a
					// foreign merge whose permissions lack CanEdit gives true.
					if (!m_mailMergeId.IsSystemId && m_ownedByCurrentUser)
					{
						return false;
					}
					else
					{
						// The same CanEdit bit test as SystemHelper, done here on the permissions
						// value read from the stream.
						return !(((int)m_permissions & (int)EnumObjectPermissions.CanEdit) == (int)EnumObjectPermissions.CanEdit);
					}
				}
			}

			public AccessType DefaultPermissions
			{
				get
				{
					return m_accessType;
				}
			}

			public string EditedByEmployeeName
			{
				get
				{
					return m_editedByEmployeeName;
				}
			}

			public string CreatedByEmployeeName
			{
				get
				{
					return m_createdByEmployeeName;
				}
			}

			public EnumObjectPermissions ObjectPermissions
			{
				get
				{
					return m_permissions;
				}
			}

			public Id GetId()
			{
				return m_mailMergeId;
			}

			public string GetName()
			{
				return m_name;
			}

			public Id GetFilterId()
			{
				// Getters that call EnsureFullyLoaded may trigger a server round trip the first
				// time; later calls return the stored fields.
				EnsureFullyLoaded();
				return m_filterId;
			}

			public MailMergeJoinType GetJoinType()
			{
				EnsureFullyLoaded();
				return m_joinType;
			}

			public string GetSubject()
			{
				return m_subject;
			}

			public Database.Table GetTable()
			{
				return m_table;
			}

			public Stream GetDocumentTemplate()
			{
				if(m_wordDocumentTemplate == null)
				{
					// Fetched from the server once, keyed by the merge id, and kept for the
					// lifetime of this helper.
					m_wordDocumentTemplate = m_userProfile.SystemProxyHelper.CallServerMethod(true, m_userProfile, "LoadLetterExpressDocument", m_mailMergeId.ToByteArray()) as byte[];
				}
				// Each call returns a fresh non-writable stream over the shared cached array, so
				// callers do not disturb one another's position.
				return new MemoryStream(m_wordDocumentTemplate, false);
			}

			public MailMergeColumn GetMailColumn()
			{
				EnsureFullyLoaded();
				return m_emailColumn;
			}

			public MailMergeColumn GetFaxColumn()
			{
				EnsureFullyLoaded();
				return m_faxColumn;
			}

			public string MessageBodyColumnName
			{
				get
				{
					return MailMergeBodyColumnName;
				}
			}

			public string MessageIdColumnName
			{
				get
				{
					return MailMergeMsgIdColumnName;
				}
			}

			/// <summary>
			/// Intentionally returns the same name as MessageBodyColumnName.
			/// </summary>
			public string TextDocumentColumnName
			{
				get
				{
					return MailMergeBodyColumnName;
				}
			}

			public string BinaryDocumentColumnName
			{
				get
				{
					return MailMergeBinaryColumnName;
				}
			}

			public MailMergeColumnCollection GetMailMergeColumns()
			{
				EnsureFullyLoaded();
				return m_mailMergeColumns;
			}

			public MailMergeColumnCollection GetDescriptorColumns()
			{
				EnsureFullyLoaded();
				return m_descriptorColumns;
			}

			public MailMergeColumnCollection GetKeyColumns()
			{
				EnsureFullyLoaded();
				return m_keyColumns;
			}

			public string GetDisplayName()
			{
				return m_displayName;
			}
		}

		#endregion

		#region IHelper

		/// <summary>
		/// The contract both helpers implement. MailMerge forwards each of its members to one of
		/// these, either directly or through its virtual Get methods.
		/// </summary>
		private interface IHelper
		{
			IRLetterExpress IRLetterExpress { get; }

			Id CreatedByUserId { get;}
			bool IsReadOnly { get; }
			AccessType DefaultPermissions { get; }
			string EditedByEmployeeName { get; }
			string CreatedByEmployeeName { get; }
			EnumObjectPermissions ObjectPermissions { get; }

			Id GetId();
			string GetName();
			Id GetFilterId();
			MailMergeJoinType GetJoinType();
			string GetSubject();
			Database.Table GetTable();
			Stream GetDocumentTemplate();
			MailMergeColumn GetMailColumn();
			MailMergeColumn GetFaxColumn();

			string MessageBodyColumnName { get; }
			string MessageIdColumnName { get; }
			string TextDocumentColumnName { get; }
			string BinaryDocumentColumnName { get; }

			MailMergeColumnCollection GetMailMergeColumns();
			MailMergeColumnCollection GetDescriptorColumns();
			MailMergeColumnCollection GetKeyColumns();

			string GetDisplayName();
		}

		#endregion

	}
}
