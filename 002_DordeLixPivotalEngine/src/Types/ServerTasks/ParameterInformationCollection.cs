/*
 * Ordered list of ParameterInformation, filled through the internal Add and read by count, index,
 * name or enumeration. Serialization matches MethodInformationCollection: every parameter is
 * written in turn into one memory stream, and that stream is stored as a byte array with a count.
 * Reading requires version 1 exactly, and a nested binder accepts only ParameterInformation.
 * MethodInformation serializes an instance of this class, so the same byte-array layout is nested
 * inside each method's data.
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
	public sealed class ParameterInformationCollection : IEnumerable<ParameterInformation>, IEnumerable, ISerializable
	{
		internal ParameterInformationCollection()
		{
			m_parameters = new List<ParameterInformation>();
		}

		/// <summary>
		/// Duplicates are not rejected; a later parameter with the same name cannot be reached
		/// through the name indexer.
		/// </summary>
		internal void Add(ParameterInformation parameter)
		{
			m_parameters.Add(parameter);
		}

		public int Count
		{
			get
			{
				return m_parameters.Count;
			}
		}

		public ParameterInformation this[int index]
		{
			get
			{
				return m_parameters[index];
			}
		}

		/// <summary>
		/// Linear scan with ordinal, case-sensitive string equality that returns the first match. A
		/// missing name throws KeyNotFoundException instead of returning null, and a null name
		/// matches a parameter whose Name is null.
		/// </summary>
		public ParameterInformation this[string name]
		{
			get
			{
				foreach (ParameterInformation parameter in m_parameters)
				{
					if (parameter.Name == name)
						return parameter;
				}
				throw new KeyNotFoundException();
			}
		}

		#region IEnumerable<ParameterInformation> Members

		public IEnumerator<ParameterInformation> GetEnumerator()
		{
			return m_parameters.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_parameters.GetEnumerator();
		}

		#endregion

		#region ISerializable Members

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			info.AddValue("Version", SerializationVersion);
			info.AddValue("ParameterCount", m_parameters.Count);
			// With zero parameters no Parameters entry is written, and only ParameterCount 0 is
			// stored.
			if (m_parameters.Count > 0)
			{
				BinaryFormatter formatter = new BinaryFormatter();
				using (MemoryStream stream = new MemoryStream())
				{
					foreach (ParameterInformation parameter in m_parameters)
						formatter.Serialize(stream, parameter);
					info.AddValue("Parameters", stream.ToArray());
				}
			}
		}

		/// <summary>
		/// Version, count and byte array are read back in that order. For example, ParameterCount 2
		/// causes two Deserialize calls on the one stream, restoring the original order.
		/// </summary>
		ParameterInformationCollection(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			int version = info.GetInt32("Version");
			if (version != SerializationVersion)
				throw new SerializationException(CoreResource.SerializationVersionMismatch);
			int parameterCount = info.GetInt32("ParameterCount");
			m_parameters = new List<ParameterInformation>(parameterCount);
			// Skipping the GetValue call when the count is zero is needed, since an empty
			// collection has no Parameters entry to read.
			if (parameterCount > 0)
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new ParameterInformationBinder();
				using (MemoryStream stream = new MemoryStream((byte[])info.GetValue("Parameters", typeof(byte[]))))
				{
					for (int i = 0; i < parameterCount; ++i)
					{
						ParameterInformation parameter = (ParameterInformation)formatter.Deserialize(stream);
						m_parameters.Add(parameter);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Only the ParameterInformation full name binds, whatever assembly name is given; any
		/// other type in the stream throws SerializationException naming that type.
		/// </summary>
		sealed class ParameterInformationBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(ParameterInformation).FullName)
					return typeof(ParameterInformation);
				throw new SerializationException(typeName);
			}
		}

		const int SerializationVersion = 1;

		List<ParameterInformation> m_parameters;
	}
}
