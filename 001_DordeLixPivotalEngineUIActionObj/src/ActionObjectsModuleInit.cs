using Microsoft.Practices.CompositeUI;
using DordeLix.Pivotal.Engine.Client.Logging;
using DordeLix.Pivotal.Engine.UI.Resources;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects {

  /// <summary>
  /// Module entry point that creates and runs the action objects add-in in the parent work item.
  /// </summary>
  public class ActionObjectsModuleInit : ModuleInit
  {
    private static log4net.ILog _log = PivotalLogManager.GetLogger(typeof(ActionObjectsModuleInit));
    private WorkItem _parentWorkItem = null;

    /// <summary>
    /// This is a specific work item added to the pattern's work item store in 
    /// which the context of this controlled activity gets defined.
    /// </summary>
    /// <remarks>
    /// When a work item is initialized by the parent work item it is the services
    /// in the parent work item that get dependency injected into the varibalbe
    /// created in this controller activity.
    /// </remarks>
    [ServiceDependency]
    public WorkItem ParentWorkItem { set { _parentWorkItem = value; } }

    public override void Load()
    {
      _log.Debug(ResourceLibrary.GetString("ActionObjectsModule_Loaded"));
      // AddNew lets the parent work item inject services into the add-in before Run is called.
      ActionObjectsApplicationAddin obj = _parentWorkItem.Items.AddNew<ActionObjectsApplicationAddin>();
      obj.Run();
    }
  }
}
