/*
 * Read-only collection of system mail merges that works in one of two modes, picked by the factory
 * overload used. With a COM letter-expresses object, every count, lookup and enumeration goes
 * straight to that object, and each result is wrapped as a SystemMailMerge when it is read. With a
 * stream reader and user profile, all entries are read once when the collection is built and kept
 * in memory, keyed by position, name and Id. The public members only forward to the chosen private
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

using Pivotal.Interop.Com;
using Pivotal.Core;
using Pivotal.Private.Core;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	public class SystemMailMergeCollection : IEnumerable<SystemMailMerge>
	{
		/// <summary>
		/// Set once by the constructor in use and never replaced; every public member goes through
		/// it.
		/// </summary>
		private IHelper m_helper;

		private SystemMailMergeCollection()
		{
		}

		private SystemMailMergeCollection(IRLetterExpresses letterExpresses)
		{
			m_helper = new SystemHelper(letterExpresses);
		}

		private SystemMailMergeCollection(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}

		/// <summary>
		/// Returns null instead of throwing when the COM object is missing, so callers must check
		/// the result.
		/// </summary>
		internal static SystemMailMergeCollection Create(IRLetterExpresses letterExpresses)
		{
			if(letterExpresses == null)
			{
				return null;
			}
			return new SystemMailMergeCollection(letterExpresses);
		}

		/// <summary>
		/// Returns null if either argument is null; otherwise the whole collection is read from the
		/// stream straight away.
		/// </summary>
		internal static SystemMailMergeCollection Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if(reader == null || userProfile == null)
			{
				return null;
			}
			return new SystemMailMergeCollection(reader, userProfile);
		}

		/// <summary>
		/// Gives null for a collection built from a stream, because there is no COM object behind
		/// it then.
		/// </summary>
		internal IRLetterExpresses IRLetterExpresses
		{
			get
			{
				return m_helper.IRLetterExpresses;
			}
		}


		#region IEnumerable<MailMerge> Members

		public int Count
		{
			get
			{
				return m_helper.Count;
			}
		}

		public SystemMailMerge this[int index]
		{
			get
			{
				return m_helper[index];
			}
		}

		public SystemMailMerge this[Id id]
		{
			get
			{
				return m_helper[id];
			}
		}

		public SystemMailMerge this[string name]
		{
			get
			{
				return m_helper[name];
			}
		}

		public IEnumerator<SystemMailMerge> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion

		#region SystemHelper

		/// <summary>
		/// Keeps no copies of its own, so each count, lookup or enumeration reflects the COM
		/// collection as it is at the time of the call.
		/// </summary>
		private class SystemHelper : IHelper
		{
			private IRLetterExpresses m_letterExpresses;

			internal SystemHelper(IRLetterExpresses letterExpresses)
			{
				m_letterExpresses = letterExpresses;
			}

			public IRLetterExpresses IRLetterExpresses
			{
				get { return m_letterExpresses; }
			}

			public int Count
			{
				get
				{
					try
					{
						return m_letterExpresses.Count;
					}
					catch(COMException ex)
					{
						// A COM failure is not passed on as is; the exception that
						// COMExceptionConverter.Convert returns is thrown instead.
						throw COMExceptionConverter.Convert(ex);
					}

				}
			}

			public SystemMailMerge this[int index]
			{
				get
				{
					try
					{
						return SystemMailMerge.Create(m_letterExpresses[index]);
					}
					catch(COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}

				}
			}

			public SystemMailMerge this[Id id]
			{
				get
				{
					// Checked before the call, because the Id must be turned into a byte array to
					// index the COM collection.
					if(id == null)
					{
						throw new ArgumentNullException("id");
					}
					try
					{
						return SystemMailMerge.Create(m_letterExpresses[id.ToByteArray()]);
					}
					catch(COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public SystemMailMerge this[string name]
			{
				get
				{
					// A name that has the form of an Id hex string is refused, which keeps lookups
					// by name apart from lookups by Id.
					if(Id.IsIdHexString(name))
					{
						throw new ArgumentException(CoreResource.NameMustBeName, "name");
					}
					try
					{
						return SystemMailMerge.Create(m_letterExpresses[name]);
					}
					catch(COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}

			public IEnumerator<SystemMailMerge> GetEnumerator()
			{
				try
				{
					// Only a wrapper is built here: each COM item is passed to
					// SystemMailMerge.Create as the enumeration reaches it.
					return new GenericWrapperEnumerator<SystemMailMerge, IRLetterExpress>(SystemMailMerge.Create, m_letterExpresses.GetEnumerator());
				}
				catch(COMException ex)
				{
					throw COMExceptionConverter.Convert(ex);
				}
			}
		}

		#endregion

		#region Proxy

		private class ProxyHelper : IHelper
		{
			private PivotalCollection<SystemMailMerge> m_mailMerges;

			/// <summary>
			/// The stream must hold an item count followed by that many serialized mail merges, and
			/// all of them are read in that order.
			/// </summary>
			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				int count = reader.ReadInt();
				m_mailMerges = new PivotalCollection<SystemMailMerge>(count);
				for(int i=0; i<count; i++)
				{
					SystemMailMerge mailMerge = SystemMailMerge.Create(reader, userProfile);
					// Each entry is stored under both its Name and its Id, so the name and Id
					// indexers can find it later.
					m_mailMerges.Add(mailMerge, mailMerge.Name, mailMerge.Id);
				}
			}

			public IRLetterExpresses IRLetterExpresses
			{
				get { return null; }
			}

			public int Count
			{
				get
				{
					return m_mailMerges.Count;
				}
			}

			public SystemMailMerge this[int index]
			{
				get
				{
					return m_mailMerges[index];
				}
			}

			public SystemMailMerge this[Id id]
			{
				get
				{
					return m_mailMerges[id];
				}
			}

			public SystemMailMerge this[string name]
			{
				get
				{
					return m_mailMerges[name];
				}
			}

			public IEnumerator<SystemMailMerge> GetEnumerator()
			{
				return m_mailMerges.GetEnumerator();
			}
		}

		#endregion

		#region IHelper

		/// <summary>
		/// The set of operations that both the COM mode and the stream mode must provide.
		/// </summary>
		private interface IHelper
		{
			IRLetterExpresses IRLetterExpresses { get; }

			int Count { get; }
			SystemMailMerge this[int index] { get; }
			SystemMailMerge this[Id id] { get; }
			SystemMailMerge this[string name] { get; }
			IEnumerator<SystemMailMerge> GetEnumerator();
		}

		#endregion

	}
}
