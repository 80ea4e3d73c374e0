namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	/// <summary>
	/// The <see cref="ServerSystemWorkflowGroup" /> class represents a workflow group
	/// that, in turn, contains any number of <see cref="ServerSystemWorkflow" /> objects.
	/// </summary>
	public class ServerSystemWorkflowGroup : IMetadataItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ServerSystemWorkflowGroup" /> class.
		/// </summary>
		/// <param name="id">The unique <see cref="Id" /> of the group.</param>
		/// <param name="name">The name of the group.</param>
		/// <param name="comments">Comments about the group.</param>
		internal ServerSystemWorkflowGroup(Id id, string name, string comments)
		{
			this.Id = id;
			this.Name = name;
			this.Comments = comments;
			// Every group starts with an empty workflow collection that is filled internally
			// afterwards.
			this.Workflows = new ServerSystemWorkflowCollection();
		}

		private ServerSystemWorkflowGroup()
		{
		}

		/// <summary>
		/// The unique identifier for the workflow group.
		/// </summary>
		/// <value>An <see cref="Id" /> object.</value>
		public Id Id
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the name of the workflow group.
		/// </summary>
		public string Name
		{
			get;
			private set;
		}

		internal string Comments
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the collection of <see cref="ServerSystemWorkflow" /> objects contained within this group.
		/// </summary>
		/// <value>A <see cref="ServerSystemWorkflowCollection" /> containing the group's <see cref="ServerSystemWorkflow" /> objects.</value>
		public ServerSystemWorkflowCollection Workflows
		{
			get;
			private set;
		}
	}
}
