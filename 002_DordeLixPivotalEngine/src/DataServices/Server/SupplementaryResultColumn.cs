namespace DordeLix.Pivotal.Engine.DataServices.Server
{
    /// <summary>
    /// Represents a one-to-one column mapping from added reference columns to other columns for natural sorting.
    /// </summary>
    public class SupplementaryResultColumn
    {
        /// <summary>
        /// Creates a default instance of <see cref="SupplementaryResultColumn"/>.
        /// </summary>
        public SupplementaryResultColumn()
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="SupplementaryResultColumn"/>.
        /// </summary>
        /// <param name="baseColumn">The base column to map the new colum to.</param>
        public SupplementaryResultColumn(Types.Database.Column baseColumn)
        {
            // No null check here, unlike the other classes, so a null base column is accepted and
            // stored as given.
            BaseColumn = baseColumn;
        }

        /// <summary>
        /// Gets or sets the base column these "natural sort" columns are associated with.
        /// </summary>
        public Types.Database.Column BaseColumn { get; set; }
    }
}
