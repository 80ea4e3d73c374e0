using Pivotal.Interop.Com;
using Pivotal.Private.Client;
using Pivotal.Private.Core;
using Pivotal.Core;
using Pivotal.Private.Common;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Formulas;

namespace DordeLix.Pivotal.Engine.Types.Database
{
	/// <summary>
	/// Represents a Pivotal column.
	/// </summary>
	/// <status> Proposed Real </status>
	public class Column
	{
		/// <summary>
		/// This is fixed at construction. SystemHelper reads the live COM field on every access,
		/// while ProxyHelper returns values captured once from a stream or from arguments.
		/// </summary>
		private IHelper m_helper;

		/************************************************************
		 * Constructors
		 ***********************************************************/
		/// <summary>
		/// Creates an uninitialized instance of a class.
		/// </summary>
		private Column()
		{
		}

		/// <summary>
		/// Creates an instance of a column.
		/// </summary>
		/// <param name="field">The COM field which hold the data the class wraps</param>
		private Column(IRField field)
		{
			m_helper = new SystemHelper(field);
		}

		/// <summary>
		/// Creates an instance of a column class based on data in the reader.
		/// </summary>
		/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="table"> The table that this column resides in.</param>
		private Column(StreamReaderHelper reader, UserProfile userProfile, Table table)
		{
			m_helper = new ProxyHelper(reader, userProfile, table, this);
		}

		/// <summary>
		/// Constructors the column for various disconnected column use cases.
		/// </summary>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="dataType"> The type for this column.</param>
		/// <param name="name"> The non-translated name given to this column.</param>
		/// <param name="shortName"> A shortened version of the column's name.</param>
		/// <param name="fieldId"> The data columns field id if this is a link or summary type.</param>
		/// <param name="formula"> The formula that should be associated with this column.</param>
		private Column(UserProfile userProfile, DataType dataType, string name, string shortName, Id fieldId, Formula formula)
		{
			m_helper = new ProxyHelper(userProfile, dataType, name, shortName, fieldId, formula, this);
		}

		/// <summary>
		/// Constructor for creating a column from another column, used in creating columns for multiclass queries.
		/// </summary>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="targetColumn"> The column to base this column off of.</param>
		/// <param name="name"> The name given to this multitable column.</param>
		private Column(UserProfile userProfile, Column targetColumn, string name)
		{
			m_helper = new ProxyHelper(userProfile, targetColumn, name, this);
		}

		/************************************************************
		 * Creation Methods
		 ***********************************************************/
		/// <summary>
		/// Creates a column wrapping the given COM field.
		/// </summary>
		/// <param name="field">The COM field which hold the data the class wraps</param>
		/// <returns> The column, or null if no field was given.</returns>
		internal static Column Create(IRField field)
		{
			if (field == null)
			{
				return null;
			}
			return new Column(field);
		}

		/// <summary>
		/// Creates a column based on data in the reader.
		/// </summary>
		/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="table"> The table that this column resides in.</param>
		/// <returns> The column, or null if any argument is missing.</returns>
		internal static Column Create(StreamReaderHelper reader, UserProfile userProfile, Table table)
		{
			// Null arguments yield null rather than an exception, so callers must check the
			// result.
			if (reader == null || userProfile == null || table == null)
			{
				return null;
			}
			return new Column(reader, userProfile, table);
		}

		/// <summary>
		/// Creates a column for various disconnected column use cases.
		/// </summary>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="dataType"> The type for this column.</param>
		/// <param name="name"> The non-translated name given to this column.</param>
		/// <param name="shortName"> A shortened version of the column's name.</param>
		/// <param name="fieldId"> The data columns field id if this is a link or summary type.</param>
		/// <param name="formula"> The formula that should be associated with this column.</param>
		/// <returns> The column, or null if no data type or user profile was given.</returns>
		internal static Column CreateDisconnectedColumn(UserProfile userProfile, DataType dataType, string name, string shortName, Id fieldId, Formula formula)
		{
			// Name, short name, field id and formula may be null; only the data type and profile
			// are required.
			if (dataType == null || userProfile == null)
			{
				return null;
			}
			return new Column(userProfile, dataType, name, shortName, fieldId, formula);
		}

