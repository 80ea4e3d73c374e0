/*
 * Wraps a security group behind one of two private helpers chosen at construction: SystemHelper
 * reads each value live from an IRGroup COM object, while ProxyHelper reads the Id, name, display
 * name and description once from a StreamReaderHelper and keeps them. The public properties
 * forward to whichever helper m_helper holds, so callers see the same members either way. The
 * internal Create factories are the only way in, and they return null for a null source.
 */
using System;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.ServerProxy;

namespace DordeLix.Pivotal.Engine.Types.Security
{
	/// <summary>
	/// The <see cref="SecurityGroup" /> class represents a CRE security group.
	/// </summary>
	public class SecurityGroup : IMetadataItem
	{
		//+= Declaration ==========================================================================
		private IHelper m_helper;

		#region Constructors
		private SecurityGroup()
		{
		}

		private SecurityGroup(IRGroup group)
		{
			m_helper = new SystemHelper(group);
		}

		private SecurityGroup(StreamReaderHelper reader)
		{
			m_helper = new ProxyHelper(reader);
		}
		#endregion

		#region Internal Static Methods
		/// <summary>
		/// Returns null rather than throwing when the COM group is missing, so callers must check
		/// the result.
		/// </summary>
		internal static SecurityGroup Create(IRGroup securityGroup)
		{
			if (securityGroup == null) { return null; }

			return new SecurityGroup(securityGroup);
		}

		internal static SecurityGroup Create(StreamReaderHelper reader)
		{
			if (reader == null) { return null; }

			return new SecurityGroup(reader);
		}
		#endregion

		#region Internal Properties
		/// <summary>
		/// Null for a group built from a stream, since ProxyHelper has no COM object; only
		/// COM-backed groups expose one here.
		/// </summary>
		internal IRGroup IRGroup
		{
			get
			{
				return m_helper.IRGroup;
			}
		}
		#endregion

		#region Public Properties
		public Id Id
		{
			get
			{
				return m_helper.Id;
			}
		}

		public string Name
		{
			get
			{
				return m_helper.Name;
			}
		}

		public string DisplayName
		{
			get
			{
				return m_helper.DisplayName;
			}
		}

		public string Description
		{
			get
			{
				return m_helper.Description;
			}
		}
		#endregion

		private interface IHelper
		{
			IRGroup IRGroup { get; }

			Id Id { get; }

			string Name { get; }

			string DisplayName { get; }

			string Description { get; }
		}

		/// <summary>
		/// Nothing is cached: every property read goes to the COM object again, and any
		/// COMException is turned into the engine's own exception type through
		/// COMExceptionConverter.
		/// </summary>
		private class SystemHelper : IHelper
		{
			//+= Declaration =======================================================================
			private IRGroup m_group;

			#region Constructors
			internal SystemHelper(IRGroup group)
			{
				m_group = group;
			}
			#endregion

			#region IHelper Members
			public IRGroup IRGroup
			{
				get
				{
					return m_group;
				}
			}

			public Id Id
			{
				get
				{
					try
					{
						return Id.Create(m_group.Id, false);
					}
					catch (COMException e)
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
						return m_group.Name;
					}
					catch (COMException e)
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
						return m_group.DisplayName;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string Description
			{
				get
				{
					try
					{
						return m_group.Description;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}
			#endregion
		}

		private class ProxyHelper : IHelper
		{
			//+= Declaration =======================================================================
			private Id m_id;
			private string m_name;
			private string m_displayName;
			private string m_description;

			#region Constructors
			/// <summary>
			/// The reads must follow the writer's layout exactly: Id.IdLength bytes for the Id,
			/// then name, display name and description as three strings. Reading in another order
			/// or skipping one leaves the shared reader misplaced for whatever is read after this
			/// group.
			/// </summary>
			internal ProxyHelper(StreamReaderHelper reader)
			{
				m_id = Id.Create(reader.ReadBytes(Id.IdLength));
				m_name = reader.ReadAsCRString();
				m_displayName = reader.ReadAsCRString();
				m_description = reader.ReadAsCRString();
			}
			#endregion

			#region IHelper Members
			public IRGroup IRGroup
			{
				get { return null; }
			}

			public Id Id
			{
				get { return m_id; }
			}

			public string Name
			{
				get { return m_name; }
			}

			public string DisplayName
			{
				get { return m_displayName; }
			}

			public string Description
			{
				get { return m_description; }
			}
			#endregion
		}
	}
}
