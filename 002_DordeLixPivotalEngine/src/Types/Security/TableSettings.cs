/*
 * Holds one table's permission flags and search abilities, set once through the internal
 * constructor and exposed as read-only booleans. Each Can* property masks the relevant permission
 * bits and compares them with that operation's _None value.
 */
using Pivotal.Interop.Com;
namespace DordeLix.Pivotal.Engine.Types.Security
{
	public class TableSettings
	{
		#region private members
        /// <summary>
        /// A bit-flag value covering query, insert, update and delete, tested by the properties
        /// below.
        /// </summary>
        private EnumTablePermissions m_perms;
        private bool m_canQuickSearch;
        private bool m_canFullTextSearch;
        #endregion private members
        
        #region Constructors

        private TableSettings() { /*never called, here to prevent default constructors being created*/}

        internal TableSettings(EnumTablePermissions permissions, bool hasQuickSearch, bool hasFullTextSearch)
        {
            m_perms = permissions;
            m_canQuickSearch = hasQuickSearch;
            m_canFullTextSearch = hasFullTextSearch;
        }

        #endregion Constructors

        #region public methods
        public bool CanRead
        {
            // The result is true when the masked query bits differ from igtPerm_Query_None;
            // insert, update and delete follow the same pattern with their own mask and _None
            // value.
            get { return (m_perms & EnumTablePermissions.igtPerm_Query) != EnumTablePermissions.igtPerm_Query_None; }
        }
        public bool CanInsert
        {
            get { return (m_perms & EnumTablePermissions.igtPerm_Insert) != EnumTablePermissions.igtPerm_Insert_None; }
        }
        public bool CanUpdate
        {
            get { return (m_perms & EnumTablePermissions.igtPerm_Update) != EnumTablePermissions.igtPerm_Update_None; }
        }
        public bool CanDelete
        {
            get { return (m_perms & EnumTablePermissions.igtPerm_Delete) != EnumTablePermissions.igtPerm_Delete_None; }
        }
        /// <summary>
        /// The search flags are stored as given and not derived from m_perms.
        /// </summary>
        public bool CanQuickSearch
	    {
		    get { return m_canQuickSearch; }
	    }

        public bool CanFullTextSearch
	    {
		    get { return m_canFullTextSearch; }
	    }

    #endregion public methods
	}
}
