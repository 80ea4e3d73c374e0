using System;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	/// <summary>
	/// Class used to mark methods on an ApplicationTask derived class for use within the
	/// .NET C# workflow workplace.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public sealed class TaskExecuteAttribute
		: Attribute
	{

	}
}
