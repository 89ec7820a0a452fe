// Náhrada za Ookii.Dialogs.WinForms, ktorý sa neposkytuje (pôvodný TaskDialog je comctl32 v6, len Windows):
// TaskDialog ako obyčajné okno WinForms – ikona, text, tlačidlá a zaškrtávacie políčko; InputDialog ako komponent.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public enum TaskDialogIcon
    {
        Warning,
        Error,
        Information
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class TaskDialog : Component
    {
        public string WindowTitle { get; set; }
        public string Content { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public bool IsVerificationChecked { get; set; }
        public List<TaskDialogButton> Buttons { get; } = new List<TaskDialogButton>();

        // Vráti stlačené tlačidlo (null, ak sa okno zavrelo inak).
        public TaskDialogButton ShowDialog()
        {
            TaskDialogButton clicked = null;
            using (var form = new Form())
            {
                form.Text = WindowTitle;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12) };
                Icon icon = MainIcon == TaskDialogIcon.Error ? SystemIcons.Error
                    : MainIcon == TaskDialogIcon.Information ? SystemIcons.Information : SystemIcons.Warning;
                layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(32, 32) }, 0, 0);
                layout.Controls.Add(new Label { Text = Content, AutoSize = true, MaximumSize = new Size(420, 0) }, 1, 0);

                var check = new CheckBox { Text = VerificationText, AutoSize = true, Checked = IsVerificationChecked, Visible = !string.IsNullOrEmpty(VerificationText) };
                layout.Controls.Add(check, 1, 1);

                var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
                foreach (var button in Buttons)
                {
                    var control = new Button { Text = button.Text, AutoSize = true };
                    control.Click += (s, e) => { clicked = button; form.DialogResult = DialogResult.OK; };
                    buttons.Controls.Add(control);
                }
                layout.Controls.Add(buttons, 1, 2);
                form.Controls.Add(layout);

                form.ShowDialog();
                IsVerificationChecked = check.Checked;
            }
            return clicked;
        }
    }

    public class InputDialog : Component
    {
        public InputDialog(IContainer container)
        {
            container?.Add(this);
        }
    }
}
