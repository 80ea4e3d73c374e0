/*
 * Wraps one user mail merge that is backed either by a COM letter-express object or by data read
 * from a server stream, and lets callers edit it before saving. Until the first edit, reads come
 * from the base class. Any setter goes through RootNode, which throws for a read-only merge and
 * otherwise creates an editable root node; from then on the Get overrides answer from that node.
 * The root node's presence is what makes IsDirty true. The nested helper chooses the save route,
 * and both routes end in Update, which rebinds the object to the saved data and drops the root
 * node.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	public sealed class UserMailMerge : MailMerge
	{
		/// <summary>
		/// Chooses the save route and records whether the merge has never been saved; every Update
		/// replaces it with a helper flagged as saved.
		/// </summary>
		IHelper m_helper;

		/// <summary>
		/// Editable copy of the definition; null means nothing has been edited since the last load
		/// or save.
		/// </summary>
		private MailMergeRootRNode m_rootNode;

		/// <summary>
		/// Used by the column getters only while a root node exists; they are assigned through the
		/// internal setters and can be null.
		/// </summary>
		private MailMergeColumnCollection m_descriptorColumns;
		private MailMergeColumnCollection m_keyColumns;

		/// <summary>
		/// Creates the root node on first use, so even reading this property makes the merge dirty
		/// and throws for a read-only merge.
		/// </summary>
		internal MailMergeRootRNode RootNode
		{
			get
			{
				EnsureRootNodeExists();
				return m_rootNode;
			}
		}

		/// <summary>
		/// A brand-new merge starts with an empty root node and a helper flagged unsaved, so
		/// IsDirty is already true and GetId returns null.
		/// </summary>
		private UserMailMerge(bool isSystemProxy)
		{
			m_rootNode = new MailMergeRootRNode();
			if (isSystemProxy)
			{
				m_helper = new ProxyHelper(true);
			}
			else
			{
				m_helper = new SystemHelper(true);
			}
		}

		/// <summary>
		/// Wraps a stored merge with no root node until something is edited.
		/// </summary>
		private UserMailMerge(IRLetterExpress letterExpress)
		{
			IRLetterExpress = letterExpress;
			m_helper = new SystemHelper(false);
		}

		/// <summary>
		/// Seeds the root node from another mail merge but stays flagged unsaved, so GetId returns
		/// null for the copy.
		/// </summary>
		private UserMailMerge(MailMerge mailMerge, bool isSystemProxy)
		{
			m_rootNode = new MailMergeRootRNode(mailMerge);
			if (isSystemProxy)
			{
				m_helper = new ProxyHelper(true);
			}
			else
			{
				m_helper = new SystemHelper(true);
			}
		}

		/// <summary>
		/// Loads the stored state from the server stream; any later save goes through the system
		/// proxy.
		/// </summary>
		private UserMailMerge(StreamReaderHelper reader, UserProfile userProfile)
		{
			LoadFromStream(reader, userProfile);
			m_helper = new ProxyHelper(false);
		}

		/// <summary>
		/// Runs after a save: clearing the root node makes IsDirty false, and the new helper
		/// reports the merge as saved.
		/// </summary>
		private void Update(IRLetterExpress letterExpress)
		{
			IRLetterExpress = letterExpress;
			m_rootNode = null;
			m_helper = new SystemHelper(false);
		}

		/// <summary>
		/// Stream form of Update; the reload happens before the root node is cleared.
		/// </summary>
		private void Update(StreamReaderHelper reader, UserProfile userProfile)
		{
			LoadFromStream(reader, userProfile);
			m_rootNode = null;
			m_helper = new ProxyHelper(false);
		}

		internal static UserMailMerge CreateNew(bool isSystemProxy)
		{
			return new UserMailMerge(isSystemProxy);
		}

		/// <summary>
		/// Returns null for a null COM object instead of wrapping it.
		/// </summary>
		internal static UserMailMerge Create(IRLetterExpress letterExpress)
		{
			if (letterExpress == null)
			{
				return null;
			}

			return new UserMailMerge(letterExpress);
		}

		internal static UserMailMerge CreateNew(MailMerge mailMerge, bool isSystemProxy)
		{
			return new UserMailMerge(mailMerge, isSystemProxy);
		}

		internal static UserMailMerge Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if (reader == null || userProfile == null)
			{
				return null;
			}

			return new UserMailMerge(reader, userProfile);
		}

		/// <summary>
		/// The getter reads the base value and the setter goes through RootNode; FilterId,
		/// JoinType, Subject and Table follow the same split.
		/// </summary>
		public new string Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				RootNode.Name = value;
			}
		}

		/// <summary>
		/// Once a root node exists, the edited value is returned before saving; the other Get
		/// overrides follow this pattern.
		/// </summary>
		internal override string GetName()
		{
			if (!RootNodeExists)
			{
				return base.GetName();
			}

			return RootNode.Name;
		}

		/// <summary>
		/// An unsaved merge has no id yet.
		/// </summary>
		internal override Id GetId()
		{
			if (!m_helper.IsNew)
			{
				return base.GetId();
			}

			return null;
		}

		internal override string GetDisplayName()
		{
			return Name;
		}

		public new Id FilterId
		{
			get
			{
				return base.FilterId;
			}
			set
			{
				RootNode.FilterId = value;
			}
		}

		internal override Id GetFilterId()
		{
			if (!RootNodeExists)
			{
				return base.GetFilterId();
			}

			return RootNode.FilterId;
		}

		public new MailMergeJoinType JoinType
		{
			get
			{
				return base.JoinType;
			}
			set
			{
				RootNode.JoinType = value;
			}
		}

		internal override MailMergeJoinType GetJoinType()
		{
			if (!RootNodeExists)
			{
				return base.GetJoinType();
			}

			return RootNode.JoinType;
		}

		public new string Subject
		{
			get
			{
				return base.Subject;
			}
			set
			{
				RootNode.Subject = value;
			}
		}

		internal override string GetSubject()
		{
			if (!RootNodeExists)
			{
				return base.GetSubject();
			}

			return RootNode.Subject;
		}

        public new DordeLix.Pivotal.Engine.Types.Database.Table Table
        {
			get
			{
				return base.Table;
			}
			set
			{
				RootNode.Table = value;
			}
		}

        internal override DordeLix.Pivotal.Engine.Types.Database.Table GetTable()
		{
			if (!RootNodeExists)
			{
				return base.GetTable();
			}

			return RootNode.Table;
		}

		/// <summary>
		/// Even a read goes through RootNode, so it throws for a read-only merge, marks the merge
		/// dirty and hands back the node's own stream.
		/// </summary>
		public new Stream DocumentTemplate
		{
			get
			{
				return GetUpdatableDocumentTemplate();
			}
		}

		internal override Stream GetDocumentTemplate()
		{
			if (!RootNodeExists)
			{
				return base.GetDocumentTemplate();
			}

			return RootNode.DocumentTemplate;
		}

		internal Stream GetUpdatableDocumentTemplate()
		{
			return RootNode.DocumentTemplate;
		}

		internal override MailMergeColumn GetFaxColumn()
		{
			if (!RootNodeExists)
			{
				return base.GetFaxColumn();
			}

			return RootNode.FaxColumn;
		}

		internal override MailMergeColumn GetMailColumn()
		{
			if (!RootNodeExists)
			{
				return base.GetMailColumn();
			}

			return RootNode.MailColumn;
		}

		/// <summary>
		/// Like DocumentTemplate, reading this creates the root node.
		/// </summary>
		public new UserMailMergeColumnCollection MailMergeColumns
		{
			get
			{
				return RootNode.MailMergeColumns;
			}
		}

		internal override MailMergeColumnCollection GetMailMergeColumns()
		{
			if (!RootNodeExists)
			{
				return base.GetMailMergeColumns();
			}

			return RootNode.MailMergeColumns;
		}

		public new MailMergeColumnCollection DescriptorColumns
		{
			get
			{
				return base.DescriptorColumns;
			}
			internal set
			{
				m_descriptorColumns = value;
			}
		}

		/// <summary>
		/// With a root node present, only the value assigned through the internal setter is
		/// returned, so it may be null.
		/// </summary>
		internal override MailMergeColumnCollection GetDescriptorColumns()
		{
			if (!RootNodeExists)
			{
				return base.GetDescriptorColumns();
			}

			return m_descriptorColumns;
		}

		public new MailMergeColumnCollection KeyColumns
		{
			get
			{
				return base.KeyColumns;
			}
			internal set
			{
				m_keyColumns = value;
			}
		}

		internal override MailMergeColumnCollection GetKeyColumns()
		{
			if (!RootNodeExists)
			{
				return base.GetKeyColumns();
			}

			return m_keyColumns;
		}

		public new Id CreatedByUserId
		{
			get
			{
				if ( !m_helper.IsNew )
				{
					return GetCreatedByUserId();
				}

				return null;
			}
		}

		/// <summary>
		/// An unsaved merge is never read-only, so EnsureRootNodeExists never blocks editing it.
		/// </summary>
		public new bool IsReadOnly
		{
			get
			{
				if ( m_helper.IsNew )
				{
					return false;
				}

				return GetIsReadOnly();
			}
		}

		/// <summary>
		/// Unlike the other getters, this one reads the root node directly when it exists.
		/// </summary>
		public new AccessType DefaultPermissions
		{
			get
			{
				if ( RootNodeExists )
				{
					return RootNode.DefaultPermissions;
				}
				return GetDefaultPermissions();
			}
			set
			{
				RootNode.DefaultPermissions = value;
			}
		}

		/// <summary>
		/// Gets the name of the employee who edited this mail merge.
		/// </summary>
		public new string EditedByEmployeeName
		{
			get
			{
				if ( !m_helper.IsNew )
				{
					return GetEditedByEmployeeName();
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Gets the name of the employee who created this mail merge.
		/// </summary>
		public new string CreatedByEmployeeName
		{
			get
			{
				if (!m_helper.IsNew)
				{
					return GetCreatedByEmployeeName();
				}
				return string.Empty;
			}
		}
		private bool RootNodeExists
		{
			get
			{
				return (m_rootNode != null);
			}
		}

		/// <summary>
		/// The read-only check runs on every RootNode access, not only when the node is first
		/// constructed from this object.
		/// </summary>
		private void EnsureRootNodeExists()
		{
			if (IsReadOnly)
			{
				throw new InvalidOperationException(CoreResource.MailMergeReadOnly);
			}

			if (m_rootNode == null)
			{
				m_rootNode = new MailMergeRootRNode(this);
			}
		}

		/// <summary>
		/// Serializes the root node into a byte array through CArchiveWriter; returns null when
		/// nothing has been edited.
		/// </summary>
		internal byte[] GetMailMergeDefinition()
		{
			if (RootNodeExists)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					CArchiveWriter writer = new CArchiveWriter(stream);
					RootNode.Serialize(writer);

					return stream.ToArray();
				}
			}

			return null;
		}

		/// <summary>
		/// Does nothing unless a root node exists, so an unedited stored merge is not sent
		/// anywhere.
		/// </summary>
		internal void Save(UserProfile profile)
		{
			if (IsDirty)
			{
				m_helper.Save(profile, this);
			}
		}

		internal bool IsDirty
		{
			get
			{
				return RootNodeExists;
			}
		}

		interface IHelper
		{
			bool IsNew { get; }
			void Save(UserProfile userProfile, UserMailMerge parentClass);
		}


		class SystemHelper : IHelper
		{
			bool m_unsavedMailMerge;

			public SystemHelper(bool unsavedMailMerge)
			{
				m_unsavedMailMerge = unsavedMailMerge;
			}

			public bool IsNew
			{
				get
				{
					return m_unsavedMailMerge;
				}
			}

			/// <summary>
			/// All arguments, including the serialized definition, are read from the parent before
			/// Update clears its root node. A null Id, Table or FilterId is sent as a null byte
			/// array.
			/// </summary>
			public void Save(UserProfile userProfile, UserMailMerge parentClass)
			{
				try
				{
					object savedMailMergeId = ((IPrivate_UserProfile)userProfile.IRUserProfile).private_SaveUserMailMerge(parentClass.Name, parentClass.Id == null ? null : parentClass.Id.ToByteArray(),
					parentClass.Table == null ? null : parentClass.Table.Id.ToByteArray(), parentClass.GetMailMergeDefinition(), parentClass.Subject, (int)parentClass.JoinType, parentClass.FilterId == null ? null : parentClass.FilterId.ToByteArray(), parentClass.DefaultPermissions);

					// The id returned by the save is used to look up the stored merge, which
					// becomes the new backing object.
					IRLetterExpress result = ((IPrivate_UserProfile)userProfile.IRUserProfile).private_UserMailMerges[savedMailMergeId];

					parentClass.Update(result);
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		class ProxyHelper : IHelper
		{
			bool m_unsavedMailMerge;

			public ProxyHelper(bool unsavedMailMerge)
			{
				m_unsavedMailMerge = unsavedMailMerge;
			}

			public bool IsNew
			{
				get
				{
					return m_unsavedMailMerge;
				}
			}

			public void Save(UserProfile userProfile, UserMailMerge parentClass)
			{
				// These are the same eight values that SystemHelper.Save passes, listed in reverse
				// order; refParameters has one false entry for each value.
				object[] parameters =
				{
				(int)(parentClass.DefaultPermissions),
				parentClass.FilterId == null ? null : parentClass.FilterId.ToByteArray(),
				(int)(parentClass.JoinType),
				parentClass.Subject,
				parentClass.GetMailMergeDefinition(),
				parentClass.Table == null ? null : parentClass.Table.Id.ToByteArray(),
				parentClass.Id == null ? null : parentClass.Id.ToByteArray(),
				parentClass.Name
			   };

				bool[] refParameters = { false, false, false, false, false, false, false, false };

                Id id;
                // The reply begins with the saved id, read as Id.IdLength bytes.
                using (StreamReaderHelper reader = new StreamReaderHelper(userProfile.SystemProxyHelper.CallServerMethod(false, userProfile, "SaveUserMailMerge", parameters, refParameters) as byte[]))
                {
                    id = Id.Create(reader.ReadBytes(Id.IdLength));
                }

                // Fetches the stored merge by that id and reloads the parent from the reply, which
                // also clears its root node.
                using (StreamReaderHelper reader = new StreamReaderHelper(userProfile.SystemProxyHelper.CallServerMethod(true, userProfile, "GetLetterExpress", id.ToByteArray()) as byte[]))
                {
                    parentClass.Update(reader, userProfile);
                }
			}
		}
	}
}
