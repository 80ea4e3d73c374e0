namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	/// <summary>
	/// The <see cref="ServerSystemWorkflowGroupCollection" /> class represents a collection
	/// of <see cref="ServerSystemWorkflowGroup" /> objects.
	/// </summary>
	public class ServerSystemWorkflowGroupCollection : MetadataCollectionBase<ServerSystemWorkflowGroup>
	{
		internal ServerSystemWorkflowGroupCollection()
		{
		}

		/// <summary>
		/// Uniqueness and key rules are those of the base collection's AddItem.
		/// </summary>
		internal void Add(ServerSystemWorkflowGroup item)
		{
			base.AddItem(item);
		}
	}
}
