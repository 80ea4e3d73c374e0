using System;
using System.Collections.Generic;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;

namespace Pivotal.Private.Common
{
	#region DataDictionary
	/// <summary>
	/// Defines a class which represents Pivotal DataDictionary
	/// </summary>
	internal class DataDictionary : System.Collections.Generic.IEnumerable<DordeLix.Pivotal.Engine.Types.Database.DataType>
	{
		/// <summary>
		/// Private DataDictionary constructor (empty DataDictionary)
		/// </summary>
		private DataDictionary()
		{
		}

		/// <summary>
		/// Constructor for a DataDictionary from a stream reader
		/// </summary>
		internal DataDictionary(Private.Core.StreamReaderHelper reader)
		{
			// A DataType id repeated in the stream makes Dictionary.Add throw.
			int n = reader.ReadInt();
			for (int i = 0; i < n; ++i)
			{
				DordeLix.Pivotal.Engine.Types.Database.DataType type = DordeLix.Pivotal.Engine.Types.Database.DataType.Create(reader);
				m_dataTypes.Add(type.Id, type);
			}
		}

		/// <summary>
		/// The number of DataTypes in the DataDictionary
		/// </summary>
		internal int Count
		{
			get
			{
				return (m_dataTypes.Count);
			}
		}

		/// <summary>
		/// Indexer on DataDictionary by Id
		/// </summary>
		internal DordeLix.Pivotal.Engine.Types.Database.DataType this[Id index]
		{
			get
			{
				return (m_dataTypes[index]);
			}
		}

		private System.Collections.Generic.Dictionary<Id, DordeLix.Pivotal.Engine.Types.Database.DataType> m_dataTypes = new Dictionary<Id, DordeLix.Pivotal.Engine.Types.Database.DataType>();

		#region IEnumerable<DataType> Members

		public System.Collections.Generic.IEnumerator<DordeLix.Pivotal.Engine.Types.Database.DataType> GetEnumerator()
		{
			return (m_dataTypes.Values.GetEnumerator());
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (m_dataTypes.Values.GetEnumerator());
		}

		#endregion
	}
	#endregion DataDictionary
}
