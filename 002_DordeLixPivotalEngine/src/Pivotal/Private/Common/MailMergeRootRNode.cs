/*
 * Holds the base table of a mail merge request together with its name, subject, filter, join type,
 * default permissions and merge columns. It also keeps the document template as an in-memory
 * stream. The node can be built from a MailMerge, or built empty and then filled by loading. It
 * reads and writes itself through the archive in three parts, the mail merge header, the base tree
 * and then the template bytes, so Load must follow the same order as Serialize. The template
 * stream belongs to this node and is released by Dispose.
 */
using System;
using System.IO;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using Pivotal.Private.Core;
using Pivotal.Core;

namespace Pivotal.Private.Common
{
    /// <summary> This node represents the base table for a mail merge request. </summary>
    internal class MailMergeRootRNode : RootRNode, IDisposable
    {
        protected const int LE_SERIALIZE_VERSION = 101;
        protected const string LE_DESC_STRING = "LE_Tree_Plus_Doc";
        /// <summary>
        /// Owned by this node; Dispose closes it and sets it to null.
        /// </summary>
        protected Stream m_documentTemplate;

        private string m_name;
        private string m_subject;
        private Id m_filterId;
        private MailMergeJoinType m_joinType;
        private AccessType m_accessType;
        private UserMailMergeColumnCollection m_mailMergeColumns;

        /// <summary>
        /// Builds an empty node for Load. The columns collection is built over ChildNodes, and the
        /// template starts empty until LoadDocumentTemplate replaces it.
        /// </summary>
        internal MailMergeRootRNode()
        {
            MailMergeColumns = new UserMailMergeColumnCollection(ChildNodes);
            // Populated with entire contents of document.
            DocumentTemplate = new MemoryStream();
        }

        /// <summary>
        /// Copies the mail merge's settings. Its DocumentTemplate must be a MemoryStream; WriteTo
        /// copies the whole buffer whatever the source position, and leaves the copy positioned at
        /// its end.
        /// </summary>
        internal MailMergeRootRNode(MailMerge mailMerge)
        {
            if (mailMerge == null)
            {
                throw new ArgumentNullException("mailMerge");
            }
            Name = mailMerge.Name;
            FilterId = mailMerge.FilterId;
            JoinType = mailMerge.JoinType;
            Subject = mailMerge.Subject;
            Table = mailMerge.Table;

            //Populated with entire contents of document.
            DocumentTemplate = new MemoryStream();
            ((MemoryStream)mailMerge.DocumentTemplate).WriteTo(DocumentTemplate);

            // Only a UserMailMerge carries default permissions; any other MailMerge gets Private.
            if (typeof(UserMailMerge).IsInstanceOfType(mailMerge))
            {
                DefaultPermissions = ((UserMailMerge)mailMerge).DefaultPermissions;
            }
            else
            {
                DefaultPermissions = AccessType.Private;
            }

            MailMergeColumns = new UserMailMergeColumnCollection(ChildNodes, mailMerge.MailMergeColumns);
        }

        internal Stream DocumentTemplate
        {
            get => m_documentTemplate;
            set => m_documentTemplate = value;
        }

        internal UserMailMergeColumnCollection MailMergeColumns
        {
            get => m_mailMergeColumns;
            set => m_mailMergeColumns = value;
        }

        internal string Name
        {
            get => m_name;
            set => m_name = value;
        }

        internal string Subject
        {
            get => m_subject;
            set => m_subject = value;
        }

        internal Id FilterId
        {
            get => m_filterId;
            set => m_filterId = value;
        }

        internal MailMergeJoinType JoinType
        {
            get => m_joinType;
            set => m_joinType = value;
        }

        internal AccessType DefaultPermissions
        {
            get => m_accessType;
            set => m_accessType = value;
        }

