using DordeLix.Iaf.SmartClient.Core;
using DordeLix.Pivotal.Engine.Client.Logging;
using DordeLix.Pivotal.Engine.UI.Resources;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    /// <summary>
    /// Sign In page in the product options dialog, holding one authentication panel.
    /// </summary>
    public class AuthenticationOptionsPage : AddInOptionsPage
    {
        private static log4net.ILog _log = PivotalLogManager.GetLogger(typeof(AuthenticationOptionsPage));
        private ActionObjectsApplicationAddin _authenticationAppAddIn = null;
        internal const string OPTIONS_PAGE_FRIENDLY_NAME = "Sign In";
        private const string OPTIONS_PAGE_IMAGE_PATH = @"Resources\Pball48NoBlueGlow.png"; 

        public AuthenticationOptionsPage(ActionObjectsApplicationAddin parentAppAddIn, string name)
            : base(name)
        {
            _authenticationAppAddIn = parentAppAddIn;
            _log.Debug(ResourceLibrary.GetString("Debug_OverwriteOptionsProperty"));

            //Here we set default values for OptionsPage properties.
            this.ImagePath = OPTIONS_PAGE_IMAGE_PATH;

            // Without the language service the friendly name and description keep their base
            // values.
            if (parentAppAddIn.LanguageDictionaryService != null)
            {
              this.SetFriendlyNameAndDescription(_authenticationAppAddIn.LanguageDictionaryService.GetText("SC_AUTHENTICATIONPAGE", "Authentication"),
                                                 _authenticationAppAddIn.LanguageDictionaryService.GetText("SC_AUTHENTICATIONPAGE", "AuthenticationPageDesc"));
            }

            //Create a panel and add it to the OptionsPagePanels collection
            var panel = new AuthenticationOptionsAddInOptionsPanel(parentAppAddIn, "Authentication Options");
            OptionsPagePanels.Add(panel);

        }

        /// <summary>
        ///  Implement abstract method OnApply. 
        ///  this method will occur when the user clicks Apply from the product options dialog
        /// </summary>
        public override void OnApply()
        {
            base.OnApply();
        }

        /// <summary>
        ///  Implement abstract method OnOK. 
        ///  this method will occur when the user clicks Ok from the product options dialog
        /// </summary>
        public override void OnOK()
        {
            base.OnOK();
        }

        /// <summary>
        /// Use this method to set the options page friendlyName.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="description"></param>
        public void SetFriendlyNameAndDescription(string friendlyName, string description)
        {
            FriendlyName = friendlyName;
            Description = description;
        }
    }
}
