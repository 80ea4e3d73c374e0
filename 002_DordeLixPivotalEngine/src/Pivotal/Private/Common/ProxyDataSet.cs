using System;
using System.Data;
using System.Runtime.Serialization;

namespace Pivotal.Private.Common
{
	#region ProxyDataSet
	/// <summary>
	/// This class defines the derived class of DataSet which overrides the serialization
	/// contract to serialize/deserialize DataSet objects.
	/// </summary>
	[Serializable()]
	internal class ProxyDataSet : DataSet, ISerializable
	{
		#region Constructors and Statics

		internal ProxyDataSet()
			: base()
		{
		}

		#endregion

		#region ISerializable Methods

		/// <summary>
		/// Serializes as a plain DataSet, so deserializing does not require ProxyDataSet.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			info.SetType(typeof(DataSet));
			base.GetObjectData(info, context);
		}

		#endregion
	}
	#endregion ProxyDataSet
}
