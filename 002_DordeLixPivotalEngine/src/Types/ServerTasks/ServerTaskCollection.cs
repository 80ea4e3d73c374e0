using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	/// <summary>
	/// Encapsulates the server task definition collection for Pivotal Application system.
	/// </summary>
	/// <remarks>
	/// Since:  v4.0.0.0
	/// 
	/// This class represents the collection of server tasks within a database object. An instance of this class is 
	/// automatically created when you instantiate an RServer object; that is, a reference to a server tasks database 
	/// object collection is automatically established by the Server.ServerTasks property and is available for your use.
	/// 
	/// All code written in C# and executing within the context of a Pivotal server -- whether it be a Server Task
	/// or a Data Template -- can obtain a reference to a ServerTasksCollection instance, using the SystemServer.ServerTasks
	/// property.
	/// </remarks>
	public class ServerTaskCollection
		: IEnumerable<ServerTask>
	{
		private IRServerScripts m_scripts;
		
		private ServerTaskCollection()
		{ }
		
		private ServerTaskCollection(IRServerScripts scripts)
		{
			m_scripts = scripts;
		}

		/// <summary>
		/// A null scripts object gives a null collection rather than an empty one.
		/// </summary>
		internal static ServerTaskCollection Create(IRServerScripts scripts)
		{
			if (scripts == null)
			{
				return null;
			}
			return new ServerTaskCollection(scripts);
		}

		internal IRServerScripts IRServerScripts
		{
			get { return m_scripts; }
		}

		/// <summary>
		/// Returns the number of Server Tasks stored in the collection.
		/// </summary>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		public int Count
		{
			get
			{
				try
				{
					return m_scripts.Count;
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/// <summary>
		/// Returns a reference to the Server Task for the given ordinal.
		/// </summary>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		/// <param name="index">Ordinal zero based location of the object within the array.</param>
		/// <returns>Reference to the Server Task for the specified ordinal.</returns>
		/// <exception cref="ArgumentException">index does not represent a valid zero based index within the array.</exception>
		public ServerTask this[int index]
		{
			get
			{
				try
				{
					// ServerTask.Create returns null for a null script, so this can return null
					// instead of throwing.
					return ServerTask.Create(m_scripts[index]);
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/// <summary>
		/// Returns a reference to the Server Task for the given name.
		/// </summary>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		/// <param name="name">Class name of the Server Task referenced by the array.</param>
		/// <returns>Reference to the Server Task for the specified name.</returns>
		/// <exception cref="ArgumentNullException">name is a null reference (Nothing in Visual Basic).</exception>
		/// <exception cref="ArgumentException">name is semantically invalid.</exception>
		public ServerTask this[string name]
		{
			get
			{
				// Strings that look like Id hex strings are rejected so they are never treated as
				// names. Use the Id indexer for those.
				if (Id.IsIdHexString(name))
				{
					throw new ArgumentException(CoreResource.NameMustBeName, "name");
				}

				try
				{
					return ServerTask.Create(m_scripts[name]);
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/// <summary>
		/// Returns a reference to the Server Task for the given identifier.
		/// </summary>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		/// <param name="id">Identifier of the Server Task referenced by the array.</param>
		/// <returns>Reference to the Server Task for the specified identifier.</returns>
		/// <exception cref="ArgumentNullException">id is a null reference (Nothing in Visual Basic).</exception>
		/// <exception cref="ArgumentException">id is semantically invalid.</exception>
		public ServerTask this[Id id]
		{
			get
			{
				if (id == null)
				{
					throw new ArgumentNullException("id");
				}

				try
				{
					// The script collection is looked up by the Id's byte array form.
					return ServerTask.Create(m_scripts[id.ToByteArray()]);
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/// <summary>
		/// Returns an enumerator for the ServerTasks collection.
		/// </summary>
		/// <returns>IEnumerator interface for the collection.</returns>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		public IEnumerator<ServerTask> GetEnumerator()
		{
			try
			{
				// Each script is wrapped through ServerTask.Create as it is reached. Only errors
				// from obtaining the enumerator are converted here.
				return new GenericWrapperEnumerator<ServerTask, IRServerScript>(new GenericWrapperEnumerator<ServerTask, IRServerScript>.CreateDelegate(ServerTask.Create), m_scripts.GetEnumerator());
			}
			catch (COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}

		/// <summary>
		/// Returns an enumerator for the ServerTasks collection.
		/// </summary>
		/// <returns>IEnumerator interface for the collection.</returns>
		/// <remarks>
		/// Since:  v4.0.0.0
		/// </remarks>
		IEnumerator IEnumerable.GetEnumerator()
		{
			try
			{
				// Must stay identical to the generic GetEnumerator so both enumerations yield the
				// same items.
				return new GenericWrapperEnumerator<ServerTask, IRServerScript>(new GenericWrapperEnumerator<ServerTask, IRServerScript>.CreateDelegate(ServerTask.Create), m_scripts.GetEnumerator());
			}
			catch (COMException e)
			{
				throw COMExceptionConverter.Convert(e);
			}
		}
	}
}
