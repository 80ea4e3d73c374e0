namespace DordeLix.Pivotal.Engine.Types.Searches
{
    /// <summary>
    /// This delegate is used to get notified when various attributes of objects change
    /// </summary>
    internal delegate void ValueChangeDelegate(object newValue);
}
