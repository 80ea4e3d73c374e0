/*
 * Exposes a server task's metadata and a way to create an instance of it, taken from one of two
 * sources chosen at construction: a live script object (SystemHelper) or a record read from a
 * stream (ProxyHelper). Every public member forwards to the single IHelper held in m_helper. The
 * live source computes comments and workflow-compatible methods only when first asked, under a
 * lock. It reads precomputed values from the script when no system session is available; otherwise
 * it reflects over the loaded .NET type and reads the XML documentation file beside its assembly.
 * Resolved types are cached in a static dictionary shared by all instances, and the stream
 * factories must consume records strictly in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Xml;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	/// <summary>
	/// Encapsulates the metadata of a Server Task.
	/// </summary>
	/// <remarks>
	/// Since:  v4.0.0.0
	/// 
	/// This class presents an object-oriented overview of the basic metadata of a Server Task that includes the data
	/// encapsulated by the ServerTaskBasic class and also provides the means to execute the Server Task.
	/// 
	/// To obtain an instance of this class, use the Server.ServerTasks.[] property.
	/// </remarks>
	public class ServerTask
		: IMetadataItem
	{
		//
		// Begin Static members
		//

		//
		//  Private data
		//
		private static ReaderWriterLockSlim s_typesLock = new ReaderWriterLockSlim();
		/// <summary>
		/// Two-level cache: the outer key is the script's private_Path, the inner key its
		/// private_TypeName. It is shared by every ServerTask and guarded by s_typesLock; a null
		/// Type can be stored when the lookup fails.
		/// </summary>
		private static Dictionary<string, Dictionary<string, Type>> s_types = new Dictionary<string, Dictionary<string, Type>>();

		//
		// End Static members
		//

		//
		// Begin Private data access helper classes/interfaces
		//

		private interface IHelper
		{
			/// <summary>
			/// Each accessor of ServerTask delegates here, so both sources must answer every
			/// member; the proxy source answers some with null, empty or an exception.
			/// </summary>
			IPrivate_ServerScript IPrivate_ServerScript { get; }
			bool ShouldTransactExecuteMethod { get; }
			Id Id { get; }
			string Name { get; }
			string DisplayName { get; }
			string Comments { get; }
			MethodInformationCollection WorkflowCompatibleMethods { get; }
			object CreateInstance();
		}

		/// <summary>
		/// Backed by a live script object; any COMException raised while reading it is passed
		/// through COMExceptionConverter.Convert before rethrowing.
		/// </summary>
		private class SystemHelper
			: IHelper
		{
			//
			//  Private data
			//
			private IPrivate_ServerScript m_script = null;
			private ServerTask m_parentClass;
			private string m_comments;
			private MethodInformationCollection m_methodsInfo;
			/// <summary>
			/// Serializes the lazy loading of m_comments and m_methodsInfo so concurrent callers do
			/// not compute them twice.
			/// </summary>
			private object m_lock = new object();

			internal SystemHelper(IRServerScript script, ServerTask parentClass)
			{
				m_script = (IPrivate_ServerScript)script;
				m_parentClass = parentClass;
			}

			#region IHelper Implementation

			public IPrivate_ServerScript IPrivate_ServerScript
			{
				get { return m_script; }
			}

			public bool ShouldTransactExecuteMethod
			{
				get
				{
					try
					{
						return m_script.ExecuteUsesTransaction;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Id Id
			{
				get
				{
					try
					{
						return Id.Create(m_script.ServerScriptId, false);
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
						return m_script.ServerScriptName;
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
						return m_script.private_DisplayName;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public string Comments
			{
				get
				{
					lock (m_lock)
					{
						// While the computed comment stays null (no type, no XML file, or no
						// unique match), the lookup is repeated on every call.
						if (m_comments == null)
						{
							SetComments();
						}
					}
					return m_comments;
				}
			}

			public MethodInformationCollection WorkflowCompatibleMethods
			{
				get
				{
					lock (m_lock)
					{
						// After the first call m_methodsInfo is a collection (possibly empty), so
						// later calls return the same instance without recomputing.
						if (m_methodsInfo == null)
						{
							SetWorkflowCompatibleMethods();
						}
						return m_methodsInfo;
					}
				}
			}

			public object CreateInstance()
			{
				try
				{
					// Instances can only be built when the script has a system-level session; the
					// proxy path ends up in the same exception.
					IRSystem ipSystem = m_script.private_System as IRSystem;
					if (ipSystem == null)
					{
						throw new InvalidOperationException(CoreResource.ServerSideOnly);
					}

					object obj;
					// .NET and workflow tasks are built through reflection so that they can
					// receive a SystemServer; other scripts are created by the script object
					// itself.
					if (m_script.private_IsDotNet || m_script.private_IsWorkflow)
					{
						// The assembly is loaded by its simple name, e.g. a private_Path ending in
						// "Tasks.dll" loads "Tasks" through normal assembly probing;
						// Assembly.CreateInstance returns null when the type name is not found.
						obj = Assembly.Load(Path.GetFileNameWithoutExtension(m_script.private_Path)).CreateInstance(m_script.private_TypeName);

						// ApplicationServerTask is tested first; an object that is neither kind is
						// returned without a system attached.
						ApplicationServerTask appServerTask = obj as ApplicationServerTask;
						if (appServerTask == null)
						{
							DataTemplateServerTask dtServerTask = obj as DataTemplateServerTask;
							if (dtServerTask != null)
							{
								dtServerTask.SetSystem(Server.SystemServer.Create(ipSystem));
							}
						}
						else
						{
							appServerTask.SetSystem(Server.SystemServer.Create(ipSystem));
						}
					}
					else
					{
						obj = m_script.CreateInstance();
					}

					return obj;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			#endregion

			#region Private helper methods

			private void SetComments()
			{
				try
				{
					// When the metadata is obtained from behind a proxy the user session
					// will not represent a system level session.
					IRSystem ipSystem = m_script.private_System as IRSystem;
					// A null system means the metadata came from a non-system session, so the
					// documentation text already stored on the script is used.
					if (ipSystem == null)
					{
						m_comments = GetComments();
					}
					else
					{
						Type type = m_parentClass.GetServerTaskType();
						// GetServerTaskType returns null for scripts that are neither .NET nor
						// workflow, leaving m_comments null.
						if (type != null)
						{
							Server.SystemServer systemServer = Server.SystemServer.Create(ipSystem);
							m_comments = GetComments(systemServer, type);
						}
					}
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			private string GetComments()
			{
				return m_script.private_DocumentationComments as string;
			}

			private static string GetComments(Server.SystemServer systemServer, Type type)
			{
				XmlDocument xd = GetXmlComments(systemServer, type);
				return GetClassComments(systemServer, type, xd);
			}

			private void SetWorkflowCompatibleMethods()
			{
				try
				{
					// When the metadata is obtained from behind a proxy the user session
					// will not represent a system level session.
					IRSystem ipSystem = m_script.private_System as IRSystem;
					if (ipSystem == null)
					{
						// Same split as SetComments: without a system session the precomputed list
						// stored on the script is deserialized.
						m_methodsInfo = GetWorkflowCompatibleMethods();
					}
					else
					{
						MethodInformationCollection methodsInfo = new MethodInformationCollection();
						Type type = m_parentClass.GetServerTaskType();
						if (type != null)
						{
							Server.SystemServer systemServer = Server.SystemServer.Create(ipSystem);
							if (type.IsSubclassOf(typeof(DataTemplateServerTask)) || type.IsSubclassOf(typeof(ApplicationServerTask))) //have to restict to just application and datatemplate tasks as class creation for System type tasks will mess with the transaction.
							{
								GetWorkflowCompatibleMethods(systemServer, type, methodsInfo);
							}
						}
						// Assigned even when no methods qualify, so non-.NET tasks and other task
						// types yield an empty collection rather than null.
						m_methodsInfo = methodsInfo;
					}
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}

			private MethodInformationCollection GetWorkflowCompatibleMethods()
			{
				MethodInformationCollection methodsInfo;
				// The script holds the method list as BinaryFormatter bytes; a missing value
				// becomes an empty collection.
				byte[] bytes = m_script.private_WorkflowCompatibleMethods as byte[];
				if (bytes != null)
				{
					using (MemoryStream stream = new MemoryStream(bytes))
					{
						BinaryFormatter bf = new BinaryFormatter();
						methodsInfo = (MethodInformationCollection) bf.Deserialize(stream);
					}
				}
				else
				{
					methodsInfo = new MethodInformationCollection(); // Return an empty Collection
				}
				return methodsInfo;
			}

			private static void GetWorkflowCompatibleMethods(Server.SystemServer systemServer, Type type, MethodInformationCollection methodsInfo)
			{
				// Look at all of the methods on the object itself - the object has not been derived
				//  from a base interface or class that we can count on.
				MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

				XmlDocument xd = GetXmlComments(systemServer, type);

				foreach (MethodInfo method in methods)
				{
					// Look to see if the method has the TaskExecute attribute - required to make it public
					if (Attribute.IsDefined(method, typeof(TaskExecuteAttribute)))
					{
						// Check to see if it's allowable
						if (method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly)
						{
							// Check to see if the return type is a type that's serializable
							if ((method.ReturnType == typeof(void)) || IsWorkflowCompatibleType(method.ReturnType, true))
							{
								// Check to see that all of the parameters have acceptable types
								ParameterInfo[] parameters = method.GetParameters();
								// One unsupported parameter rejects the whole method. Example:
								// Run(string a, out Id b) with an int return qualifies, while
								// Run(long x) is dropped.
								bool workflowCompatible = true;
								ParameterInformationCollection parametersInfo = new ParameterInformationCollection();
								foreach (ParameterInfo parameter in parameters)
								{
									if (IsWorkflowCompatibleType(parameter.ParameterType, false))
									{
										string parameterDisplayName = GetParameterDisplayName(parameter);
										// A ref parameter has IsOut false, so in the last two
										// arguments it is recorded the same way as a by-value
										// parameter; only out parameters flip both flags.
										parametersInfo.Add(new ParameterInformation(parameter.Name, parameterDisplayName, parameter.ParameterType.FullName, parameter.IsOut == false, parameter.IsOut));
									}
									else
									{
										workflowCompatible = false;
										break;
									}
								}

								if (workflowCompatible)
								{
									string displayStringResource;
									string methodDisplayName = GetMethodDisplayName(method, out displayStringResource);
									// The parameter list is needed to build the overload-specific
									// documentation key, so methods that share a name get their
									// own comments.
									string comments = GetMethodComments(systemServer, type, method.Name, parametersInfo, xd);
									methodsInfo.Add(new MethodInformation(method.Name, methodDisplayName, displayStringResource, method.ReturnType.FullName, parametersInfo, comments, systemServer));
								}
							}
						}
					}
				}
			}

			private static XmlDocument GetXmlComments(Server.SystemServer systemServer, Type type)
			{
				// We want the code-base instead of the location - because we don't want to copy the assbmly into
				//  the ASP.NET temporary folder
				Uri uriCodeBase = new Uri(type.Assembly.CodeBase);
				string assemblyFile = Path.GetFileName(uriCodeBase.LocalPath);
				string directory = Path.GetDirectoryName(uriCodeBase.LocalPath);
				string filename = Path.GetFileNameWithoutExtension(assemblyFile) + ".xml";
				string path = Path.Combine(directory, filename);
				XmlDocument xd = null;
				if (File.Exists(path))
				{
					xd = new XmlDocument();
					try
					{
						xd.Load(path);
					}
					catch (XmlException xmlException)
					{
						string errorString = string.Format(CultureInfo.InvariantCulture, CoreResource.ErrorLoadingXmlCommentsFile, path, type.FullName, uriCodeBase.LocalPath, xmlException.ToString());
						systemServer.LogEvent(errorString, EventLogEntryType.Warning, false);
					}
				}
				return xd;
			}

			private static string GetClassComments(Server.SystemServer systemServer, Type type, XmlDocument xmlDocument)
			{
				if (xmlDocument != null)
				{
					// XML comments format
					StringBuilder sb = new StringBuilder();
					// Documentation key for a type, e.g. member[@name='T:Ns.MyTask'].
					sb.AppendFormat("/doc/members/member[@name='T:{0}']", type.FullName);

					// Get the XML comment
					try
					{
						XmlNodeList xnl = xmlDocument.SelectNodes(sb.ToString());
						// Only a single match is accepted; zero or several matches fall through to
						// null.
						if (xnl.Count == 1)
						{
							return xnl[0].InnerXml;
						}
					}
					catch (System.Xml.XPath.XPathException xpathe)
					{
						Uri uriCodeBase = new Uri(type.Assembly.CodeBase);
						string errorString = string.Format(CultureInfo.InvariantCulture, CoreResource.ErrorRetrievingXmlClassComments, sb.ToString(), type.FullName, uriCodeBase.LocalPath, xpathe.ToString());
						systemServer.LogEvent(errorString, EventLogEntryType.Warning, false);
					}
				}

				return null;
			}

			/// <summary>
			/// Builds the documentation key for one overload. Example: Run(string, ref int) on
			/// Ns.MyTask becomes M:Ns.MyTask.Run(System.String,System.Int32@); a parameterless
			/// method gets no parentheses, e.g. M:Ns.MyTask.Run.
			/// </summary>
			private static string GetMethodComments(Server.SystemServer systemServer, Type type, string methodName, ParameterInformationCollection parametersInfo, XmlDocument xmlDocument)
			{
				if (xmlDocument != null)
				{
					// XML comments format
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("/doc/members/member[@name='M:{0}.{1}", type.FullName, methodName);
					if (parametersInfo.Count > 0)
					{
						sb.Append("(");
					}
					foreach (ParameterInformation parameterInfo in parametersInfo)
					{
						// By-ref type names from reflection end in "&", e.g. System.Int32&; the
						// documentation format writes these as System.Int32@.
						if (parameterInfo.ParameterTypeName.EndsWith("&", StringComparison.Ordinal))
						{
							string pType = parameterInfo.ParameterTypeName.Substring(0, parameterInfo.ParameterTypeName.Length - 1);
							sb.AppendFormat("{0}@,", pType);
						}
						else
						{
							sb.AppendFormat("{0},", parameterInfo.ParameterTypeName);
						}
					}
					if (parametersInfo.Count > 0)
					{
						sb.Length -= 1; // Remove the last comma
						sb.Append(")");
					}
					sb.Append("']");

					// Get the XML comment
					try
					{
						XmlNodeList xnl = xmlDocument.SelectNodes(sb.ToString());
						if (xnl.Count == 1)
						{
							return xnl[0].InnerXml;
						}
					}
					catch (System.Xml.XPath.XPathException xpathe)
					{
						Uri uriCodeBase = new Uri(type.Assembly.CodeBase);
						string errorString = string.Format(CultureInfo.InvariantCulture, CoreResource.ErrorRetrievingXmlMethodComments, sb.ToString(), methodName, type.FullName, uriCodeBase.LocalPath, xpathe.ToString());
						systemServer.LogEvent(errorString, EventLogEntryType.Warning, false);
					}
				}
				return null;
			}

			/// <summary>
			/// Returns the attribute's DefaultValue and passes its ResourceName out; both are null
			/// when the method has no FriendlyNameAttribute.
			/// </summary>
			private static string GetMethodDisplayName(MethodInfo method, out string stringName)
			{
				Attribute attribute = Attribute.GetCustomAttribute(method, typeof(FriendlyNameAttribute), false);
				if (attribute != null)
				{
					FriendlyNameAttribute fattribute = (FriendlyNameAttribute) attribute;
					stringName = fattribute.ResourceName;
					return fattribute.DefaultValue;
				}
				stringName = null;
				return null;
			}

			/// <summary>
			/// Only the default text is used for parameters; no resource name is carried.
			/// </summary>
			private static string GetParameterDisplayName(ParameterInfo parameter)
			{
				Attribute attribute = Attribute.GetCustomAttribute(parameter, typeof(FriendlyNameAttribute), false);
				if (attribute != null)
				{
					FriendlyNameAttribute fattribute = (FriendlyNameAttribute) attribute;
					return fattribute.DefaultValue;
				}
				return null;
			}

			/// <summary>
			/// Accepts only the listed full type names. Their by-ref forms (suffix "&amp;") are
			/// valid for ref/out parameters but not for return values, e.g. System.Int32&amp; gives
			/// false when returnType is true. A null FullName matches no case and gives false.
			/// </summary>
			private static bool IsWorkflowCompatibleType(Type type, bool returnType)
			{
				switch (type.FullName)
				{
					case "DordeLix.Pivotal.Engine.Id"  :
					case "System.Boolean"                 :
					case "System.Byte[]"                  :
					case "System.DateTime"                :
					case "System.Double"                  :
					case "System.Int32"                   :
					case "System.String"                  :
					{
						return true;
					}
					case "DordeLix.Pivotal.Engine.Id&" :
					case "System.Boolean&"                :
					case "System.Byte[]&"                 :
					case "System.DateTime&"               :
					case "System.Double&"                 :
					case "System.Int32&"                  :
					case "System.String&"                 :
					{
						return !returnType;
					}
				}

				return false;
			}
			#endregion
		}
		
		/// <summary>
		/// Built from one serialized record. Fields are read in a fixed order: name, an unused
		/// string, the transaction flag, the display name, and, when readExtended, two more
		/// objects. Changing that order misaligns the reader for every later record.
		/// </summary>
		private class ProxyHelper
			: IHelper
		{
			//
			//  Private data
			//
			private Id m_id;
			private string m_name;
			private string m_displayName;
			private bool m_usesTransaction;

			internal ProxyHelper(StreamReaderHelper reader, Id serverTaskId, bool readExtended)
			{
				m_id = serverTaskId;
				m_name = reader.ReadAsCRString();
				reader.ReadAsCRString(); //m_description - no longer used
				m_usesTransaction = reader.ReadBool();
				m_displayName = reader.ReadAsCRString();

				if (readExtended)
				{
					reader.ReadAsObject(); //Path - no longer needed by ServerTask proxy
					reader.ReadAsObject(); //TypeName 
				}
			}

			#region IHelper Implementation

			public IPrivate_ServerScript IPrivate_ServerScript
			{
				// Returning null means ServerTask members that read the script directly (IsDotNet,
				// IsWorkflow, WorkflowGroupId, ImplementsDataTemplateMethod, GetServerTaskType)
				// need a SystemHelper-backed instance.
				get { return null; }
			}

			public bool ShouldTransactExecuteMethod
			{
				get { return m_usesTransaction; }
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

			private string comment;

			public string Comments
			{
				get { return comment; }
				// Returns whatever was last assigned, null by default; the proxy has no
				// documentation source of its own.
				set { comment = value; }
			}

			public MethodInformationCollection WorkflowCompatibleMethods
			{
				// A new empty collection is returned on every call.
				get { return new MethodInformationCollection(); }
			}

			public object CreateInstance()
			{
				throw new InvalidOperationException(CoreResource.ServerSideOnly);
			}

			#endregion
		}

		/// <summary>
		/// Set once by the constructor in use and never replaced, so an instance stays either
		/// live-backed or stream-backed.
		/// </summary>
		private ServerTask.IHelper m_helper;

		//
		// End Private data access helper classes/interfaces
		//
		
		private ServerTask()
		{ }

		private ServerTask(IRServerScript script)
		{
			m_helper = new SystemHelper(script, this);
		}

		private ServerTask(StreamReaderHelper reader, Id serverTaskId, bool readExtended)
		{
			m_helper = new ProxyHelper(reader, serverTaskId, readExtended);
		}
		
		/// <summary>
		/// Expects a count followed by that many extended records. Returns the first record whose
		/// name or identifier string equals the argument, leaving the remaining records unread;
		/// null if none match.
		/// </summary>
		private static ServerTask ServerTaskFind(StreamReaderHelper reader, string name)
		{ 
			int count = reader.ReadInt();
			for (int i = 0; i < count; ++i)
			{
				// readExtended is true because these records carry the two trailing fields that
				// must be consumed to reach the next record.
				ServerTask serverTask = ServerTask.Create(reader, true);
				if ((serverTask.Name == name) || (serverTask.Id.ToString() == name))
				{
					return serverTask;
				}
			}
			return null;
		}

		internal static ServerTask Create(IRServerScript script)
		{
			if (script == null)
			{
				return null;
			}
			return new ServerTask(script);
		}

		internal static ServerTask Create(StreamReaderHelper reader, bool readExtended = false)
		{
			ServerTask serverTask = null;
			if (reader != null)
			{
				// The identifier bytes come first; if Id.Create returns null, no further fields
				// are read and null is returned.
				Id serverTaskId = Engine.Id.Create(reader.ReadBytes(Id.IdLength));
				if (serverTaskId != null)
				{
					serverTask = new ServerTask(reader, serverTaskId, readExtended);
				}
			}
			return serverTask;
		}

		internal IRServerScript IRServerScript
		{
			get { return m_helper.IPrivate_ServerScript; }
		}

		internal bool ShouldTransactExecuteMethod
		{
			get { return m_helper.ShouldTransactExecuteMethod; }
		}

		internal bool IsDotNet
		{
			get
			{
				try
				{
					return m_helper.IPrivate_ServerScript.private_IsDotNet;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		internal bool IsWorkflow
		{
			get
			{
				try
				{
					return m_helper.IPrivate_ServerScript.private_IsWorkflow;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		internal Id WorkflowGroupId
		{
			get
			{
				try
				{
					return Id.Create(m_helper.IPrivate_ServerScript.private_WorkflowGroupId);
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		internal bool ImplementsDataTemplateMethod(string methodName)
		{
			try
			{
				return m_helper.IPrivate_ServerScript.private_ImplementsDataTemplateMethod(methodName);
			}
			catch (COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}

		//
		// Begin Server.Metadata
		//
		/// <summary>
		/// Returns the Server Task identifier.
		/// </summary>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		public Id Id
		{
			get { return m_helper.Id; }
		}
		
		public string Name
		{
			get { return m_helper.Name; }
		}
		
		public string DisplayName
		{
			get { return m_helper.DisplayName; }
		}
		
		public string Comments
		{
			get { return m_helper.Comments; }
		}
		
		public MethodInformationCollection WorkflowCompatibleMethods
		{
			get { return m_helper.WorkflowCompatibleMethods; }
		}
		//
		// End Server.Metadata
		//

		//
		// Begin Server.Methods
		//
		/// <summary>
		/// Creates an instance of the Server Task for execution.
		/// </summary>
		/// <returns>The new instance of the Server Task.</returns>
		/// <exception cref="InvalidOperationException">Thrown when the method is called from a Client session.</exception>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		public object CreateInstance()
		{
			return m_helper.CreateInstance();
		}
		//
		// End Server.Methods
		//
		
		//
		// Begin internal methods
		//
		internal Type GetServerTaskType()
		{
			try
			{
				IPrivate_ServerScript ipPrivateServerScript = m_helper.IPrivate_ServerScript;

				Type type = null;
				if (ipPrivateServerScript.private_IsDotNet ||
				    ipPrivateServerScript.private_IsWorkflow)
				{
					string path = ipPrivateServerScript.private_Path;
					string typeName = ipPrivateServerScript.private_TypeName;

					// Fast path: a shared read lock serves cache hits without blocking other
					// readers.
					s_typesLock.EnterReadLock();
					try
					{
						Dictionary<string, Type> assemblyDictionary;
						if (s_types.TryGetValue(path, out assemblyDictionary) == true)
						{
							if (assemblyDictionary.TryGetValue(typeName, out type) == true)
							{
								return type;
							}
						}
					}
					finally
					{
						// The read lock is released before taking the write lock, because
						// ReaderWriterLockSlim in its default mode throws when a thread holding a
						// read lock asks for the write lock.
						s_typesLock.ExitReadLock();
					}

					s_typesLock.EnterWriteLock();
					try
					{
						// Looked up again under the write lock because another thread may have
						// added the entry between the two locks; without this, Dictionary.Add
						// would throw on a duplicate key.
						Dictionary<string, Type> assemblyDictionary;
						if (s_types.TryGetValue(path, out assemblyDictionary) == false)
						{
							assemblyDictionary = new Dictionary<string, Type>();
							s_types.Add(path, assemblyDictionary);
						}
						if (assemblyDictionary.TryGetValue(typeName, out type) == false)
						{
							// Assembly.GetType returns null for an unknown type name, and that
							// null is cached, so later calls return null from the fast path.
							type = Assembly.Load(Path.GetFileNameWithoutExtension(path)).GetType(typeName);
							assemblyDictionary.Add(typeName, type);
						}
						return type;
					}
					finally
					{
						s_typesLock.ExitWriteLock();
					}
				}
				// Non-.NET, non-workflow scripts have no managed type and bypass the cache.
				return null;
			}
			catch (COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}
		//
		// End internal methods
		//
		
		internal static object Create(StreamReaderHelper reader, string name)
		{
			if (reader == null)
			{
				return null;
			}
			// The caller gets null both for a null reader and when no record matches.
			return ServerTaskFind(reader, name);
		}
		
		internal static object Create(StreamReaderHelper reader, Id id)
		{
			if (reader == null)
			{
				return null;
			}
			// Matching is done on the identifier's string form, the same form ServerTaskFind
			// compares against each record's Id.
			return ServerTaskFind(reader, id.ToString());
		}
	}
}