		/// <summary>
		/// Creates a column from another column, used in creating columns for multiclass queries.
		/// </summary>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="targetColumn"> The column to base this column off of.</param>
		/// <param name="name"> The name given to this multitable column.</param>
		/// <returns> The column, or null if no target column or user profile was given.</returns>
		internal static Column CreateMultiTableColumn(UserProfile userProfile, Column targetColumn, string name)
		{
			if (targetColumn == null || userProfile == null)
			{
				return null;
			}
			return new Column(userProfile, targetColumn, name);
		}

		/************************************************************
		 * Public Properties
		 ***********************************************************/
		/// <summary>
		/// The low level IRField that stores the data we are wrapping.
		/// </summary>
		internal IPrivate_Field IRField
		{
			get { return m_helper.IRField; }
		}

		/// <summary>
		/// Test if this column is the contacts table key column.
		/// </summary>
		/// <param name="id"> The id to test.</param>
		/// <returns> true if this is the contacts table key.</returns>
		internal bool IsContactsTableKeyId(Id id)
		{
			return m_helper.IsContactsTableKeyId(id);
		}

		/// <summary>
		/// Test if this column is the users table key column.
		/// </summary>
		/// <param name="id"> The id to test.</param>
		/// <returns> true if this is the users table key.</returns>
		internal bool IsUsersTableKeyId(Id id)
		{
			return m_helper.IsUsersTableKeyId(id);
		}

		/// <summary>
		/// Test if this column is the web contacts table key column.
		/// </summary>
		/// <param name="id"> The id to test.</param>
		/// <returns> true if this is the web contacts table key.</returns>
		internal bool IsWebContactsTableKeyId(Id id)
		{
			return m_helper.IsWebContactsTableKeyId(id);
		}

		/// <summary>
		/// The short name for the column.
		/// </summary>
		internal string ShortName
		{
			get { return m_helper.ShortName; }
		}

		/// <summary>
		/// The name of the column where the column is stored if it has verification.
		/// </summary>
		internal string VerificationColumnName
		{
			// Both helpers build the verification column name the same way, by appending "@V" to
			// the short name. For example, "Status" gives "Status@V".
			get { return string.Concat(m_helper.ShortName, "@V"); }
		}

		/// <summary>
		/// The cascade action for this column if it is a foreign key.
		/// </summary>
		internal ForeignKeyDeleteAction ForeignKeyDeleteAction
		{
			get { return m_helper.ForeignKeyDeleteAction; }
		}

		/// <summary>
		/// The GUID of this column.
		/// </summary>
		/// <status>Proposed</status>
		public Id Id
		{
			get { return m_helper.Id; }
		}

		/// <summary>
		/// The english name of the column.
		/// </summary>
		/// <status>Proposed</status>
		public string Name
		{
			get { return m_helper.Name; }
		}

		/// <summary>
		/// The table object containing this column.
		/// </summary>
		/// <status>Proposed</status>
		public Table Table
		{
			get { return m_helper.Table; }
		}

		/// <summary>
		/// The datatype object of this column. (Each type is a descendant of datatype, and can be reviewed with runtime type identification.)
		/// </summary>
		/// <status>Proposed</status>
		public DataType DataType
		{
			get { return m_helper.DataType; }
		}

		/// <summary>
		/// The translated column name.
		/// </summary>
		/// <status>Proposed</status>
		public string DisplayName
		{
			get { return m_helper.DisplayName; }
		}

		/// <summary>
		/// The un-translated column display name.
		/// </summary>
		internal string UntranslatedDisplayName
		{
			get { return m_helper.UntranslatedDisplayName; }
		}

		/// <summary>
		/// Does the column belong to the owning table's primary key?
		/// </summary>
		/// <status>Proposed</status>
		public bool IsPrimaryKey
		{
			get { return m_helper.IsPrimaryKey; }
		}

		/// <summary>
		/// Is the column a foreign key?
		/// </summary>
		/// <status>Proposed</status>
		public bool IsForeignKey
		{
			get { return m_helper.IsForeignKey; }
		}

