using System.Xaml;

namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	/// <summary>
	/// Lets markup written with older or alias namespace URIs load against the current activity and
	/// engine types.
	/// </summary>
	internal class WorkflowSchemaContext : XamlSchemaContext
	{

		public override bool TryGetCompatibleXamlNamespace(string xamlNamespace, out string compatibleNamespace)
		{
			switch (xamlNamespace)
			{
				// Mapping XAML workflow activities namespace to CLR namespace.
				// Allows to be backward compatible with previous XAML workflow files.
				case "http://schemas.pivotal.com/design/workflow/activities/server":
					compatibleNamespace = "http://schemas.pivotal.com/workflow/activities/server";
					return true;
				// Mapping XAML workflow shared namespace to CLR namespace.
				// Allows to be backward compatible with previous XAML workflow files.
				case "http://schemas.pivotal.com/design/workflow/activities/shared":
					// The shared namespace intentionally maps to the server activities namespace
					// as well.
					compatibleNamespace = "http://schemas.pivotal.com/workflow/activities/server";
					return true;
				// Mapping XAML engine namespace.
				case "http://schemas.pivotal.com/engine":
					compatibleNamespace = "clr-namespace:DordeLix.Pivotal.Engine;assembly=Pivotal.Core";
					return true;
				// Mapping XAML engine types workflow namespace.
				case "http://schemas.pivotal.com/engine/types/workflow":
					compatibleNamespace = "clr-namespace:DordeLix.Pivotal.Engine.Types.Workflow;assembly=Pivotal.Core.Common";
					return true;

				default:
					// Any other namespace keeps the default resolution.
					return base.TryGetCompatibleXamlNamespace(xamlNamespace, out compatibleNamespace);
			}
		}
	}
}
