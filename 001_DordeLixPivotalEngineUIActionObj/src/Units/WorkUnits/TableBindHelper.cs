using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database;


namespace DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits
{
    /// <summary>
    /// Wraps a Table as a combo-box item. The list shows ToString and finds duplicates through
    /// Equals.
    /// </summary>
    public class TableBindHelper
    {
        private Table _table;

        private TableBindHelper() { }

        public TableBindHelper(Table table)
        {
            _table = table;
        }

        /// <summary>
        /// Returns Search Table object.
        /// </summary>
        public Table Table
        {
            get { return _table; }
        }

        /// <summary>
        /// Returns string representation of the Search Table.
        /// </summary>
        public override string ToString()
        {
            return ToString(_table);
        }

        /// <summary>
        /// IS Equal Method to compare two tables.
        /// </summary>
        /// <returns>True if same else false.</returns>
        public override bool Equals(object obj)
        {
            if (obj is TableBindHelper)
            {
                // Two wrappers match when they hold the same table Id, even if the Table objects
                // differ. GetHashCode is not overridden, so this only suits linear lookups such as
                // Items.Contains and not hashed collections.
                if (((TableBindHelper)obj).Table.Id == Table.Id)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// This method is used to get displayname for the tables with pluraldisplay name.
        /// </summary>
        public static string ToString(Table table)
        {
            // A null or empty plural display name falls back to Table.Name, so the item always has
            // text to show.
            if (string.IsNullOrEmpty(table.PluralDisplayName))
            {
                return table.Name;
            }
            return table.PluralDisplayName;
        }
    }
}
