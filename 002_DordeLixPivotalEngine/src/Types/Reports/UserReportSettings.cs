using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Private.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    ///   Specifies the permissions for a report.
    /// </summary>
    public class UserReportSettings
    {
        #region ~Private constructors and factories~
        UserReportSettings()
        { }

        // internal constructor

        internal UserReportSettings(EnumObjectPermissions permissions)
        {
            m_perms = permissions;
        }

        #endregion ~Private constructors and factories~

        #region ~Public properties~

        /// <summary>
        /// Determines whether the user has View (read-only) permissions for this report.
        /// </summary>
        /// <value><see langword="true"/> if the user has View permissions;
        /// otherwise, <see langword="false"/>
        /// </value>
        public bool CanView
        {
            get
            {
                // Each check tests all bits of its flag, so this stays correct even if a flag is
                // made of several bits.
                return (m_perms & EnumObjectPermissions.CanView) == EnumObjectPermissions.CanView;
            }
        }

        /// <summary>
        /// Determines if the User has Editing permissions for this report.
        /// </summary>
        /// <value><see langword="true"/> if the user has Editing permissions;
        /// otherwise, <see langword="false"/>
        /// </value>
        public bool CanEdit
        {
            get
            {
                return (m_perms & EnumObjectPermissions.CanEdit) == EnumObjectPermissions.CanEdit;
            }
        }

        /// <summary>
        /// Determines whether the user has permissions to execute.
        /// </summary>
        /// <value><see langword="true"/> if the user has Execute permissions;
        /// otherwise, <see langword="false"/>
        /// </value>
        public bool CanExecute
        {
            get
            {
                return (m_perms & EnumObjectPermissions.CanExecute) == EnumObjectPermissions.CanExecute;
            }
        }
        #endregion ~public Properties~

        #region ~Data Members~
        private EnumObjectPermissions m_perms;
        #endregion ~Data Members~
    }
}
