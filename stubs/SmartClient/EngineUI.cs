// Stands in for the smart-client shell's framework: Pivotal work items, views, message box, client utilities, resources, navigation and action-object dialogs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;

namespace DordeLix.Pivotal.Engine.UI
{
    // A work item that serves one panel of an add-in.
    public class PivotalWorkItem : WorkItem
    {
        public PivotalRootWorkItem ParentWorkItem => Parent as PivotalRootWorkItem;
        public PivotalApplicationAddin AppAddin => ParentWorkItem?.AppAddin;
        public PivotalWinFormPanel HostPanel { get; set; }
        public string Title { get; set; }
        public DataTypes.Navigation.TaskPad TaskPad { get; set; }
        public ButtonBar ButtonBar { get; set; }
        public ILanguageDictionaryService LDService => Services.Get<ILanguageDictionaryService>();
        public IDataAccessService DataAccessService => Services.Get<IDataAccessService>();
        public ISearchInternalService SearchInternalService => Services.Get<ISearchInternalService>();
        public virtual object ClientTaskObject => null;

        public virtual void UpdateMenuItemStates() { }

        public void RefreshTitleInUI()
        {
            if (HostPanel != null) HostPanel.Text = Title;
        }

        // The task pad every table without one of its own shares.
        public Client.Types.TaskPad GetDefaultTaskpad(IDataAccessService dataAccessService, log4net.ILog log)
        {
            log.Debug("Using the default task pad.");
            return new Client.Types.TaskPad(Client.Types.TaskPad.DefaultName, null);
        }
    }

    public class CenterContentView
    {
        public WorkItem WorkItem { get; set; }
    }

    public static class PivotalMessageBox
    {
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
            => ModalAnswers.TryTake(text, out object answer) ? (DialogResult)answer : MessageBox.Show(text, Application.ProductName, buttons, icon);

        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
            => ModalAnswers.TryTake(text, out object answer) ? (DialogResult)answer : MessageBox.Show(text, Application.ProductName, buttons, icon, defaultButton);
    }

    // Answers a test gives in place of the user to the next modal dialogs, in order: a DialogResult for a message box
    // or to cancel a dialog, a string[] { name, description } for a name dialog. The running shell never sets any.
    public static class ModalAnswers
    {
        public static Queue<object> Pending { get; } = new Queue<object>();
        // The text of each dialog answered from Pending.
        public static List<string> Asked { get; } = new List<string>();

        public static bool TryTake(string text, out object answer)
        {
            answer = Pending.Count > 0 ? Pending.Dequeue() : null;
            if (answer != null) Asked.Add(text);
            return answer != null;
        }

        // A name dialog's answer: its boxes filled from a string[] and applied, or the DialogResult given; null where none waits.
        public static DialogResult? AnswerNameDialog(string text, TextBox name, TextBox description, Func<bool> apply)
        {
            if (!TryTake(text, out object answer)) return null;
            if (!(answer is string[] entry)) return (DialogResult)answer;
            name.Text = entry[0];
            if (entry.Length > 1) description.Text = entry[1];
            return apply() ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}

namespace DordeLix.Pivotal.Engine.UI.Infrastructure
{
    public static class ClientUtils
    {
        private static string _activeAddinName = string.Empty;
        private static string _activePanelName = string.Empty;

        internal static void SetActive(string addinName, string panelName)
        {
            _activeAddinName = addinName ?? string.Empty;
            _activePanelName = panelName ?? string.Empty;
        }

        public static string GetActiveApplicationAddinName() => _activeAddinName;
        public static string GetActivePanelName() => _activePanelName;

        public static bool IsIdHexString(string value) => Id.IsIdHexString(value);

        public static bool IsSystemId(Id id) => id != null && id.IsSystemId;

