/*
 * Exposes a user's mail merges as a collection that can be indexed by position, Id or name and can
 * be enumerated. Each public member forwards to a helper chosen when the collection is created.
 * One helper wraps a COM letter-express collection and converts COM errors. The other holds merges
 * read once from a server stream. In the COM case every access builds a fresh UserMailMerge
 * wrapper, while the stream case returns the stored instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;
using Pivotal.Private.Common;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	public class UserMailMergeCollection : IEnumerable<UserMailMerge>
	{
		IHelper m_helper;

		private UserMailMergeCollection()
		{
		}

		private UserMailMergeCollection(IRLetterExpresses letterExpresses)
		{
			m_helper = new SystemHelper(letterExpresses);
		}

		private UserMailMergeCollection(StreamReaderHelper reader, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(reader, userProfile);
		}

		internal static UserMailMergeCollection Create(IRLetterExpresses letterExpresses)
		{
			if (letterExpresses == null)
			{
				return null;
			}

			return new UserMailMergeCollection(letterExpresses);
		}

		internal static UserMailMergeCollection Create(StreamReaderHelper reader, UserProfile userProfile)
		{
			if (reader == null || userProfile == null)
			{
				return null;
			}

			return new UserMailMergeCollection(reader, userProfile);
		}

		/// <summary>
		/// Null when the collection was loaded from a stream.
		/// </summary>
		internal IRLetterExpresses IRLetterExpresses
		{
			get
			{
				return m_helper.IRLetterExpresses;
			}
		}

		public int Count
		{
			get
			{
				return m_helper.Count;
			}
		}

		public UserMailMerge this[int index]
		{
			get
			{
				return m_helper[index];
			}
		}

		public UserMailMerge this[Id id]
		{
			get
			{
				return m_helper[id];
			}
		}

		public UserMailMerge this[string name]
		{
			get
			{
				return m_helper[name];
			}
		}

		#region IEnumerable<UserMailMerge>

		public IEnumerator<UserMailMerge> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion

		#region IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		#endregion

		interface IHelper
		{
			IRLetterExpresses IRLetterExpresses { get; }
			int Count { get; }
			UserMailMerge this[int index] { get; }
			UserMailMerge this[Id id] { get; }
			UserMailMerge this[string name] { get; }
			IEnumerator<UserMailMerge> GetEnumerator();
		}

		/// <summary>
		/// Every indexer and the enumerator wrap the COM item with UserMailMerge.Create, so two
		/// lookups of the same merge give two separate objects with separate edit state.
		/// </summary>
		class SystemHelper : IHelper
		{
			IRLetterExpresses m_letterExpresses;

			internal SystemHelper(IRLetterExpresses letterExpresses)
			{
				m_letterExpresses = letterExpresses;
			}

			public IRLetterExpresses IRLetterExpresses
			{
				get
				{
					return m_letterExpresses;
				}
			}

			public int Count
			{
				get
				{
					try
					{
						return m_letterExpresses.Count;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public UserMailMerge this[int index]
			{
				get
				{
					try
					{
						return UserMailMerge.Create(m_letterExpresses[index]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public UserMailMerge this[Id id]
			{
				get
				{
					// Null is rejected before the COM lookup, which takes the id as bytes.
					if (id == null)
					{
						throw new ArgumentNullException("id");
					}

					try
					{
						return UserMailMerge.Create(m_letterExpresses[id.ToByteArray()]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public UserMailMerge this[string name]
			{
				get
				{
					// A name that passes Id.IsIdHexString is refused with ArgumentException; ids
					// must go through the Id indexer.
					if (Id.IsIdHexString(name))
					{
						throw new ArgumentException(CoreResource.NameMustBeName, "name");
					}

					try
					{
						return UserMailMerge.Create(m_letterExpresses[name]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public IEnumerator<UserMailMerge> GetEnumerator()
			{
				try
				{
					// The COM enumerator is wrapped with UserMailMerge.Create as the converter for
					// its items.
					return new GenericWrapperEnumerator<UserMailMerge, IRLetterExpress>(UserMailMerge.Create, m_letterExpresses.GetEnumerator());
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		class ProxyHelper : IHelper
		{
			PivotalCollection<UserMailMerge> m_mailMerges;

			/// <summary>
			/// The stream holds an item count followed by that many merges in order; a count of 2
			/// means two UserMailMerge.Create calls on the same reader. Each merge is indexed by
			/// its name and Id.
			/// </summary>
			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
			{
				int count = reader.ReadInt();
				m_mailMerges = new PivotalCollection<UserMailMerge>(count);
				for (int i = 0; i < count; ++i)
				{
					UserMailMerge userMailMerge = UserMailMerge.Create(reader, userProfile);
					m_mailMerges.Add(userMailMerge, userMailMerge.Name, userMailMerge.Id);
				}
			}

			public IRLetterExpresses IRLetterExpresses
			{
				get
				{
					// This mode has no COM collection.
					return null;
				}
			}

			public int Count
			{
				get
				{
					return m_mailMerges.Count;
				}
			}

			public UserMailMerge this[int index]
			{
				get
				{
					return m_mailMerges[index];
				}
			}

			public UserMailMerge this[Id id]
			{
				get
				{
					return m_mailMerges[id];
				}
			}

			public UserMailMerge this[string name]
			{
				get
				{
					return m_mailMerges[name];
				}
			}

			public IEnumerator<UserMailMerge> GetEnumerator()
			{
				return m_mailMerges.GetEnumerator();
			}
		}
	}
}