		/// <summary>
		/// If the column is a foreign key, this property links to the relationship object, which holds information about the cascade action, and linking table and column.
		/// </summary>
		/// <status>Proposed</status>
		public ForeignKey ForeignKey
		{
			get { return m_helper.ForeignKey; }
		}

		/// <summary>
		/// Is the column system defined? (i.e. Hidden and Read Only is Yes)
		/// </summary>
		/// <status>Proposed</status>
		public bool IsSystemDefined
		{
			get { return m_helper.IsSystemDefined; }
		}

		/// <summary>
		/// If the column is a datetime, does it have a UTC pairing?
		/// </summary>
		/// <status>Proposed</status>
		public Column UtcPairingColumn
		{
			get { return m_helper.UtcPairingColumn; }
		}

		/// <summary>
		/// Is this column part of the Global Search functionality?
		/// </summary>
		/// <status>Proposed</status>
		public bool IsGloballyFindable
		{
			get { return m_helper.IsGloballyFindable; }
		}

		/// <summary>
		/// Is the column full text indexed?
		/// </summary>
		/// <status>Proposed</status>
		public bool IsFullTextIndexed
		{
			get { return m_helper.IsFullTextIndexed; }
		}

		/// <summary>
		/// Is the column a formula? If so the column scripting is returned, otherwise null is returned.
		/// </summary>
		/// <status>Proposed</status>
		public Formula ComputationFormula
		{
			get { return m_helper.ComputationFormula; }
		}

		/// <summary>
		/// The verification formula of this column if any.
		/// </summary>
		public Formula VerificationFormula
		{
			get { return m_helper.VerificationFormula; }
		}

		/// <summary>
		/// The name of the descriptor column. Used for implementing methods such as translated choices column and upgrades.
		/// </summary>
		public string DescriptorColumnName
		{
			get { return m_helper.DescriptorColumnName; }
		}

		/// <summary>
		/// The name of the choice column. Used for implementing methods such as translated choices column and upgrades.
		/// </summary>
		public string ChoiceColumnName
		{
			get { return m_helper.ChoiceColumnName; }
		}

		/// <summary>
		/// Is the column a choice column? If so a collection of selections is returned, otherwise null is returned.
		/// </summary>
		/// <status>Proposed</status>
		public SelectionCollection Selections
		{
			get { return m_helper.Selections; }
		}

		/// <summary>
		/// Determines wheher this column can contain an arbitrary user-entered text value, as opposed to being restricted to the table's pre-defined choices.
		/// </summary>
		/// <status> Proposed </status>
		public bool IsUserComboTextAllowed
		{
			get { return m_helper.IsUserComboTextAllowed; }
		}

		/// <summary>
		/// Determine if this column is visible in the picklist.
		/// </summary>
		public bool DisplayInPickList
		{
			get { return m_helper.DisplayInPickList; }
		}

		/************************************************************
		 * System Helper Class
		 ***********************************************************/
		/// <summary>
		/// A helper class used to allow us to share the Column class between client and server.
		/// This class knows how to deal with IRField methods, and system information.
		/// </summary>
		private class SystemHelper : IHelper
		{
			private IPrivate_Field m_field;

			/// <summary>
			/// Creates an instance of a system field helper.
			/// </summary>
			/// <param name="field">The COM field which hold the data the class wraps</param>
			internal SystemHelper(IRField field)
			{
				// The wrapped COM object must also implement IPrivate_Field, or this cast throws
				// InvalidCastException at construction.
				m_field = (IPrivate_Field) field;
			}

			public IPrivate_Field IRField
			{
				get { return m_field; }
			}

