/*
 * A yes/no confirmation whose body label grows to fit its text, with the buttons placed below it.
 * Confirm builds the dialog, shows it modally and disposes it, returning true only when Yes was
 * pressed.
 */
using System.Drawing;
using System.Windows.Forms;
using eZdravieServer;

namespace eZdravieServer.Ui
{
    // Custom confirmation dialog used instead of MessageBox.
    public sealed class ConsentDialog : Form
    {
        public ConsentDialog(string title, string body, string yesText, string noText)
        {
            Text = title;
            Helpers.ApplyAppIcon(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Ui.UiTheme.BgPanel;
            Font = Ui.UiTheme.Body;

            var lblBody = new Label
            {
                Text = body,
                AutoSize = false,
                Font = new Font("Segoe UI", 9.25F),
                ForeColor = Ui.UiTheme.TextPrimary,
                Location = new Point(20, 20),
                Size = new Size(520, 100),
                TextAlign = ContentAlignment.TopLeft,
            };
            // The text is measured at the label's fixed width of 520 with unbounded height, so the
            // measured height is the wrapped height. For example, a measured 60 gives a label
            // height of 66, a bottom of 86 and buttons at y = 104.
            var measure = TextRenderer.MeasureText(body, lblBody.Font, new Size(520, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            lblBody.Size = new Size(520, measure.Height + 6);

            var btnYes = new Button { Text = yesText, DialogResult = DialogResult.Yes, Size = new Size(110, 30) };
            var btnNo  = new Button { Text = noText,  DialogResult = DialogResult.No,  Size = new Size(110, 30) };
            // Both buttons get the secondary skin, so Yes is not visually emphasised over No.
            Ui.FlatButtonStyle.ApplySecondary(btnYes);
            Ui.FlatButtonStyle.ApplySecondary(btnNo);

            int btnY = lblBody.Bottom + 18;
            btnYes.Location = new Point(560 - btnYes.Width - btnNo.Width - 20 - 8, btnY);
            btnNo.Location  = new Point(560 - btnNo.Width - 20, btnY);

            // Enter, Escape and the initial focus all land on No, so a stray key press declines.
            AcceptButton = btnNo;
            CancelButton = btnNo;

            ClientSize = new Size(560, btnY + btnNo.Height + 20);
            Controls.Add(lblBody);
            Controls.Add(btnYes);
            Controls.Add(btnNo);

            ActiveControl = btnNo;
        }

        /// <summary>
        /// Any result other than Yes returns false, including Cancel from closing the window
        /// through the title bar.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string body, string yesText, string noText)
        {
            using (var dlg = new ConsentDialog(title, body, yesText, noText))
                return dlg.ShowDialog(owner) == DialogResult.Yes;
        }
    }
}