        public static string ConvertCompressedByteArrayToString(byte[] data)
        {
            if (data == null) return null;
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(input, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static byte[] ConvertStringToCompressedByteArray(string text)
        {
            if (text == null) return null;
            var output = new MemoryStream();
            using (var zip = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                zip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }
    }

    // Makes an add-in's panel the active one while notification handlers run.
    public class ClientUtilsTempHelper : IDisposable
    {
        private readonly string _addinName = ClientUtils.GetActiveApplicationAddinName();
        private readonly string _panelName = ClientUtils.GetActivePanelName();

        public ClientUtilsTempHelper(PivotalApplicationAddin addin, string panelName)
        {
            ClientUtils.SetActive(addin.Name, panelName);
        }

        public void Dispose() => ClientUtils.SetActive(_addinName, _panelName);
    }
}

namespace DordeLix.Pivotal.Engine.UI.Resources
{
    // Log texts and images shared by the client add-ins.
    public static class ResourceLibrary
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "ActionObjectsModule_Loaded", "Action objects module loaded." },
            { "Debug_OverwriteOptionsProperty", "Setting the options page properties." },
            { "Error_ActionService_NotLoaded", "The action service is not loaded." },
            { "Error_ConnectionFailed", "The connection to the server failed." },
            { "Error_CorruptedSearch", "The search definition is corrupted." },
            { "Error_DuplicatedListName", "The name '{0}' is already used." },
            { "Error_FailedtoGet_MailMerge", "Failed to get the letter." },
            { "Error_FailedtoGet_Report", "Failed to get the report." },
            { "Error_FailedtoGet_StaticList", "Failed to get the static list." },
            { "Error_GettingTableMetadata", "Failed to get the table metadata." },
            { "Error_InvalidSmartClientSearch_Id", "Invalid search id." },
            { "Error_InvalidSmartClientWorkflow_Id", "Invalid workflow id." },
            { "Error_InvalidStaticList_Id", "Invalid static list id." },
            { "Error_InvalidStaticList_Name", "Invalid static list name." },
            { "Error_Invalid_LetterExpress_Id", "Invalid letter id." },
            { "Error_Invalid_Report_Id", "Invalid report id." },
            { "Error_NameNotUnique", "The name is not unique." },
            { "Error_NameNotUniqueCannotOverwrite", "The name is not unique and the existing item cannot be overwritten." },
            { "Error_NewLetterExpress", "Failed to create a new letter." },
            { "Error_UnableToRefresh_FindListView", "Unable to refresh the find list." },
            { "Error_UnableToRefresh_MyResultsView", "Unable to refresh the My list." },
            { "Error_UnableToRefresh_RecentListView", "Unable to refresh the Recent list." },
            { "Error_UnableToRefresh_ResultsView", "Unable to refresh the All list." },
            { "Error_UnabletoCreate_Taskpad", "Unable to create the task pad." },
            { "Error_UnabletoDelete_LE", "Unable to delete the letter." },
            { "Error_UnabletoDelete_Report", "Unable to delete the report." },
            { "Error_UnabletoDelete_Search", "Unable to delete the search." },
            { "Error_UnabletoDelete_StaticList", "Unable to delete the static list." },
            { "Error_UnabletoSet_UserPermissions", "Unable to set the user permissions." },
        };

        public static string GetString(string key) => key != null && Strings.TryGetValue(key, out string s) ? s : null;

        // Expand and collapse arrows, drawn white on a transparent 16x16 image.
        public static Bitmap GetBitmap(string key)
        {
            bool expand = key == "whiteExpandIcon";
            if (!expand && key != "whiteCollapseIcon") return null;
            var bitmap = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Point[] arrow = expand
                    ? new[] { new Point(4, 6), new Point(12, 6), new Point(8, 11) }
                    : new[] { new Point(4, 10), new Point(12, 10), new Point(8, 5) };
                g.FillPolygon(Brushes.White, arrow);
            }
            return bitmap;
        }
    }
}

namespace DordeLix.Pivotal.Engine.UI.DataTypes.Navigation
{
    // The task pad shown beside a panel.
    public class TaskPad
    {
        public TaskPad() { }
        public TaskPad(Client.Types.TaskPad definition) { Definition = definition; }
        public Client.Types.TaskPad Definition { get; }
    }

    public class ButtonBarButtonChoice
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ImageName { get; set; }
        public CommandMessage Action { get; set; }
        public bool Enabled { get; set; }
    }

    public class ButtonBarButton : ButtonBarButtonChoice
    {
        public List<ButtonBarButtonChoice> Items { get; } = new List<ButtonBarButtonChoice>();
        public List<ButtonBarButtonChoice> ButtonChoices => Items;
        public bool IsSeparator { get; set; }
    }

    public class ButtonBarButtonEx : ButtonBarButton
    {
        public bool IsPlatformUpdateEnable { get; set; }
    }

    public class ButtonBarButtonCollection : List<ButtonBarButton>
    {
        public ButtonBarButton this[string name]
        {
            get { return Find(b => b.Name == name) ?? throw new KeyNotFoundException("No button named " + name); }
        }
    }

    public class ButtonBar
    {
        public ButtonBarButtonCollection Buttons { get; } = new ButtonBarButtonCollection();

        public void AddSeparatorButton() => Buttons.Add(new ButtonBarButton { IsSeparator = true });
        // The shell reads the buttons' states again when it is idle, so changes need no notification.
        public void SuspendNotifications() { }
        public void ResumeNotifications() { }
    }
}
