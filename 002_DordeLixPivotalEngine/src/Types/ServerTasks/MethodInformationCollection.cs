/*
 * Ordered, read-only-to-outsiders list of MethodInformation, filled through the internal Add and
 * exposed by count, index and enumeration. For serialization, every method is written in turn into
 * one memory stream, and that stream is stored as a single byte array next to a count. Reading
 * reverses this, requires format version 1 exactly, and uses a private SerializationBinder that
 * accepts only the two expected type names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	[Serializable]
	public sealed class MethodInformationCollection : IEnumerable<MethodInformation>, IEnumerable, ISerializable
	{
		internal MethodInformationCollection()
		{
			m_methods = new List<MethodInformation>();
		}

		/// <summary>
		/// No checks are made, so null or duplicate entries are stored as given.
		/// </summary>
		internal void Add(MethodInformation method)
		{
			m_methods.Add(method);
		}

		public int Count
		{
			get
			{
				return m_methods.Count;
			}
		}

		/// <summary>
		/// Zero-based; an index out of range throws ArgumentOutOfRangeException from the list.
		/// </summary>
		public MethodInformation this[int index]
		{
			get
			{
				return m_methods[index];
			}
		}

		#region IEnumerable<MethodInformation> Members

		public IEnumerator<MethodInformation> GetEnumerator()
		{
			return m_methods.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_methods.GetEnumerator();
		}

		#endregion

		#region ISerializable Members

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			// For example, three methods give MethodCount 3 and one Methods byte array holding
			// three graphs one after another. An empty collection writes no Methods entry at all.
			info.AddValue("Version", SerializationVersion);
			info.AddValue("MethodCount", m_methods.Count);
			if (m_methods.Count > 0)
			{
				BinaryFormatter formatter = new BinaryFormatter();
				using (MemoryStream stream = new MemoryStream())
				{
					foreach (MethodInformation method in m_methods)
						formatter.Serialize(stream, method);
					info.AddValue("Methods", stream.ToArray());
				}
			}
		}

		MethodInformationCollection(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			int version = info.GetInt32("Version");
			if (version != SerializationVersion)
				throw new SerializationException(CoreResource.SerializationVersionMismatch);
			int methodCount = info.GetInt32("MethodCount");
			m_methods = new List<MethodInformation>(methodCount);
			// The count guard is required: for an empty collection no Methods entry exists, and
			// GetValue would throw on the missing name.
			if (methodCount > 0)
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new MethodInformationBinder();
				using (MemoryStream stream = new MemoryStream((byte[])info.GetValue("Methods", typeof(byte[]))))
				{
					// Reads exactly methodCount graphs, in the order they were written, from the
					// same stream.
					for (int i = 0; i < methodCount; ++i)
					{
						MethodInformation method = (MethodInformation)formatter.Deserialize(stream);
						m_methods.Add(method);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Binds by full type name only and ignores the assembly name. ParameterInformation does
		/// not appear here because ParameterInformationCollection stores its items as its own byte
		/// array, and any other type name throws SerializationException with that name.
		/// </summary>
		sealed class MethodInformationBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(MethodInformation).FullName)
					return typeof(MethodInformation);
				if (typeName == typeof(ParameterInformationCollection).FullName)
					return typeof(ParameterInformationCollection);
				throw new SerializationException(typeName);
			}
		}

		const int SerializationVersion = 1;

		List<MethodInformation> m_methods;
	}
}
