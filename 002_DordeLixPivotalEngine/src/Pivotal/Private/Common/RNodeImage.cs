namespace Pivotal.Private.Common
{
    #region RNodeImage
    /// <summary>
    /// RNodeImage is an enumerated list of the type of RNodeImage.
    /// </summary>
    internal enum RNodeImage
    {
        /// <summary>
        /// Image for the And join operator in the RNode Tree
        /// </summary>
        ImageAnd = 4,
        /// <summary>
        /// Image for the Or join operator in the RNode Tree
        /// </summary>
        ImageOr = 5,
        /// <summary>
        /// Image for a relationship term in the RNode Tree
        /// </summary>
        ImageDefault = 6
    }
    #endregion
}
