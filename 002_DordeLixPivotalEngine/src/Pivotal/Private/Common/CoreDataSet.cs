/*
 * Wraps a set of ADO recordsets as a DataSet whose tables are CoreDataTable instances, one per
 * recordset, and turns them back into an array of recordsets in the same table order. It also
 * keeps a first-in, first-out queue of column-change events. Tables add to it through
 * EnqueueEvent, CallPendingEventHandlers later replays each entry on the table that queued it, and
 * ClearEvents drops entries without replaying them. Resync and FormulaResync pass the call on to
 * every table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.Serialization;

namespace Pivotal.Private.Common
{
	[Serializable()]
	internal class CoreDataSet : DataSet, ISerializable
	{
		/// <summary>
		/// Pairs each deferred event with the table that queued it, so replay calls that table's
		/// handlers, in arrival order.
		/// </summary>
		private readonly Queue<KeyValuePair<CoreDataTable, DataColumnChangeEventArgs>> m_pendingColumnChangedEvents = new Queue<KeyValuePair<CoreDataTable, DataColumnChangeEventArgs>>();

		#region Construction

		internal CoreDataSet() {}

		/// <summary>
		/// recordsets must be an object array of Recordset objects, and tableNames is read by the
		/// same index, so it needs at least as many entries. Each pair's Key and Value are passed
		/// to the CoreDataTable constructor.
		/// </summary>
		internal CoreDataSet(object recordsets, IList<KeyValuePair<string, string>> tableNames)
		{
			if (recordsets == null)
			{
				throw new ArgumentNullException("recordsets");
			}
			if (tableNames == null)
			{
				throw new ArgumentNullException("tableNames");
			}

			try
			{
				Locale = CultureInfo.InvariantCulture;
				object[] rsArray = (object[]) recordsets;
				for (int i = 0; i < rsArray.Length; i++)
				{
					Pivotal.Interop.ADODBLib.Recordset convertedRecordset = (Pivotal.Interop.ADODBLib.Recordset) rsArray[i];
					var tableName = tableNames[i];
					var coreTable = new CoreDataTable(convertedRecordset, tableName.Key, tableName.Value);
					Tables.Add(coreTable);
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}

		#endregion

		/// <summary>
		/// Every table must be a CoreDataTable, and the array keeps table order, which mirrors the
		/// order in which the constructor added the recordsets.
		/// </summary>
		internal object ToRecordsets()
		{
			try
			{
				object[] recordsetArray = new object[Tables.Count];
				for (int i = 0; i < Tables.Count; i++)
				{
					var coreDataTable = (CoreDataTable) Tables[i];
					recordsetArray[i] = coreDataTable.Recordset;
				}
				return recordsetArray;
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}

		internal void FormulaResync()
		{
			foreach (CoreDataTable coreDataTable in Tables)
			{
				coreDataTable.FormulaResyncHelper();
			}
		}

		internal void Resync()
		{
			foreach (CoreDataTable coreDataTable in Tables)
			{
				coreDataTable.Resync();
			}
		}

		internal void EnqueueEvent(CoreDataTable table, DataColumnChangeEventArgs e)
		{
			m_pendingColumnChangedEvents.Enqueue(new KeyValuePair<CoreDataTable, DataColumnChangeEventArgs>(table, e));
		}

		internal void ClearEvents()
		{
			m_pendingColumnChangedEvents.Clear();
		}

		/// <summary>
		/// The loop checks Count again on each pass, so events that a handler queues during replay
		/// also run before it returns, and the queue is empty afterwards.
		/// </summary>
		internal void CallPendingEventHandlers()
		{
			while (m_pendingColumnChangedEvents.Count > 0)
			{
				var e = m_pendingColumnChangedEvents.Dequeue();
				e.Key.CallEventHandlers(e.Value);
			}
		}

		#region IDisposable Members

		/// <summary>
		/// The tables are disposed before base cleanup runs, and the finally block makes sure
		/// base.Dispose runs even if a table throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// dispose the tables first
					foreach (DataTable dataTable in Tables)
					{
						dataTable.Dispose();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#endregion

		/// <summary>
		/// COM deserialization requires an implementation of ISerializable, 
		///	but DataSet has implemented it with parameterless constructor.
		///	That causes issues in COM so we need to proxy its implementation.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// Marks the serialized data as a plain DataSet, so deserializing creates a DataSet
			// rather than this type.
			info.SetType(typeof(DataSet));
			base.GetObjectData(info, context);
		}
	}
}
