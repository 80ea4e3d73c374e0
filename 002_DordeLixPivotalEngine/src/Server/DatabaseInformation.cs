using System;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Server
{
	/// <summary>
	/// Provides access to the database schema names, connection strings and other database connection/access related
	/// data.
	/// </summary>
	/// <remarks>
	/// This class provides immutable property values for the duration of a single
	/// transaction.
	/// </remarks>
	public class DatabaseInformation
	{
		//-------------------------------------------------------------------
		// Private Fields
		//-------------------------------------------------------------------

		private IPrivate_System m_system;

		//-------------------------------------------------------------------
		// Private Constructors
		//-------------------------------------------------------------------

		private DatabaseInformation()
		{
		}

		//-------------------------------------------------------------------
		// Internal Constructors
		//-------------------------------------------------------------------

		internal DatabaseInformation(IRSystem system)
		{
			// This cast throws InvalidCastException when the given system object does not also
			// implement IPrivate_System.
			m_system = (IPrivate_System)system;
		}

		//-------------------------------------------------------------------
		// Public Methods and Properties
		//-------------------------------------------------------------------
		/// <summary>
		/// The type of database management system that is being used for the
		/// current transaction.
		/// </summary>
		/// <exception cref="InvalidOperationException">The value obtained from the underlying model access
		/// layer was unrecognized.</exception>
		public DbmsType DbmsType
		{
			// This value is read from the current transaction each time the property is accessed,
			// and it is not cached.
			get
			{
				try
				{
					switch (m_system.ServerBrand)
					{
						case CRServerBrand.crServerBrandSQLServer:
							return DbmsType.SqlServer;
						case CRServerBrand.crServerBrandOracle:
							return DbmsType.Oracle;
						default:
							throw new InvalidOperationException(CoreResource.UnknownDbmsType);
					}
				}
				catch (COMException e)
				{
					// COM failures from the underlying system are converted into managed
					// exceptions before they reach callers.
					throw e.Convert();
				}
			}
		}

		/// <summary>
		/// The schema that contains all business logic engine database objects.
		/// </summary>
		public string BMSchema
		{
			get
			{
				try
				{
					return m_system.private_BMSchema;
				}
				catch (COMException e)
				{
					throw e.Convert();
				}
			}
		}

		/// <summary>
		/// The schema that contains all Pivotal-defined document manager tables and views.
		/// </summary>
		public string EDSchema
		{
			get
			{
				try
				{
					return m_system.private_EDSchema;
				}
				catch (COMException e)
				{
					throw e.Convert();
				}
			}
		}

		/// <summary>
		/// A connection string that can be passed to the <see cref="DbConnection"/> constructor to duplicate this transaction connection.
		/// </summary>
		public string BMConnectionString
		{
			get
			{
				try
				{
					return ConvertConnectionString(m_system.BusinessString);
				}
				catch (COMException e)
				{
					throw e.Convert();
				}
			}
		}

		/// <summary>
		/// A connection string that can be passed to the <see cref="DbConnection"/> constructor to duplicate this transaction connection
		/// for the Pivotal-defined document manager tables and views.
		/// </summary>
		public string EDConnectionString
		{
			get
			{
				try
				{
					return ConvertConnectionString(m_system.EnterpriseString);
				}
				catch (COMException e)
				{
					throw e.Convert();
				}
			}
		}

		/// <summary>
		/// An opaque string appropriate for inclusion in a data access command to identify queries or commands issued by
		/// a transaction to other arbitrary tools.
		/// </summary>
		/// <remarks>
		/// Currently the returned information is the id of the runtime thread of the current transaction
		/// but that could change at any time in the future.
		/// </remarks>
		public String ReportingContextInformation
		{
			get
			{
				// The id is formatted with the invariant culture so the text does not vary with
				// the server locale.
				return m_system.private_CurrentThreadId.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Only selected keys are copied, so all other settings in the source string are dropped.
		/// SQL Server always gets Windows authentication here, whatever credentials the source
		/// held, while Oracle keeps its user id and password.
		/// </summary>
		private string ConvertConnectionString(string connectionString)
		{
			// DbConnectionStringBuilder parses keys without regard to case. Reading a key that is
			// missing from the source throws ArgumentException.
			var original = new DbConnectionStringBuilder();
			var returnValue = new DbConnectionStringBuilder();

			original.ConnectionString = connectionString;

			// This reads DbmsType again, which makes another call to the transaction's system
			// object.
			switch (DbmsType)
			{
				case DbmsType.SqlServer:
					returnValue.Add("Data Source", original["Data Source"]);
					returnValue.Add("Initial Catalog", original["Initial Catalog"]);
					returnValue.Add("Integrated Security", "sspi");
					break;
				case DbmsType.Oracle:
					returnValue.Add("Data Source", original["Data Source"]);
					returnValue.Add("User Id", original["User Id"]);
					returnValue.Add("Password", original["Password"]);
					break;
				default:
					throw new InvalidOperationException(CoreResource.UnknownDbmsType);
			}

			return returnValue.ToString();
		}
	}
}
