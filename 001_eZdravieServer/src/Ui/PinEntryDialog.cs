/*
 * Collects a PIN typed twice and a choice between session-only and persistent storage. It only
 * exposes these values through Pin and PersistPermanently and stores nothing itself. UpdateStatus
 * runs after every edit in either box and once at the end of the constructor; it drives both the
 * status line and whether OK is enabled. The OK click checks IsValidPin again before it copies the
 * values and closes with OK, so after Cancel Pin stays null.
 */
using System.Drawing;
using System.Windows.Forms;
using eZdravieServer.Resources;

namespace eZdravieServer.Ui
{
    /// <summary>
    /// Modal PIN entry dialog for an HPRO card.
    ///
    /// Shows the HPRO card id for context. Asks for the PIN twice (matching required) and offers
    /// an opt-in "Uložiť natrvalo (DPAPI)" radio for persisting it.
    /// </summary>
    public sealed class PinEntryDialog : Form
    {
        /// <summary>
        /// The minimum PIN length in characters. It feeds the hint text, the status messages and
        /// IsValidPin; no maximum length or character-class rule is applied.
        /// </summary>
        private const int PinMinLength = 6;

        private readonly TextBox _pin1;
        private readonly TextBox _pin2;
        /// <summary>
        /// Holds the validation message. It starts as a single space rather than empty, so the
        /// label keeps showing text even when there is no message.
        /// </summary>
        private readonly Label   _status;
        private readonly Button  _btnOk;

        /// <summary>The PIN the operator confirmed. Null unless DialogResult == OK.</summary>
        public string Pin { get; private set; }
        /// <summary>When true, the operator chose to persist the PIN permanently.</summary>
        public bool PersistPermanently { get; private set; }

