/*
 * A plain content view that serves as the meta-query view.
 */
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
  class MetaQueryView : CenterContentView, IMetaQueryView
  {
    public MetaQueryView()
    {
    }
  }
}
