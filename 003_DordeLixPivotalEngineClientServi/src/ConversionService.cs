using System;
using System.Data;
using System.Text;

using Microsoft.Practices.CompositeUI;
using log4net;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Logging;
using Newtonsoft.Json;
using DordeLix.Pivotal.Engine.Server;

using App_Services = DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using Engine_Types = DordeLix.Pivotal.Engine.Types;


namespace DordeLix.Pivotal.Engine.Client.Services.Conversion
{
	/// <summary>
	/// Converts between DataSet, RecordSet, and various serialized forms.  Inspite
	/// of its name, it does not convert DataTemplate and RecordTemplate objects.
	/// </summary>
	[Service(typeof(App_Services.IConversionService))]
	public class ConversionService : IConversionService
	{

		public ConversionService()
		{
		}

		/// <summary>
		/// Indicates that this implementation has not yet been developed.
		/// </summary>
		/// <param name="dataSet">An ADO.NET DataSet.</param>
		public void ResynchronizeDataSetToRecordSet(DataSet dataSet)
		{
			throw new Exception("Not Implemented");
		}

		/// <summary>
		/// Converts a DataSet object to a RecordSets object.
		/// </summary>
		/// <param name="dataSet">An ADO.NET DataSet.</param>
		/// <returns>A DataSet and its extended properties.</returns>
		public Object DataSetToRecordSets(DataSet dataSet)
		{
			// We're not yet setup to convert RecordSets to DataSet yet.
			return null;
		}

		/// <summary>
		/// Converts a DataTable object to a RecordSet object.
		/// </summary>
		/// <param name="dataTable">An ADO.NET DataTale.</param>
		/// <returns>A DataTable and its extended properties.</returns>
		public Object DataTableToRecordSet(DataTable dataTable)
		{
			// We're not yet setup to convert recordsets to Datatables yet.
			return null;
		}

		/// <summary>
		/// Converts a Data Template and Record Sets object to a DataSet.
		/// </summary>
		/// <param name="dataTemplate">A navigation route to a record.</param>
		/// <param name="recordSets">An array of serilaized Record object(s).</param>
		/// <returns>ADO.NET DataSet.</returns>
		public DataSet RecordSetsToDataSet(Engine_Types.DataTemplates.DataTemplate dataTemplate,
			object recordSets)
		{
			// We're not yet setup to convert recordsets to DataSet yet.
			return null;
		}

		/// <summary>
		/// Converts a ParameterList object to an object.
		/// </summary>
		/// <param name="parameterList">A ParameterList object.</param>
		/// <returns>An object.</returns>
		public object ParameterListToObject(Engine_Types.ServerTasks.ParameterList parameterList)
		{
			// We're not yet setup to convert ParameterList to an object yet.
			return null;
		}

		/// <summary>
		/// Converts an object to a parameter list object.
		/// </summary>
		/// <param name="o">Any serializable object.</param>
		/// <returns>A ParameterList object.</returns>
		public Engine_Types.ServerTasks.ParameterList ObjectToParameterList(object o)
		{
			// parameter list takes any object
			return new Engine_Types.ServerTasks.ParameterList(o);
		}

		/// <summary>
		/// Converts serializable objects to a string representation in JSON format.
		/// </summary>
		/// <param name="value">A serializable object</param>
		/// <returns>A base64 encoded string representation in JSON format.</returns>
		public string ObjectToBinaryStringRep(object value)
		{
			if (value == null)
			{
				return null;
			}
			try
			{
				var settings = new JsonSerializerSettings
				{
					TypeNameHandling = TypeNameHandling.Auto,
					Formatting = Formatting.None
				};
				
				// Declared as object so the root gets its $type too and reads back as its own type.
				string jsonString = JsonConvert.SerializeObject(value, typeof(object), settings);
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
			}
			catch (Exception e)
			{
				_log.Warn("Failed to serialize object to JSON", e);
				throw;
			}
		}

		/// <summary>
		/// Converts string back to a serializable object, from a JSON format string representation.
		/// </summary>
		/// <param name="value">A base64 encoded string representation in JSON format.</param>
		/// <returns>A serializable object</returns>
		public object BinaryStringRepToObject(string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return null;
			}
			try
			{
				byte[] jsonBytes = Convert.FromBase64String(value);
				string jsonString = Encoding.UTF8.GetString(jsonBytes);
				
				var settings = new JsonSerializerSettings
				{
					TypeNameHandling = TypeNameHandling.Auto,
					Binder = SafeSerializationBinder.Instance
				};
				
				return JsonConvert.DeserializeObject(jsonString, settings);
			}
			catch (Exception e)
			{
				_log.Warn("Failed to deserialize object", e);
				throw;
			}
		}

		#region Private Members

		private static ILog _log = PivotalLogManager.GetLogger(typeof(ConversionService));

		#endregion
	}
}