        /// <summary>
        /// Returns the first merge column, in collection order, whose data type is Character with
        /// the Fax subtype, or null when none matches.
        /// </summary>
        internal UserMailMergeColumn FaxColumn
        {
            get
            {
                foreach (UserMailMergeColumn userColumn in MailMergeColumns)
                {
                    if (userColumn.Column.DataType.BaseType == BaseType.Character &&
                        userColumn.Column.DataType.SubType == SubType.Fax)
                    {
                        return userColumn;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Runs the same search as FaxColumn, using the Mail subtype.
        /// </summary>
        internal UserMailMergeColumn MailColumn
        {
            get
            {
                foreach (UserMailMergeColumn userColumn in MailMergeColumns)
                {
                    if (userColumn.Column.DataType.BaseType == BaseType.Character &&
                        userColumn.Column.DataType.SubType == SubType.Mail)
                    {
                        return userColumn;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The three parts are written back to back, and only the template carries its own length,
        /// so any change here needs the matching change in Load.
        /// </summary>
        internal override void Serialize(CArchiveWriter writer)
        {
            SerializeMailMergeHeader(writer);
            base.Serialize(writer);
            SerializeDocumentTemplate(writer);
        }

        /// <summary>
        /// The third value must be nonzero, because LoadMailMergeHeader rejects 0 there. The string
        /// gets BinaryWriter's length prefix, which ReadString expects.
        /// </summary>
        protected virtual void SerializeMailMergeHeader(CArchiveWriter writer)
        {
            // Version number:
            ((BinaryWriter)writer).Write(LE_SERIALIZE_VERSION);             // 1
            // Version description:
            ((BinaryWriter)writer).Write(LE_DESC_STRING);                   // 2
            // Next id number for ChildRNodes:
            ((BinaryWriter)writer).Write(1);                                // 3
        }

        /// <summary>
        /// Writes the length as an int, then the bytes. Seeking to 0 first makes the whole stream
        /// go out whatever its current position. A null template writes a length of 0, which loads
        /// back as an empty stream.
        /// </summary>
        protected virtual void SerializeDocumentTemplate(CArchiveWriter writer)
        {
            if (m_documentTemplate != null)
            {
                ((BinaryWriter)writer).Write((int)m_documentTemplate.Length);               // 1
                byte[] templateBytes = new byte[m_documentTemplate.Length];
                m_documentTemplate.Seek(0, SeekOrigin.Begin);
                if (m_documentTemplate.Read(templateBytes, 0, (int)m_documentTemplate.Length) != m_documentTemplate.Length)
                {
                    throw new InvalidOperationException();
                }
                ((BinaryWriter)writer).Write(templateBytes);                        // 2
            }
            else
            {
                ((BinaryWriter)writer).Write(0);         // No Data
            }

        }

        internal override void Load(CArchiveReader reader, UserProfile profile)
        {
            LoadMailMergeHeader(reader, profile);
            base.Load(reader, profile);
            LoadDocumentTemplate(reader, profile);
        }

        /// <summary>
        /// The version must equal 101 exactly; the description is read only to move past it.
        /// </summary>
        protected virtual void LoadMailMergeHeader(CArchiveReader reader, UserProfile profile)
        {
            // Read and compare the version number
            if (((BinaryReader)reader).ReadInt32() != LE_SERIALIZE_VERSION)
            {
                throw new InvalidDataException(CoreResource.InvalidSerializedVersion);
            }

            ((BinaryReader)reader).ReadString();     // skip desc. string
            if (((BinaryReader)reader).ReadInt32() == 0)
            {
                throw new InvalidDataException(CoreResource.MailMergeTemplateMissing);
            }
        }

        /// <summary>
        /// ReadBytes reads up to docSize bytes, and the new stream wraps that array in place of the
        /// current template reference.
        /// </summary>
        protected virtual void LoadDocumentTemplate(CArchiveReader reader, UserProfile profile)
        {
            int docSize = ((BinaryReader)reader).ReadInt32();
            var rawData = ((BinaryReader)reader).ReadBytes(docSize);
            m_documentTemplate = new MemoryStream(rawData);
        }

        /// <summary>
        /// Child entries in the tree are always read as merge-field nodes.
        /// </summary>
        internal override ChildRNode LoadChildNode(CArchiveReader reader, UserProfile profile)
        {
            var node = new MailMergeChildRNode();
            node.Load(reader, profile);
            return node;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases only the template stream, and only on the disposing path; a later Serialize
        /// then writes a zero length.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_documentTemplate != null)
                {
                    m_documentTemplate.Dispose();
                    m_documentTemplate = null;
                }
            }
        }

        #endregion
    }
}
