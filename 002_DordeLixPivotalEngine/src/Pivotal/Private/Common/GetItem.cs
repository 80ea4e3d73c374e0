namespace Pivotal.Private.Common
{
    #region GetItem
    /// <summary>
    /// Returns the item specified by the indexer.
    /// </summary>
    /// <param name="index">Positional index of the item to return.</param>
    /// <remarks>
    /// Provides positional access to the items of a collection.
    /// </remarks>
    internal delegate object GetItem(int index);
    #endregion
}
