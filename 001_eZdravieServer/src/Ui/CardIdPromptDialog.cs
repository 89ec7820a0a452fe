/*
 * A fixed-size modal with one text box and OK/Cancel buttons. The caller shows it and reads
 * EnteredText afterwards; the OK handler sets the dialog result itself, while Cancel closes
 * through the button's own DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;
using eZdravieServer.Resources;

namespace eZdravieServer.Ui
{
    // Small modal prompt with a single text field; the trimmed input is exposed as EnteredText.
    public sealed class CardIdPromptDialog : Form
    {
        private readonly TextBox _input;
        private readonly Button _btnOk;

        /// <summary>
        /// Trimming happens on every read, not while typing, so leading and trailing spaces never
        /// reach the caller; an all-blank entry reads as an empty string.
        /// </summary>
        public string EnteredText { get { return _input.Text.Trim(); } }

        public CardIdPromptDialog(string expectedId)
        {
            Text = Strings.CardIdPrompt_Title;
            Helpers.ApplyAppIcon(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiTheme.BgPanel;
            Font = UiTheme.Body;

            var lbl = new Label
            {
                Text = "Zadajte heslo:",
                AutoSize = false,
                Location = new Point(20, 20),
                Size = new Size(360, 22),
                ForeColor = UiTheme.TextPrimary,
            };

            _input = new TextBox
            {
                Location = new Point(20, lbl.Bottom + 8),
                Size = new Size(360, 26),
                Font = UiTheme.Body,
            };

            _btnOk = new Button { Text = "OK", Size = new Size(100, 30), Enabled = true };
            var btnCancel = new Button { Text = "Zrušiť", DialogResult = DialogResult.Cancel, Size = new Size(100, 30) };
            FlatButtonStyle.ApplyPrimary(_btnOk);
            FlatButtonStyle.ApplySecondary(btnCancel);
            // Buttons are right-aligned in the 400-wide client area with a 20 px margin and an 8
            // px gap: Cancel x = 400-100-20 = 280 and OK x = 400-100-100-20-8 = 172.
            int y = _input.Bottom + 16;
            _btnOk.Location    = new Point(400 - _btnOk.Width - btnCancel.Width - 20 - 8, y);
            btnCancel.Location = new Point(400 - btnCancel.Width - 20, y);

            // _btnOk has no DialogResult of its own, so the handler sets OK before closing;
            // without this ShowDialog would not return OK.
            _btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            // Enter triggers the OK click and Escape triggers Cancel.
            AcceptButton = _btnOk;
            CancelButton = btnCancel;

            ClientSize = new Size(400, y + _btnOk.Height + 20);
            Controls.Add(lbl);
            Controls.Add(_input);
            Controls.Add(_btnOk);
            Controls.Add(btnCancel);

            ActiveControl = _input;
        }
    }
}
