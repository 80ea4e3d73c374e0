/*
 * A user control with a checkbox for turning off automatic sign-in and a help label. The checkbox
 * starts disabled and is enabled only when the logged-in user has automatic sign-in on. Any change
 * to it marks the choice as personalized. SaveOptions writes the inverse of the checkbox to the
 * archived user's AutoLogin, and only when the user touched it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI.SmartParts;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    [SmartPart]
    public class AuthenticationPage : UserControl
    {
        private ActionObjectsApplicationAddin _addin;
        /// <summary>
        /// Set by any change to the checkbox, even one toggled back to its first state, so an
        /// unchanged page never writes user info.
        /// </summary>
        private bool _autoLogonPersonalized;
        private System.ComponentModel.IContainer components = null;
        private Panel _mainPanel;
        private CheckBox _autoLogon;
        private Label _LogDescription;

        #region Constructor
        public AuthenticationPage(ActionObjectsApplicationAddin addIn)
        {
            this._addin = addIn;
            InitializeComponent();
            Initialize();
        }

        protected void Initialize()
        {
            var authenticationService = _addin.Services.Get<IAuthenticationServiceInternal>();

            LocalizeStrings();

            if ((authenticationService.LoggedInUser != null) && (authenticationService.LoggedInUser.AutoLogin))
            {
                _autoLogon.Enabled = true;
            }
            _mainPanel.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.25f, FontStyle.Regular);

        }

        protected void LocalizeStrings()
        {
            var LanguageDictionaryService = _addin.LanguageDictionaryService;
            if (LanguageDictionaryService == null)
            {
                // Without the dictionary, the checkbox and help label keep empty text.
                return;
            }
            _autoLogon.Text = LanguageDictionaryService.GetText("SC_AUTHENTICATIONPAGE", "TurnOffAutologon");
            _LogDescription.Text = LanguageDictionaryService.GetText("SC_AUTHENTICATIONPAGE", "AuthenticationPadHelpText");
        }

        #endregion Constructor

        internal Panel GetMainPanel()
        {
            return this._mainPanel;
        }

        public void SaveOptions()
        {
            if (_autoLogonPersonalized)
            {
                var authenticationService = _addin.Services.Get<IAuthenticationServiceInternal>();
                if (authenticationService != null)
                {
                    // Checked means "turn off", so checked stores AutoLogin false. UpdateUserInfo
                    // then persists the change.
                    authenticationService.ArchivedUser.AutoLogin = !_autoLogon.Checked;
                    authenticationService.UpdateUserInfo();     
                }
            }
        }
        private void _autoLogon_CheckedChanged_1(object sender, EventArgs e)
        {
            _autoLogonPersonalized = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._mainPanel = new Panel();
            this._autoLogon = new CheckBox();
            this._LogDescription = new Label();
            this._mainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _mainPanel
            // 
            this._mainPanel.BackColor = Color.White;
            this._mainPanel.Controls.Add(this._autoLogon);
            this._mainPanel.Controls.Add(this._LogDescription);
            this._mainPanel.Dock = DockStyle.Fill;
            this._mainPanel.Location = new Point(0, 0);
            this._mainPanel.Name = "_mainPanel";
            this._mainPanel.Size = new Size(540, 372);
            this._mainPanel.TabIndex = 0;
            // 
            // _autoLogon
            // 
            this._autoLogon.AutoSize = true;
            this._autoLogon.Enabled = false;
            this._autoLogon.Location = new Point(36, 56);
            this._autoLogon.Name = "_autoLogon";
            this._autoLogon.Size = new Size(15, 14);
            this._autoLogon.TabIndex = 24;
            this._autoLogon.UseVisualStyleBackColor = true;
            this._autoLogon.CheckedChanged += new EventHandler(this._autoLogon_CheckedChanged_1);
            // 
            // _LogDescription
            // 
            this._LogDescription.Location = new Point(22, 9);
            this._LogDescription.Name = "_LogDescription";
            this._LogDescription.Size = new Size(496, 44);
            this._LogDescription.TabIndex = 23;
            // 
            // AuthenticationPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this._mainPanel);
            this.Name = "AuthenticationPage";
            this.Size = new Size(540, 372);
            this._mainPanel.ResumeLayout(false);
            this._mainPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
