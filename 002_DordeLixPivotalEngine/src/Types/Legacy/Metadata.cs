using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Legacy;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Legacy
{
    /// <summary>Represents a Client Script.</summary>
	/// <remarks>
	/// <para>Client Scripts are an obsolete technology which has been superseded by <see cref="DordeLix.Pivotal.Engine.Types.ClientTasks.ClientTask" /> objects.</para>
	/// </remarks>
	/// <threadsafety static="true" instance="false" />
	public class ClientScript : IMetadataItem
	{
		#region Constructors

        /// <exclude />
		private ClientScript()
		{
            // Forbid default constructor.
		}
		#endregion // Constructors

		#region Internal static methods

		/// <summary>
		/// The returned object holds no data and all of its properties throw, but a null source
		/// still gives null so callers can tell a missing script from a present one.
		/// </summary>
		internal static ClientScript Create(IRClientScript clientScript)
		{
			if (clientScript == null)
				return null;

            return new ClientScript();
		}
		#endregion // Internal static methods

		#region Public properties

        /// <summary>
        /// Obsolete. Gets the ID of this <see cref="ClientScript" />.
        /// </summary>
        /// <value>The ID of this <see cref="ClientScript" />.</value>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public Id Id
		{
			get { throw new NotSupportedException(CoreResource.ClientScriptsNoLongerAvailable); }
		}

        /// <summary>
        /// Obsolete. Gets the unique name of this <see cref="ClientScript" />.
        /// </summary>
        /// <value>The unique name of this <see cref="ClientScript" />.</value>
        [Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
        public string Name
		{
			get { throw new NotSupportedException(CoreResource.ClientScriptsNoLongerAvailable); }
		}

        /// <summary>
        /// Obsolete. Gets the scripting language used in this <see cref="ClientScript" />.
        /// </summary>
        /// <value>The scripting language used in this <see cref="ClientScript" />.</value>
        [Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
        public string Language
		{
			get { throw new NotSupportedException(CoreResource.ClientScriptsNoLongerAvailable); }
		}

        /// <summary>
        /// Obsolete. Gets the text of this <see cref="ClientScript" />.
        /// </summary>
        /// <value>The text of this <see cref="ClientScript" />.</value>
        [Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
        public string Text
		{
			get { throw new NotSupportedException(CoreResource.ClientScriptsNoLongerAvailable); }
		}
		#endregion // Public properties
	}

    /// <summary>
    /// Represents a collection of <see cref="ClientScript" /> objects.
    /// </summary>
    /// <remarks>
    /// <para>Client Scripts are no longer available, so this collection is always empty.</para>
    /// </remarks>
    /// <threadsafety static="true" instance="false" />
	public class ClientScriptCollection : IEnumerable<ClientScript>
	{
		/// <summary>
		/// This list is always empty and is never filled, so Count is zero and the indexers and
		/// enumerators have nothing to return.
		/// </summary>
		private ReadOnlyCollection<ClientScript> m_clientScripts = new ReadOnlyCollection<ClientScript>(new List<ClientScript>(0));

		#region Constructors

        /// <exclude />
		private ClientScriptCollection()
		{
            // Forbid default constructor.
		}
		#endregion // Constructors

		#region Internal static methods

		internal static ClientScriptCollection Create()
		{
			return new ClientScriptCollection();
		}

		/// <summary>
		/// A null source gives null, as the other factories do; a non-null source still gives an
		/// empty collection.
		/// </summary>
		internal static ClientScriptCollection Create(IRClientScripts clientScripts)
		{
			if (clientScripts == null)
				return null;

			return new ClientScriptCollection();
		}
		#endregion // Internal static methods

		#region Public properties

        /// <summary>
        /// Obsolete. Gets the number of client scripts in the collection.
        /// </summary>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public int Count
		{
			get { return m_clientScripts.Count; }
		}

        /// <summary>
        /// Obsolete. Returns the client script at the specified position.
        /// </summary>
        /// <param name="index">The position of the client script in the collection.</param>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public ClientScript this[int index]
		{
			get { return m_clientScripts[index]; }
		}

        /// <summary>
        /// Obsolete. Returns the client script with the specified name.
        /// </summary>
        /// <param name="name">The name of the client script.</param>
        /// <exception cref="T:System.ArgumentException"><paramref name="name" /> starts with "HEX:".</exception>
        /// <exception cref="T:System.Collections.Generic.KeyNotFoundException">No client script having the specified name exists in the collection.</exception>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public ClientScript this[string name]
		{
			get
			{
				// The hex-prefix check runs before the lookup, so a name in the form of an ID
				// string raises ArgumentException and not KeyNotFoundException.
				if (Id.IsIdHexString(name))
					throw new ArgumentException(CoreResource.NameMustBeName, @"name");

				throw new KeyNotFoundException(@"name");
			}
		}

        /// <summary>
        /// Obsolete. Returns the client script with the specified ID.
        /// </summary>
        /// <param name="id">The ID of the client script.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="id" /> is null.</exception>
        /// <exception cref="T:System.Collections.Generic.KeyNotFoundException">No client script having the specified ID exists in the collection.</exception>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public ClientScript this[Id id]
		{
			get
			{
				if (id == null)
					throw new ArgumentNullException(@"id");

				throw new KeyNotFoundException(@"id");
			}
		}
		#endregion // Public properties

		#region IEnumerable<ClientScript> implementation

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
		public IEnumerator<ClientScript> GetEnumerator()
		{
			return m_clientScripts.GetEnumerator();
		}

		#endregion // IEnumerable<ClientScript> implementation

		#region IEnumerable implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_clientScripts.GetEnumerator();
		}

		#endregion // IEnumerable implementation
	}
}
namespace DordeLix.Pivotal.Engine.Types.ClientFiles
{
    /// <summary>
    /// Represents a client file.
    /// </summary>
	public class ClientFile : ClientFileInfo
	{
        private byte[] m_data;

		#region Constructors

		// Not public since we don't want this to get subclassed
		private ClientFile()
		{
            // Forbid default constructor
		}

		/// <summary>
		/// The compressed data is expected to be a gzip stream held as a byte array; a null value
		/// is treated as an empty file, and any other non-byte-array object makes the cast throw
		/// InvalidCastException.
		/// </summary>
		internal ClientFile(Id id, string name, Version fileVersion, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, object compressedData)
			: base(id, name, fileVersion, creationTimeUtc, lastWriteTimeUtc)
		{
            // Decompress the compressed data

            var realCompressedData = compressedData == null ? new byte[0] : (byte[])compressedData;

            if (realCompressedData.Length != 0)
            {
                MemoryStream tempStream = null;

                try
                {
                    tempStream = new MemoryStream(realCompressedData);

                    // The GZipStream takes ownership of tempStream and disposes it when the using
                    // block ends, so the local reference is cleared at once after this line. If
                    // the GZipStream constructor throws, tempStream is still set and the finally
                    // block disposes it instead.
                    using (var unzipStream = new GZipStream(tempStream, CompressionMode.Decompress))
                    {
                        // This prevents tempStream from getting disposed twice
                        // if we exit the using block normally
                        tempStream = null;

                        // Starting at twice the compressed size is only a capacity guess that
                        // saves some early reallocations; the MemoryStream still grows if the data
                        // expands further. For example, 10,000 compressed bytes start with a
                        // 20,000-byte buffer.
                        using (var decompressedDataStream = new MemoryStream(realCompressedData.Length * 2))
                        {
                            var buffer = new byte[4096];
                            var readBytes = 0;

                            // Read may return fewer bytes than asked for before the end of the
                            // stream, so the loop runs until it returns zero rather than stopping
                            // on a short read.
                            do
                            {
                                readBytes = unzipStream.Read(buffer, 0, buffer.Length);

                                if (readBytes > 0)
                                {
                                    decompressedDataStream.Write(buffer, 0, readBytes);
                                }
                            }
                            while (readBytes > 0);

                            // ToArray copies exactly the bytes written, so m_data has the
                            // decompressed length and not the larger internal capacity of the
                            // stream.
                            m_data = decompressedDataStream.ToArray();
                        }
                    }
                }
                finally
                {
                    // This is non-null only when an exception was thrown before the GZipStream
                    // took ownership of the stream.
                    if (tempStream != null)
                    {
                        tempStream.Dispose();
                        tempStream = null;
                    }
                }
            }
            else
            {
                // just in case -- shouldn't have an empty file but doesn't hurt anything
                m_data = realCompressedData;
            }
		}
		#endregion // Constructors

        #region Public properties

        /// <summary>
        /// Gets the uncompressed contents of the <see cref="ClientFile" /> as a <see cref="Stream" />.
        /// </summary>
        /// <value>The uncompressed contents of the <see cref="ClientFile" /> as a <see cref="Stream" />.</value>
		// This is not a byte array since we don't want the caller to have to load the whole thing into memory
		public Stream Data
		{
			// Each call returns a new read-only stream over the same buffer, so callers cannot
			// change m_data and each gets its own position starting at zero.
			get { return new MemoryStream(m_data, false); }
		}

        #endregion // Public properties
	}

    /// <summary>
    /// Serves as a base class for client file objects that only expose the metadata associated with it.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    [Serializable]
	public class ClientFileInfo : IMetadataItem
	{
		private Id m_id;
		private string m_name;
		private Version m_fileVersion;
		private DateTime m_creationTimeUtc;
		private DateTime m_lastWriteTimeUtc;

		#region Constructors

        /// <exclude />
		// Not public since we don't want this to get subclassed
		internal ClientFileInfo()
		{
            // Only the parameterized constructor creates a usable instance; this one exists only
            // to satisfy the class declaration and always throws.
            throw new NotSupportedException();
		}

		internal ClientFileInfo(Id id, string name, Version fileVersion, DateTime creationTimeUtc, DateTime lastWriteTimeUtc)
		{
			m_id = id;
			m_name = name;
			m_fileVersion = fileVersion;
			m_creationTimeUtc = creationTimeUtc;
			m_lastWriteTimeUtc = lastWriteTimeUtc;
		}
		#endregion // Constructors

        #region Public properties

        /// <summary>
        /// Gets the ID of this <see cref="ClientFileInfo" />.
        /// </summary>
        /// <value>The ID of this <see cref="ClientFileInfo" />.</value>
        public Id Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Gets the unique name of this <see cref="ClientFileInfo" />.
        /// </summary>
        /// <value>The unique name of this <see cref="ClientFileInfo" />.</value>
		public string Name
		{
			get { return m_name; }
		}

        /// <summary>
        /// Gets the file version of this <see cref="ClientFileInfo" />.
        /// </summary>
        /// <value>The file version of this <see cref="ClientFileInfo" />.</value>
		public Version FileVersion
		{
			get { return m_fileVersion; }
		}

        /// <summary>
        /// Gets the creation time of this <see cref="ClientFileInfo" /> in UTC.
        /// </summary>
        /// <value>The creation time of this <see cref="ClientFileInfo" />.</value>
		public DateTime CreationTimeUtc
		{
			get { return m_creationTimeUtc; }
		}

        /// <summary>
        /// Gets the last write time of this <see cref="ClientFileInfo" /> in UTC.
        /// </summary>
        /// <value>The last write time of this <see cref="ClientFileInfo" />.</value>
		public DateTime LastWriteTimeUtc
		{
			get { return m_lastWriteTimeUtc; }
		}
        #endregion // Public properties
    }

    /// <summary>
    /// Represents a collection of <see cref="ClientFileInfo" /> objects.
    /// </summary>
    /// <remarks>
    /// <para>Instances of this class are effectively immutable and have no public constructors.</para>
    /// </remarks>
    /// <threadsafety static="true" instance="false" />
    [Serializable]
	public class ClientFileInfoCollection : MetadataCollectionBase <ClientFileInfo>
	{
		#region Constructors

        /// <exclude />
		internal ClientFileInfoCollection() { }

		internal void Add(ClientFileInfo item)
		{
            // Items can only be added from inside this assembly, which keeps the collection
            // read-only for outside callers.
            AddItem(item);
		}
		#endregion // Constructors
	}
}
namespace DordeLix.Pivotal.Engine.Types.DataTemplates
{
    /// <summary>
    /// Represents a collection of <see cref="DataSectionColumn" /> objects.
    /// </summary>
    public class DataSectionColumnCollection : IEnumerable<DataSectionColumn>
	{
		#region Helper fields/methods

		/// <summary>
		/// This holds either a live COM wrapper or a collection read from a stream. The instance
		/// stays null only when the private default constructor is used, and then every member
		/// would throw NullReferenceException.
		/// </summary>
		private IHelper m_helper;
		#endregion // Helper fields/methods

		#region Private constructors
		private DataSectionColumnCollection() { }

		private DataSectionColumnCollection(IRFormFields fields)
		{
			m_helper = new SystemHelper(fields);
		}

		private DataSectionColumnCollection(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}
		#endregion // Private constructors

		#region Internal static methods

		internal static DataSectionColumnCollection Create(IRFormFields fields)
		{
			if (fields == null)
				return null;

			return new DataSectionColumnCollection(fields);
		}

		/// <summary>
		/// Both arguments are needed for reading, so if either one is null the result is null and
		/// nothing is read from the stream.
		/// </summary>
		internal static DataSectionColumnCollection Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if ((reader == null) || (userProfile == null))
				return null;

			return new DataSectionColumnCollection(reader, userProfile);
		}
		#endregion // Internal static methods

		internal IRFormFields IRFormFields
		{
			get { return m_helper.IRFormFields; }
		}

		internal bool Contains(Id id)
		{
			return m_helper.Contains(id);
		}

		#region Public properties

        /// <summary>
        /// Gets the number of data columns in the collection.
        /// </summary>
		public int Count
		{
			get { return m_helper.Count; }
		}

        /// <summary>
        /// Returns the data column at the specified position.
        /// </summary>
        /// <param name="index">The position of the data column in the collection.</param>
		public DataSectionColumn this[int index]
		{
			get { return m_helper[index]; }
		}

		/// <summary>
		/// Returns the data column with the specified ID.
		/// </summary>
		/// <param name="id">The ID of the data column.</param>
		public DataSectionColumn this[Id id]
		{
			get { return m_helper[id]; }
		}

		/// <summary>
		/// Returns the data column with the specified name.
		/// </summary>
		/// <param name="name">The UniqueName of the data column.</param>
		public DataSectionColumn this[string name]
		{
			get { return m_helper[name]; }
		}
		#endregion // Public properties

		#region System helper
		private class SystemHelper : IHelper
		{
			private IRFormFields m_fields;

			internal SystemHelper(IRFormFields fields)
			{
				m_fields = fields;
			}

            /// <summary>
            /// Gets the IRFormFields.
            /// </summary>
            public IRFormFields IRFormFields
            {
                get { return m_fields; }
            }

            /// <summary>
            /// The live COM-backed helper always reports false here, so Contains only gives real
            /// answers for collections read from a stream.
            /// </summary>
            public bool Contains(DordeLix.Pivotal.Engine.Id id)
            {
                return false;
            }

            /// <summary>
            /// Gets the number of data columns in the collection.
            /// </summary>
            public int Count
			{
				get
				{
					try { return m_fields.Count; }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
			}

            /// <summary>
            /// Returns the data column at the specified position.
            /// </summary>
            /// <param name="index">The position of the data column in the collection.</param>
			public DataSectionColumn this[int index]
			{
				get
				{
					try { return DataSectionColumn.Create(m_fields[index]); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
			}

			/// <summary>
			/// Returns the data column with the specified ID.
			/// </summary>
            /// <param name="id">The ID of the data column.</param>
            /// <exception cref="T:System.ArgumentNullException">id is null.</exception>
            /// <exception cref="T:System.ArgumentException">No data column having the specified ID exists in the collection.</exception>
            public DataSectionColumn this[Id id]
			{
				get
				{
					if (id == null)
						throw new ArgumentNullException(@"id");

					try
					{
						// The COM collection has no lookup by ID, so this is a linear scan that
						// wraps the first field whose ID matches.
						foreach (IPrivate_FormField field in m_fields)
						{
							if (Id.Create(field.FormFieldId) == id)
								return DataSectionColumn.Create((IRFormField)field);
						}

						throw new ArgumentException(CoreResource.ItemIdNotFound, @"id");
					}
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			/// <summary>
			/// Returns the data column with the specified name.
			/// </summary>
			/// <param name="name">The UniqueName of the data column.</param>
			/// <exception cref="T:System.ArgumentException"><paramref name="name" /> starts with "HEX:" or, no data column having the specified name exists in the collection.</exception>
            public DataSectionColumn this[string name]
			{
				get
				{
					if (Id.IsIdHexString(name))
						throw new ArgumentException(CoreResource.NameMustBeName, @"name");

					try
					{
						foreach (IPrivate_FormField field in m_fields)
						{
							// The comparison is ordinal and case-sensitive, and it returns the
							// first match in COM order.
							if (field.private_UniqueName.Equals(name, StringComparison.Ordinal))
								return DataSectionColumn.Create((IRFormField)field);
						}

						throw new ArgumentException(CoreResource.ItemNameNotFound, @"name");
					}
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public IEnumerator<DataSectionColumn> GetEnumerator()
			{
				try
				{
					// The enumerator wraps each COM item lazily, so COM errors thrown later during
					// MoveNext are not converted by this catch.
					return new GenericWrapperEnumerator<DataSectionColumn, IRFormField>(DataSectionColumn.Create, m_fields.GetEnumerator());
				}
				catch (COMException e) { throw COMExceptionConverter.Convert(e); }
			}
		}
		#endregion // System helper

		#region Proxy helper
		private class ProxyHelper : IHelper
		{
			private PivotalCollection<DataSectionColumn> m_dataSectionColumns;

			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				// The stream format is a count followed by that many serialized columns, and all
				// of them must be read even when some are skipped so the reader stays in step for
				// the data that follows.
				int count = reader.ReadInt();
				m_dataSectionColumns = new PivotalCollection<DataSectionColumn>(count);

				for (int i = 0; i < count; ++i)
				{
					DataSectionColumn column = DataSectionColumn.Create(reader, userProfile);

					if (column != null)
					{
						// Duplicates by ID or by name are dropped and the first one read is kept,
						// so the count may be smaller than the count read from the stream.
						if (!m_dataSectionColumns.Contains(column.Id) && !m_dataSectionColumns.Contains(column.Name))
							m_dataSectionColumns.Add(column, column.Name, column.Id);
					}
				}
			}

			/// <exclude />
			public IRFormFields IRFormFields
			{
				// A collection read from a stream has no COM object behind it, so internal callers
				// must expect null here.
				get { return null; }
			}

			public bool Contains(Id id)
			{
				return m_dataSectionColumns.Contains(id);
			}

			public int Count
			{
				get { return m_dataSectionColumns.Count; }
			}

			public DataSectionColumn this[int index]
			{
				get { return m_dataSectionColumns[index]; }
			}

			public DataSectionColumn this[Id id]
			{
				get { return m_dataSectionColumns[id]; }
			}

			public DataSectionColumn this[string name]
			{
				get { return m_dataSectionColumns[name]; }
			}

			public IEnumerator<DataSectionColumn> GetEnumerator()
			{
				return m_dataSectionColumns.GetEnumerator();
			}
		}
		#endregion // Proxy helper

		#region Helper interface
		private interface IHelper
		{
			IRFormFields IRFormFields { get; }
			bool Contains(Id id);

			int Count { get; }
			DataSectionColumn this[int index]  { get; }
			DataSectionColumn this[Id id] { get; }
			DataSectionColumn this[string name] { get; }
			IEnumerator<DataSectionColumn> GetEnumerator();
		}
		#endregion // Helper interface

		#region IEnumerable<DataSectionColumn> implementation

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
		public IEnumerator<DataSectionColumn> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion // IEnumerable<DataSectionColumn> implementation

		#region IEnumerable implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion // IEnumerable implementation

	}

    /// <summary>
    /// Represents a data template.
    /// </summary>
    public class DataTemplate : IMetadataItem
	{
		#region	Helper fields/methods

		private IHelper m_helper;
		#endregion // Helper fields/methods

		#region Private constructors
		private DataTemplate() { }

		private DataTemplate(IRForm form)
		{
			m_helper = new SystemHelper(form);
		}

		private DataTemplate(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}
		#endregion // Private constructors

		#region Internal static methods

		internal static DataTemplate Create(IRForm form)
		{
			if (form == null)
				return null;

			return new DataTemplate(form);
		}

		internal static DataTemplate Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if ((userProfile == null) || (reader == null))
				return null;

			return new DataTemplate(reader, userProfile);
		}
		#endregion // Internal static methods

		internal IRForm IRForm
		{
			get { return m_helper.IRForm; }
		}

		#region Public properties

		/// <summary>
		/// Gets the ID that indicates this data template.
		/// </summary>
		public Id Id
		{
			get { return m_helper.Id; }
		}

		/// <summary>
		/// Gets the name of the data template.
		/// </summary>
		public string Name
		{
			get { return m_helper.Name; }
		}

		/// <summary>
		/// Gets the primary data section that is associated with this data template.
		/// </summary>
		public DataSection PrimaryDataSection
		{
			get { return m_helper.PrimaryDataSection; }
		}

		/// <summary>
		/// Gets the collection of zero or more secondary data sections that are associated with this data template.
		/// </summary>
		public SecondaryDataSectionCollection SecondaryDataSections
		{
			get { return m_helper.SecondaryDataSections; }
		}

		/// <summary>
		/// Gets this data template's server task.
		/// </summary>
		public DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask ServerTask
		{
			get { return m_helper.ServerTask; }
		}

        /// <summary>
        /// Gets the client script for this data template.
        /// </summary>
		[Obsolete(@"Client Scripts are no longer available; use Client Tasks instead.")]
		public ClientScript ClientScript
        {
            get { return m_helper.ClientScript; }
        }

		/// <summary>
		/// Gets the data template's descriptor column name.
		/// </summary>
		public string TemplateDescriptorColumnName
		{
			get { return m_helper.TemplateDescriptorColumnName; }
		}
		#endregion // Public properties

		#region System helper
		private class SystemHelper : IHelper
		{
			private IPrivate_Form m_form;

			internal SystemHelper(IRForm form)
			{
				// The cast to the private interface throws InvalidCastException if the form object
				// does not implement it. The cast is needed to reach the section members that are
				// not on the public interface.
				m_form = (IPrivate_Form)form;
			}

			public IRForm IRForm
			{
				get { return m_form; }
            }

		    public Id Id
			{
				get
				{
					try { return Id.Create(m_form.FormId, false); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public string Name
			{
				get
				{
					try { return m_form.FormName; }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public DataSection PrimaryDataSection
			{
				get
				{
					try { return DataSection.Create(m_form.private_PrimarySection); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public SecondaryDataSectionCollection SecondaryDataSections
			{
				get
				{
					try { return SecondaryDataSectionCollection.Create(m_form.private_SecondarySections); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask ServerTask
			{
				get
				{
					try { return DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask.Create(m_form.ServerScript); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public ClientScript ClientScript
			{
				get
				{
					try { return ClientScript.Create(m_form.GlobalClientScript); }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

			public string TemplateDescriptorColumnName
			{
				get
				{
					try { return m_form.FormDescriptor; }
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }
		}
		#endregion // System helper

		#region Proxy helper
		private class ProxyHelper : IHelper
		{
			private const short FORM_VERSION = 4;

			private Id m_templateId;
			private string m_name;
			private DataSection m_primaryDataSection;
			private SecondaryDataSectionCollection m_secondaryDataSections;
			private string m_descriptorName;
			private DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask m_serverTask;

			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				// Ensure the stream has the expected version.
				if (reader.ReadShort() != FORM_VERSION)
					throw new InvalidDataException(CoreResource.InvalidSerializedVersion);

				// Read template ID
				m_templateId = Id.Create(reader.ReadBytes(Id.IdLength));

				// Read template name
				m_name = reader.ReadAsCRString();

				// Read the template's server task
				m_serverTask = DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask.Create(reader, false);

				// Read the primary section
				m_primaryDataSection = DataSection.Create(reader, userProfile);

				// Read the secondary sections
				m_secondaryDataSections = SecondaryDataSectionCollection.Create(reader, userProfile);

				// Read the template descriptor column
				m_descriptorName = reader.ReadAsCRString();
			}

			public IRForm IRForm
			{
				get { return null; }
			}

			public Id Id
			{
				get { return m_templateId; }
			}

			public string Name
			{
				get { return m_name; }
			}

			public DataSection PrimaryDataSection
			{
				get { return m_primaryDataSection; }
			}

			public SecondaryDataSectionCollection SecondaryDataSections
			{
				get { return m_secondaryDataSections; }
			}

			public DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask ServerTask
			{
				get { return m_serverTask; }
			}

			public ClientScript ClientScript
			{
				// Client scripts are not part of the serialized form, so a template read from a
				// stream throws here instead of returning an empty script.
				get { throw new InvalidOperationException(CoreResource.MethodNotImplemented); }
			}

			public string TemplateDescriptorColumnName
			{
				get { return m_descriptorName; }
			}
		}
		#endregion // Proxy helper

		#region Helper interface
		private interface IHelper
		{
			IRForm IRForm { get; }

			Id Id { get; }
			string Name { get; }
			DataSection PrimaryDataSection { get; }
			SecondaryDataSectionCollection SecondaryDataSections { get; }
			DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask ServerTask { get; }
			ClientScript ClientScript { get; }
			string TemplateDescriptorColumnName { get; }
		}
		#endregion // Helper interface
	}

    /// <summary>
    /// Represents a collection of <see cref="DataTemplate" /> objects.
    /// </summary>
    public class DataTemplateCollection : IEnumerable<DataTemplate>
	{
		#region Helper methods/fields

		private IHelper m_helper;
		#endregion // Helper methods/fields

		#region Constructors
		private DataTemplateCollection()
		{
            // Forbid default constructor
		}

		private DataTemplateCollection(IRForms forms)
		{
			m_helper = new SystemHelper(forms);
		}

		private DataTemplateCollection(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}
		#endregion // Constructors

		#region Internal static methods

		internal static DataTemplateCollection Create(IRForms forms)
		{
			if (forms == null)
				return null;

			return new DataTemplateCollection(forms);
		}

		internal static DataTemplateCollection Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if ((reader == null) || (userProfile == null))
				return null;

			return new DataTemplateCollection(reader, userProfile);
		}
		#endregion // Internal static methods

		internal IRForms IRForms
		{
			get { return m_helper.IRForms; }
		}

		#region Public properties

        /// <summary>
        /// Gets the number of data templates in the collection.
        /// </summary>
        public virtual int Count
        {
            get { return m_helper.Count; }
        }

        /// <summary>
        /// Returns the data template at the specified position.
        /// </summary>
        /// <param name="index">The position of the data template in the collection.</param>
		public virtual DataTemplate this[int index]
		{
			get { return m_helper[index]; }
		}

		/// <summary>
		/// Returns the data template with the specified name.
		/// </summary>
		/// <param name="name">The name of the data template.</param>
		/// <exception cref="T:System.ArgumentException"><paramref name="name" /> starts with "HEX:" or, no data template having the specified name exists in the collection.</exception>
		public virtual DataTemplate this[string name]
		{
			get { return m_helper[name]; }
        }

		/// <summary>
		/// Returns the <see cref="DataTemplate" /> with the specified ID.
		/// </summary>
		/// <param name="id">The ID of the data template.</param>
		/// <exception cref="T:System.ArgumentNullException"><paramref name="id" /> is null.</exception>
        /// <exception cref="T:System.ArgumentException">No data template having the specified name exists in the collection.</exception>
        public virtual DataTemplate this[Id id]
		{
			get { return m_helper[id]; }
        }

		#endregion // Public properties

		#region System helper
		private class SystemHelper : IHelper
		{
			private IRForms m_forms;

			internal SystemHelper(IRForms forms)
			{
				m_forms = forms;
			}

            /// <summary>
            /// Gets the IRForms.
            /// </summary>
            public IRForms IRForms
            {
                get { return m_forms; }
            }

            /// <summary>
            /// Gets the number of data templates in the collection.
            /// </summary>
            public int Count
            {
                get
                {
                    try { return m_forms.Count; }
                    catch (COMException e) { throw COMExceptionConverter.Convert(e); }
                }
            }

            /// <summary>
            /// Returns the data template at the specified position.
            /// </summary>
            /// <param name="index">The position of the data template in the collection.</param>
            public DataTemplate this[int index]
			{
				get
				{
					try
					{
						return DataTemplate.Create(m_forms[index]);
					}
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
			}

			/// <summary>
			/// Returns the <see cref="DataTemplate" /> with the specified name.
			/// </summary>
			/// <param name="name">The name of the data template.</param>
			/// <exception cref="T:System.ArgumentException"><paramref name="name" /> starts with "HEX:" or, no data template having the specified name exists in the collection.</exception>
			public DataTemplate this[string name]
			{
				get
				{
					// A name in the form of an ID string is rejected, so name lookups and ID
					// lookups stay separate.
					if (Id.IsIdHexString(name))
						throw new ArgumentException(CoreResource.NameMustBeName, @"name");

					try
					{
						return DataTemplate.Create(m_forms[name]);
					}
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

            /// <summary>
            /// Returns the data template with the specified ID.
            /// </summary>
            /// <param name="id">The ID of the data template.</param>
            /// <exception cref="T:System.ArgumentNullException"><paramref name="id" /> is null.</exception>
            /// <exception cref="T:System.ArgumentException">No data template having the specified name exists in the collection.</exception>
            public DataTemplate this[Id id]
			{
				get
				{
					if (id == null)
						throw new ArgumentNullException(@"id");

					try
					{
						// The COM collection is indexed by the raw ID bytes, which is how an ID
						// lookup is told apart from a name lookup.
						return DataTemplate.Create(m_forms[id.ToByteArray()]);
					}
					catch (COMException e) { throw COMExceptionConverter.Convert(e); }
				}
            }

            public IEnumerator<DataTemplate> GetEnumerator()
			{
				try
				{
					return new GenericWrapperEnumerator<DataTemplate, IRForm>(DataTemplate.Create, m_forms.GetEnumerator());
				}
				catch (COMException e) { throw COMExceptionConverter.Convert(e); }
			}
		}
		#endregion // System helper

		#region Proxy helper
		private class ProxyHelper : IHelper
		{
			private PivotalCollection<DataTemplate> m_templates;

			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				int count = reader.ReadInt();
				m_templates = new PivotalCollection<DataTemplate>(count);

				for (int i = 0; i < count; ++i)
				{
					DataTemplate template = DataTemplate.Create(reader, userProfile);
					// Unlike the column collection, duplicates are not filtered here; how the
					// PivotalCollection handles a repeated name or ID depends on that class.
					m_templates.Add(template, template.Name, template.Id);
				}
			}

			/// <exclude />
			public IRForms IRForms
			{
				get { return null; }
			}

            public int Count
			{
				get { return m_templates.Count; }
            }

            public DataTemplate this[int index]
			{
				get { return m_templates[index]; }
            }

            public DataTemplate this[string name]
			{
				get { return m_templates[name]; }
            }

            public DataTemplate this[Id id]
			{
				get { return m_templates[id]; }
            }

            public IEnumerator<DataTemplate> GetEnumerator()
			{
				return m_templates.GetEnumerator();
			}
		}
		#endregion // Proxy helper

		#region Helper interface
		private interface IHelper
		{
			IRForms IRForms { get; }

			int Count { get; }
			DataTemplate this[int index]  { get; }
			DataTemplate this[string name] { get; }
			DataTemplate this[Id id] { get; }
			IEnumerator<DataTemplate> GetEnumerator();
		}
		#endregion // Helper interface

		#region IEnumerable<DataTemplate> implementation

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
		public virtual IEnumerator<DataTemplate> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion // IEnumerable<DataTemplate> implementation

		#region IEnumerable implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion // IEnumerable implementation
	}
}
