// Stands in for the smart-client shell's framework: the action-object list filter and the duplicate / properties dialogs.
using System;
using System.Drawing;
using System.Windows.Forms;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.UI;

namespace DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects
{
    public enum ActionObjectsFilter { Recent, My, All, Find }

    // A name (and description) form whose OK applies the change through IActionObjectInternalService.
    public class ActionObjectNameDialog : Form
    {
        protected readonly TextBox NameBox = new TextBox { Dock = DockStyle.Top };
        protected readonly TextBox DescriptionBox = new TextBox { Dock = DockStyle.Fill, Multiline = true };
        protected readonly MetaQueryTarget Target;
        protected readonly Id ItemId;

        protected ActionObjectNameDialog(MetaQueryTarget target, Id id, string title)
        {
            Target = target;
            ItemId = id;
            Text = title;
            ClientSize = new Size(360, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (s, e) =>
            {
                try { if (!Apply() && !NameBox.ReadOnly) DialogResult = DialogResult.None; }
                catch (Exception ex) { DialogResult = DialogResult.None; MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            Controls.Add(DescriptionBox);
            Controls.Add(NameBox);
            Controls.Add(ok);
            AcceptButton = ok;
            string description = null;
            NameBox.Text = Service?.GetName(target, id, out description);
            DescriptionBox.Text = description;
        }

        protected static IActionObjectInternalService Service => CabContext.RootWorkItem?.Services.Get<IActionObjectInternalService>();

        // A test's answer (ModalAnswers) stands in for the user: a name and description, or a DialogResult.
        public new DialogResult ShowDialog() => ModalAnswers.AnswerNameDialog(Text, NameBox, DescriptionBox, Apply) ?? base.ShowDialog();

        protected virtual bool Apply() => false;
    }

    public class ActionObjectsDuplicateDialog : ActionObjectNameDialog
    {
        public ActionObjectsDuplicateDialog(MetaQueryTarget target, Id id) : base(target, id, "Duplicate") { }

        public bool IsDuplicateSucessful { get; private set; }

        protected override bool Apply()
        {
            if (NameBox.Text.Trim().Length == 0 || Service == null) return false;
            return IsDuplicateSucessful = Service.Duplicate(Target, ItemId, NameBox.Text.Trim(), DescriptionBox.Text);
        }
    }

    // A system item's properties are shown, not changed.
    public class ActionObjectPropertiesDialog : ActionObjectNameDialog
    {
        public ActionObjectPropertiesDialog(Id id, MetaQueryTarget target) : base(target, id, "Properties")
        {
            NameBox.ReadOnly = DescriptionBox.ReadOnly = id.IsSystemId;
        }

        public bool IsPropertiesSaved { get; private set; }

        protected override bool Apply()
        {
            if (ItemId.IsSystemId || NameBox.Text.Trim().Length == 0 || Service == null) return false;
            return IsPropertiesSaved = Service.SaveProperties(Target, ItemId, NameBox.Text.Trim(), DescriptionBox.Text);
        }
    }

    public class StaticListPropertiesDialog : ActionObjectPropertiesDialog
    {
        public StaticListPropertiesDialog(Id id) : base(id, MetaQueryTarget.Actions) { }
    }
}