        public PinEntryDialog(string hproId, bool currentlyPersisted)
        {
            Text = Strings.PinEntry_Title;
            Helpers.ApplyAppIcon(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiTheme.BgPanel;
            Font = UiTheme.Body;

            var lblHero = new Label
            {
                Text = "HPRO karta:  " + (string.IsNullOrEmpty(hproId) ? "(neznáma)" : hproId),
                AutoSize = false,
                Location = new Point(20, 20),
                Size = new Size(420, 22),
                Font = UiTheme.BodyBold,
                ForeColor = UiTheme.TextPrimary,
            };

            var lblHint = new Label
            {
                Text = "Zadajte minimálne " + PinMinLength.ToString() + "-znakový PIN a zopakujte ho. Obe polia sa musia zhodovať.",
                AutoSize = false,
                Location = new Point(20, lblHero.Bottom + 6),
                Size = new Size(420, 36),
                ForeColor = UiTheme.TextSecondary,
            };

            // y is a running layout cursor: each row is placed below the previous control's
            // Bottom. Labels are offset by 5 px so their text lines up with the text box beside
            // them.
            int y = lblHint.Bottom + 10;
            var lbl1 = new Label { Text = "PIN:", Location = new Point(20, y + 5), AutoSize = true, ForeColor = UiTheme.TextPrimary };
            _pin1 = new TextBox { Location = new Point(120, y), Size = new Size(320, 26), UseSystemPasswordChar = true, Font = UiTheme.Body };
            y = _pin1.Bottom + 8;
            var lbl2 = new Label { Text = "PIN znovu:", Location = new Point(20, y + 5), AutoSize = true, ForeColor = UiTheme.TextPrimary };
            _pin2 = new TextBox { Location = new Point(120, y), Size = new Size(320, 26), UseSystemPasswordChar = true, Font = UiTheme.Body };
            y = _pin2.Bottom + 10;

            _status = new Label
            {
                Text = " ",
                Location = new Point(20, y),
                Size = new Size(420, 20),
                ForeColor = UiTheme.StatusError,  // destructive accent reads as "needs attention"
                Font = UiTheme.Body,
            };
            y = _status.Bottom + 8;

            // Both radio buttons sit directly on the form, so WinForms makes them mutually
            // exclusive. Only rbPersist.Checked is read when OK is pressed.
            var rbSession = new RadioButton
            {
                Text = "Iba pre túto session",
                Location = new Point(20, y),
                AutoSize = true,
                // Inverted: a previously-persisted PIN means the operator already chose
                // persistence, so the new PIN sticks the same way unless they flip the radio.
                Checked = !currentlyPersisted,
                Font = UiTheme.Body, ForeColor = UiTheme.TextPrimary,
            };
            var rbPersist = new RadioButton
            {
                Text = "Uložiť natrvalo (DPAPI, pre tohto Windows používateľa)",
                Location = new Point(20, y + 24),
                AutoSize = true,
                Checked = currentlyPersisted,
                Font = UiTheme.Body, ForeColor = UiTheme.TextPrimary,
            };
            y = rbPersist.Bottom + 16;

            // OK starts disabled; only UpdateStatus enables it, and only once both PINs are valid
            // and equal.
            _btnOk = new Button { Text = "OK", Size = new Size(110, 30), Enabled = false };
            var btnCancel = new Button { Text = "Zrušiť", DialogResult = DialogResult.Cancel, Size = new Size(110, 30) };
            FlatButtonStyle.ApplyPrimary(_btnOk);
            FlatButtonStyle.ApplySecondary(btnCancel);
            // Right-aligned in the 460-wide client area: Cancel x = 460-110-20 = 330 and OK x =
            // 460-110-110-20-8 = 212.
            _btnOk.Location     = new Point(460 - _btnOk.Width - btnCancel.Width - 20 - 8, y);
            btnCancel.Location  = new Point(460 - btnCancel.Width - 20, y);

            _btnOk.Click += (s, e) =>
            {
                // This check repeats the validation independently of the button's enabled state,
                // so an invalid pair never sets Pin or closes with OK.
                if (!IsValidPin()) return;
                // The PIN is taken untrimmed from the first box; the validity check guarantees the
                // second box holds the same text.
                Pin = _pin1.Text;
                PersistPermanently = rbPersist.Checked;
                DialogResult = DialogResult.OK;
                Close();
            };

            // Either box changing re-runs validation, so the status line and the OK button always
            // reflect the current pair.
            _pin1.TextChanged += (s, e) => UpdateStatus();
            _pin2.TextChanged += (s, e) => UpdateStatus();

            AcceptButton = _btnOk;
            CancelButton = btnCancel;

            ClientSize = new Size(460, y + _btnOk.Height + 20);
            Controls.Add(lblHero);
            Controls.Add(lblHint);
            Controls.Add(lbl1); Controls.Add(_pin1);
            Controls.Add(lbl2); Controls.Add(_pin2);
            Controls.Add(_status);
            Controls.Add(rbSession); Controls.Add(rbPersist);
            Controls.Add(_btnOk);
            Controls.Add(btnCancel);

            ActiveControl = _pin1;
            // This first call sees both boxes empty, clears the status and leaves OK disabled.
            UpdateStatus();
        }

        private bool IsValidPin()
        {
            // Only the first box's length is checked, because equality implies the second has the
            // same length. For example, "12345" fails on length, and "123456" in both boxes
            // passes.
            return _pin1.Text.Length >= PinMinLength && _pin1.Text == _pin2.Text;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. For a = "123456" and b = "123",
        /// the repeat-length message reports 3 characters. If only the second box is filled, the
        /// first box's length error shows instead.
        /// </summary>
        private void UpdateStatus()
        {
            var a = _pin1.Text;
            var b = _pin2.Text;
            if (a.Length == 0 && b.Length == 0)
            {
                _status.Text = " ";
                _btnOk.Enabled = false;
                return;
            }
            if (a.Length < PinMinLength)
            {
                // Each error branch resets the colour, because the success branch switches it to
                // StatusOk.
                _status.ForeColor = UiTheme.StatusError;
                _status.Text = "PIN musí mať aspoň " + PinMinLength.ToString() + " znakov (zadané: " + a.Length.ToString() + ").";
                _btnOk.Enabled = false;
                return;
            }
            if (b.Length < PinMinLength)
            {
                _status.ForeColor = UiTheme.StatusError;
                _status.Text = "Zopakujte PIN (aspoň " + PinMinLength.ToString() + " znakov, zadané: " + b.Length.ToString() + ").";
                _btnOk.Enabled = false;
                return;
            }
            // The comparison is ordinal and case-sensitive, so "abcdef" and "ABCDEF" do not match.
            if (a != b)
            {
                _status.ForeColor = UiTheme.StatusError;
                _status.Text = "Zadané PINy sa nezhodujú.";
                _btnOk.Enabled = false;
                return;
            }
            // Reached under the same condition IsValidPin tests, so the enabled button and the
            // click guard agree.
            _status.ForeColor = UiTheme.StatusOk;  // forest-green accent
            _status.Text = "PIN je v poriadku.";
            _btnOk.Enabled = true;
        }
    }
}
