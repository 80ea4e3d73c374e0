/*
 * Immutable description of one server-task method parameter: its name, display name, type name,
 * and input and output flags, set once by an internal constructor. Serialization writes and
 * requires format version 1 exactly, with one entry per property.
 */
using System;
using System.Runtime.Serialization;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	[Serializable]
	public sealed class ParameterInformation : ISerializable
	{
		ParameterInformation()
		{
		}

		/// <summary>
		/// The private setters mean these values cannot change after construction or
		/// deserialization.
		/// </summary>
		internal ParameterInformation(string name, string displayName, string parameterTypeName, bool isInput, bool isOutput)
		{
			this.Name = name;
			this.DisplayName = displayName;
			this.ParameterTypeName = parameterTypeName;
			this.IsInput = isInput;
			this.IsOutput = isOutput;
		}

		#region ISerializable Members

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			info.AddValue("Version", SerializationVersion);
			info.AddValue("Name", this.Name);
			info.AddValue("DisplayName", this.DisplayName);
			info.AddValue("ParameterTypeName", this.ParameterTypeName);
			info.AddValue("IsInput", this.IsInput);
			info.AddValue("IsOutput", this.IsOutput);
		}

		#endregion

		#region Serialization Constructor

		ParameterInformation(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new System.ArgumentNullException("info");
			// Any version other than 1 throws SerializationException, so adding fields means
			// changing this check as well as SerializationVersion.
			int version = info.GetInt32("Version");
			if (version != SerializationVersion)
				throw new SerializationException(CoreResource.SerializationVersionMismatch);
			this.Name = info.GetString("Name");
			this.DisplayName = info.GetString("DisplayName");
			this.ParameterTypeName = info.GetString("ParameterTypeName");
			this.IsInput = info.GetBoolean("IsInput");
			this.IsOutput = info.GetBoolean("IsOutput");
		}

		#endregion

		const int SerializationVersion = 1;

		public string Name { get; private set; }

		public string DisplayName { get; private set; }

		public string ParameterTypeName { get; private set; }

		public bool IsInput { get; private set; }

		public bool IsOutput { get; private set; }
	}
}