			/// <summary>
			/// Every COM call in this helper turns a COMException into the engine's own exception
			/// type, so callers never see raw interop errors.
			/// </summary>
			public bool IsContactsTableKeyId(Id id)
			{
				try
				{
					// A null id throws NullReferenceException here, outside the COM conversion.
					return m_field.private_IsContactsTableKeyId(id.ToByteArray());
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			public bool IsUsersTableKeyId(Id id)
			{
				try
				{
					return m_field.private_IsUsersTableKeyId(id.ToByteArray());
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			public bool IsWebContactsTableKeyId(Id id)
			{
				try
				{
					return m_field.private_IsWebContactsTableKeyId(id.ToByteArray());
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			public string ShortName
			{
				get
				{
					try
					{
						return m_field.ShortFieldName;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public ForeignKeyDeleteAction ForeignKeyDeleteAction
			{
				get
				{
					try
					{
						return (ForeignKeyDeleteAction)m_field.private_ForeignKeyDeleteAction;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Id Id
			{
				get
				{
					try
					{
						return Id.Create(m_field.FieldId, false);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string Name
			{
				get
				{
					try
					{
						return m_field.FieldName;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Table Table
			{
				get
				{
					try
					{
						return Table.Create(m_field.Table);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public DataType DataType
			{
				get
				{
					try
					{
						return Engine.Types.Database.DataType.Create(m_field.DataDictionary);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string DisplayName
			{
				get
				{
					try
					{
						return m_field.FieldLabel;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string UntranslatedDisplayName
			{
				get
				{
					try
					{
						return m_field.UntranslatedFieldLabel;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsPrimaryKey
			{
				get
				{
					try
					{
						// Only ordinal 1 counts as a primary key. A column in a later position of
						// a composite key reports false.
						return (m_field.PrimaryKeyOrdinal == 1);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsForeignKey
			{
				get
				{
					try
					{
						return (m_field.ForeignField != null);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public ForeignKey ForeignKey
			{
				get
				{
					try
					{
						// The foreign key object is built from this field itself, and it is built
						// only when a foreign field exists.
						return (m_field.ForeignField != null ? Engine.Types.Database.ForeignKey.Create((IRField)m_field) : null);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsSystemDefined
			{
				get
				{
					try
					{
						return m_field.SystemField;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Column UtcPairingColumn
			{
				get
				{
					try
					{
						// When there is no UTC link, Create receives null and returns null.
						return Create(m_field.UTCLink);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsGloballyFindable
			{
				get
				{
					try
					{
						return m_field.Findable;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsFullTextIndexed
			{
				get
				{
					try
					{
						return m_field.FullTextIndexed;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Formula ComputationFormula
			{
				get
				{
					try
					{
						return Formula.Create(m_field.Formula);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Formula VerificationFormula
			{
				get
				{
					try
					{
						return Formula.Create(m_field.VerificationFormula);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string DescriptorColumnName
			{
				get
				{
					try
					{
						return m_field.DescriptorName;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string ChoiceColumnName
			{
				get
				{
					try
					{
						return m_field.ChoiceName;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public SelectionCollection Selections
			{
				get
				{
					try
					{
						return SelectionCollection.Create(m_field.Choices);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool IsUserComboTextAllowed
			{
				get
				{
					try
					{
						// Free text requires a Combo type and a prohibition flag that is false.
						return (m_field.Type == TypeEnum.Combo && m_field.ProhibitUserChoice == false);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public bool DisplayInPickList
			{
				get
				{
					try
					{
						return m_field.private_DisplayInPickList;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}
		}

		/************************************************************
		 * Proxy Helper Class
		 ***********************************************************/
		/// <summary>
		/// A helper class used to allow us to share the Column class between client and server.
		/// This class knows how to deal with a proxy column.
		/// </summary>
		private class ProxyHelper : IHelper
		{
			private const short FIELD_VERSION = 5;

			private Id m_columnId;
			private Id m_foreignKeyColumnId;
			private string m_columnName;
			private string m_shortColumnName;
			private string m_displayName;
			private string m_untranslatedDisplayName;
			private string m_selectionColumnName;
			private SelectionCollection m_selections;
			private Formula m_formula;
			private Formula m_verificationFormula;
			private bool m_primaryColumn;
			private Table m_table;
			private DataType m_dataType;
			private bool m_prohibitUserSelection;
			private bool m_globallyFindable;
			private bool m_systemDefined;
			private Id m_utcColumnId;
			private bool m_fullTextIndexed;
			private ForeignKeyDeleteAction m_foreignKeyDeleteAction;
			private bool m_displayInPickList;
			private string m_descriptorColumnName;
			private UserProfile m_userProfile;
			private Column m_parentClass;
			
			/// <summary>
			/// Creates an instance of a column class based on data in the reader.
			/// </summary>
			/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
			/// <param name="userProfile"> The user profile for the current user.</param>
			/// <param name="table"> The table that this column resides in.</param>
			/// <param name="parentClass"> The column's parent class instance.</param>
			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile, Table table, Column parentClass)
			{
				m_table = table;
				m_userProfile = userProfile;
				m_parentClass = parentClass;
				// The serialized record must start with this version number. Any other value stops
				// the read before a single field is consumed, so a stream written in another
				// layout is never half-parsed.
				if (reader.ReadShort() != FIELD_VERSION)
				{
					throw new System.IO.InvalidDataException(CoreResource.InvalidSerializedVersion);
				}

				// The reads below must follow the writer's field order and widths exactly. Values
				// this class does not keep are still read so that the reader stays aligned for the
				// next field and the next column record.
				m_columnId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_dataType = m_userProfile.SystemProxyHelper.DataDictionary[Id.Create(reader.ReadBytes(Id.IdLength))];
				m_foreignKeyColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
				// The owning table id is read only when a foreign key id is present. Reading it
				// unconditionally would misalign every later field.
				if (m_foreignKeyColumnId != null)
				{
					// check for security if needed, if we don't have security then this id is not valid 
					Id tableId = Id.Create(reader.ReadBytes(Id.IdLength));
					// Without table security settings for the referenced table, the foreign key is
					// dropped. IsForeignKey then reports false and ForeignKey returns null for
					// this user.
					if (m_userProfile.GetMetaSettings<TableSecurity, Table>(tableId) == null)
					{
						m_foreignKeyColumnId = null;
					}
				}

				m_columnName = reader.ReadAsCRString();
				m_shortColumnName = reader.ReadAsCRString();
				m_displayName = reader.ReadAsCRString();
				m_untranslatedDisplayName = reader.ReadAsCRString();
				reader.ReadAsCRString(); // Alias name
				
				// A flag byte of 1 means a selection block follows. Any other value leaves
				// Selections null and reads nothing more here.
				if(reader.ReadByte() == 1)
				{
					m_selections = SelectionCollection.Create(reader, m_userProfile);
				}

				// Both formulas are read in sequence from the same stream, so the computation
				// formula must come before the verification formula.
				m_formula = Formula.Create(reader, m_userProfile);
				m_verificationFormula = Formula.Create(reader, m_userProfile);

				reader.ReadInt(); // fieldId
				// Only the exact value 1 marks a primary column; every other integer means false.
				m_primaryColumn = (reader.ReadInt() == 1 ? true : false);
				reader.ReadInt(); // PrimaryKeyOrdinal
				reader.ReadInt(); // displayOrder
				reader.ReadInt(); // displayWidth
				reader.ReadByte(); // parameters
				reader.ReadByte(); // aliasDescription
				m_prohibitUserSelection = reader.ReadBool();
				reader.ReadByte(); // CreatedFromTable
				reader.ReadByte(); // SystemField
				reader.ReadByte(); // SystemOnly
				reader.ReadByte(); // PreventLogChange
				reader.ReadByte(); // Spare2
				reader.ReadByte(); // Spare3
				m_globallyFindable = reader.ReadBool();
				m_systemDefined = reader.ReadBool();
				m_utcColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
				m_fullTextIndexed = reader.ReadBool();
				// The byte is cast without range checking, so a value outside the enum's defined
				// members passes through unchanged.
				m_foreignKeyDeleteAction = (ForeignKeyDeleteAction)reader.ReadByte();
				m_displayInPickList = reader.ReadBool();
				// This must run last, because the derived names are built from the name and short
				// name read above.
				SetColumnNames();
			}

			/// <summary>
			/// Constructors the column for various disconnected column use cases.
			/// </summary>
			/// <param name="userProfile"> The user profile for the current user.</param>
			/// <param name="dataType"> The type for this column.</param>
			/// <param name="name"> The non-translated name given to this column.</param>
			/// <param name="shortName"> A shortened version of the column's name.</param>
			/// <param name="fieldId"> The data columns field id if this is a link or summary type.</param>
			/// <param name="formula"> The formula that should be associated with this column.</param>
			internal ProxyHelper(UserProfile userProfile, DataType dataType, string name, string shortName, Id fieldId, Formula formula, Column parentClass)
			{
				m_userProfile = userProfile;
				m_parentClass = parentClass;
				m_dataType = dataType;
				m_columnName = name;
				m_shortColumnName = shortName;
				
				// For a Link column, fieldId names the referenced column. It becomes the foreign
				// key target, and the column's own Id stays null.
				if (dataType.BaseType == BaseType.Link)
				{
					m_foreignKeyColumnId = fieldId;
				}
				else
				{
					m_columnId = fieldId;
					// A Choice column with a field id borrows the selections of that column. It
					// does not get a copy of its own.
					if (dataType.BaseType == BaseType.Choice && fieldId != null)
					{
						// The looked-up column is dereferenced directly, so fieldId must resolve
						// to a column for this user.
						Engine.Types.Database.Column fieldColumn = userProfile.GetColumn(fieldId);
						m_selections = fieldColumn.Selections;
					}
				}

				m_formula = formula;
				// A disconnected column has no table, display names or flags. These stay at their
				// default values, so Table is null and the boolean properties are false.
				SetColumnNames();
			}

			/// <summary>
			/// Constructor for creating a column from another column, used in creating columns for multiclass queries.
			/// </summary>
			/// <param name="userProfile"> The user profile for the current user.</param>
			/// <param name="targetColumn"> The column to base this column off of.</param>
			/// <param name="name"> The name given to this multitable column.</param>
			internal ProxyHelper(UserProfile userProfile, Column targetColumn, string name, Column parentClass)
			{
				m_userProfile = userProfile;
				m_parentClass = parentClass;
				// Names of 13 characters or fewer are kept as they are. Longer names keep their
				// first 13 characters and get a fixed "000" suffix, so "AccountManagerName"
				// becomes "AccountManage000". Two long names sharing their first 13 characters
				// therefore get the same short name. The name must not be null.
				string shortName = (name.Length < 14) ? name : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:000}", name.Substring(0, 13), 0);
				m_dataType = targetColumn.DataType;
				m_columnName = name;
				m_shortColumnName = shortName;
				// The copy takes the target's table and Id, so lookups by Id resolve to the target
				// column rather than to this renamed column.
				m_table = targetColumn.Table;
				m_columnId = targetColumn.Id;
				ForeignKey foreignKey = targetColumn.ForeignKey;
				// Only the referenced column's id is kept. ForeignKey is rebuilt from it on each
				// access.
				m_foreignKeyColumnId = foreignKey != null ? foreignKey.ReferencedColumn.Id : null;
				SetColumnNames();
			}

			private void SetColumnNames()
			{
				// The system information must be a ClientSystemInformation, or the cast throws.
				if (((ClientSystemInformation)m_userProfile.SystemProxyHelper.SystemInformation).IsOracle)
				{
					// Oracle derives these names from the short name with the suffixes "@D" and
					// "@C". Other databases use the full name with "@Rn_Descriptor" and "@Choice".
					// For example, "Status" gives "Status@Rn_Descriptor" and "Status@Choice".
					m_descriptorColumnName = m_shortColumnName + "@D";
					m_selectionColumnName = m_shortColumnName + "@C";
				}
				else
				{
					m_descriptorColumnName = m_columnName + "@Rn_Descriptor";
					m_selectionColumnName = m_columnName + "@Choice";
				}
			}

			public IPrivate_Field IRField
			{
				// A proxy column has no COM field behind it, so callers of IRField must handle
				// null.
				get { return null; }
			}

			public bool IsContactsTableKeyId(Id id)
			{
				return m_userProfile.SystemProxyHelper.ContactsTableKeyId == id;
			}

			public bool IsUsersTableKeyId(Id id)
			{
				return m_userProfile.SystemProxyHelper.UsersTableKeyId == id;
			}

			public bool IsWebContactsTableKeyId(Id id)
			{
				return m_userProfile.SystemProxyHelper.WebContactsTableKeyId == id;
			}

			public string ShortName
			{
				get { return m_shortColumnName; }
			}

			public ForeignKeyDeleteAction ForeignKeyDeleteAction
			{
				get { return m_foreignKeyDeleteAction; }
			}

			public Id Id
			{
				get { return m_columnId; }
			}

			public string Name
			{
				get { return m_columnName; }
			}

			public Table Table
			{
				get { return m_table; }
			}

			public DataType DataType
			{
				get { return m_dataType; }
			}

			public string DisplayName
			{
				get { return m_displayName; }
			}

			public string UntranslatedDisplayName
			{
				get { return m_untranslatedDisplayName; }
			}

			public bool IsPrimaryKey
			{
				get { return m_primaryColumn; }
			}

			public bool IsForeignKey
			{
				get { return (m_foreignKeyColumnId != null); }
			}

			public ForeignKey ForeignKey
			{
				// A new ForeignKey object is created on every read. GetColumn must resolve the
				// stored id for the current user.
				get { return (m_foreignKeyColumnId != null ? Engine.Types.Database.ForeignKey.Create(m_parentClass, m_userProfile.GetColumn(m_foreignKeyColumnId)) : null); }
			}

			public bool IsSystemDefined
			{
				get { return m_systemDefined; }
			}

			public Column UtcPairingColumn
			{
				// The UTC partner is looked up by id in this column's own table. This requires
				// m_table whenever a UTC id was read.
				get { return m_utcColumnId != null ? m_table.Columns[m_utcColumnId] : null; }
			}

			public bool IsGloballyFindable
			{
				get { return m_globallyFindable; }
			}

			public bool IsFullTextIndexed
			{
				get { return m_fullTextIndexed; }
			}

			public Formula ComputationFormula
			{
				get { return m_formula; }
			}

			public Formula VerificationFormula
			{
				get { return m_verificationFormula; }
			}

			public string DescriptorColumnName
			{
				get { return m_descriptorColumnName; }
			}

			public string ChoiceColumnName
			{
				get { return m_selectionColumnName; }
			}

			public SelectionCollection Selections
			{
				get { return m_selections; }
			}

			public bool IsUserComboTextAllowed
			{
				// Free text is allowed only on Combo columns whose user selection is not
				// prohibited. All other types return false.
				get { return (m_dataType.BaseType == BaseType.Combo && !m_prohibitUserSelection); }
			}

			public bool DisplayInPickList
			{
				get { return m_displayInPickList; }
			}
		}

		/// <summary>
		/// A helper interface that defines the functions and properties that need to be implemented by a helper class.
		/// </summary>
		private interface IHelper
		{
			#region methods
			bool IsContactsTableKeyId(Id id);

			bool IsUsersTableKeyId(Id id);

			bool IsWebContactsTableKeyId(Id id);
			#endregion

			#region properties
			IPrivate_Field IRField { get; }
			string ShortName { get; }
			ForeignKeyDeleteAction ForeignKeyDeleteAction { get; }
			Id Id { get; }
			string Name { get; }
			Table Table { get; }
			DataType DataType { get; }
			string DisplayName { get; }
			string UntranslatedDisplayName { get; }
			bool IsPrimaryKey { get; }
			bool IsForeignKey { get; }
			ForeignKey ForeignKey { get; }
			bool IsSystemDefined { get; }
			Column UtcPairingColumn { get; }
			bool IsGloballyFindable { get; }
			bool IsFullTextIndexed { get; }
			Formula ComputationFormula { get; }
			Formula VerificationFormula { get; }
			string DescriptorColumnName { get; }
			string ChoiceColumnName { get; }
			SelectionCollection Selections { get; }
			bool IsUserComboTextAllowed { get; }
			bool DisplayInPickList { get; }
			#endregion

		}
	}
}
