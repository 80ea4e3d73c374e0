/*
 * Supplies the options dialog with the sign-in panel. Both properties build lazily and rebuild
 * after disposal. Reading OptionsPanel wraps OptionsPanelWinForms in a handle, so a disposed
 * handle can also trigger a new page. Each rebuild creates a fresh AuthenticationPage and
 * registers it on the add-in, so "SaveOptions" always reaches the page currently shown.
 */
using System.Windows.Forms;
using DordeLix.Iaf.SmartClient.Core;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    public class AuthenticationOptionsAddInOptionsPanel : AddInOptionsPanel
    {
        private Panel _optionsPanel;
        private AuthenticationPage _authenticationPage = null;
        private ActionObjectsApplicationAddin _authenticationAppAddIn;
        SccHandle _sccHandle = null;

        #region WorkArounds for WPF Options Pages

        /// <summary>
        /// Constructor for the AddInOptionsPanel.
        /// </summary>
        public AuthenticationOptionsAddInOptionsPanel(ActionObjectsApplicationAddin parentAppAddIn, string name)
            : base(name)
        {
            _authenticationAppAddIn = parentAppAddIn;
        }

        /// <summary>
        /// Get Options Panel
        /// </summary>
        public override SccHandle OptionsPanel
        {
            get
            {
                if (_sccHandle == null || _sccHandle.IsDisposed)
                {
                    _sccHandle = new SccHandle(this.OptionsPanelWinForms);
                }
                return _sccHandle;
            }
        }
        #endregion

        /// <summary>
        /// Gets a UI panel that renders the options content.
        /// </summary>
        public Panel OptionsPanelWinForms
        {
            get
            {
                if (_optionsPanel == null || _optionsPanel.IsDisposed)
                {
                    _authenticationPage = new AuthenticationPage(_authenticationAppAddIn);
                    _authenticationPage.Dock = DockStyle.Fill;
                    _optionsPanel = _authenticationPage.GetMainPanel();
                    // Without this assignment, the add-in would keep saving through an earlier,
                    // disposed page.
                    _authenticationAppAddIn.AuthenticationPage = _authenticationPage;
                }

                return _optionsPanel;
            }
        }
    }
}
