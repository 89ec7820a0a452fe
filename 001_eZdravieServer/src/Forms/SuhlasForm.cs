using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using eZdravieServer.Resources;

namespace eZdravieServer
{
    /// <summary>
    /// Súhlas pacienta (služba NCZI ZapisSuhlasOsobyPrePZS): používateľ zaškrtne stránky elektronickej zdravotnej
    /// knižky, ku ktorým pacient povoľuje prístup. Vybrané kódy (TypStrankyEZK) vracia SelectedPristupy.
    /// </summary>
    public sealed class SuhlasForm : Form
    {
        // TypStrankyEZK: časti pacientskeho sumáru, ktoré program číta (DajPacientskySumar*).
        private static readonly (string Kod, string Nazov)[] TypyStranok =
        {
            ("PacientskySumar", "Pacientsky sumár"),
            ("PacientskySumarKontaktneUdaje", "Kontaktné údaje"),
            ("PacientskySumarEDS", "Núdzový súbor údajov (EDS)"),
        };

        /// <summary>
        /// Items are added in TypyStranok order. SelectedPristupy maps checked indices back to
        /// codes by position, so the list and the array must stay aligned.
        /// </summary>
        private readonly CheckedListBox _typy;

        /// <summary>
        /// Both values are only concatenated into the label text; a null value shows up as empty
        /// text.
        /// </summary>
        public SuhlasForm(string patientRc, string patientJruzId)
        {
            Text = Strings.SuhlasForm_Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Ui.UiTheme.BgPanel;
            Font = Ui.UiTheme.Body;

            var lblPacient = new Label
            {
                Text = "Rodné číslo: " + patientRc + "\nJRUZ ID: " + patientJruzId + "\n\nPacient povoľuje prístup k:",
                ForeColor = Ui.UiTheme.TextPrimary,
                Location = new Point(20, 15),
                Size = new Size(360, 60),
            };
            _typy = new CheckedListBox { Location = new Point(20, 80), Size = new Size(360, 70), CheckOnClick = true };
            // Only the display names go into the list; each code is looked up later from the array
            // by index.
            _typy.Items.AddRange(TypyStranok.Select(t => (object)t.Nazov).ToArray());

            // The buttons close the dialog through DialogResult alone. Nothing checks the boxes
            // first, so OK can return an empty SelectedPristupy.
            var btnOk = new Button { Text = "Zapísať súhlas", DialogResult = DialogResult.OK, Size = new Size(120, 30), Location = new Point(130, 165) };
            var btnCancel = new Button { Text = "Zrušiť", DialogResult = DialogResult.Cancel, Size = new Size(120, 30), Location = new Point(260, 165) };
            Ui.FlatButtonStyle.ApplyPrimary(btnOk);
            Ui.FlatButtonStyle.ApplySecondary(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            ClientSize = new Size(400, 210);
            Controls.AddRange(new Control[] { lblPacient, _typy, btnOk, btnCancel });
        }

        /// <summary>Kódy TypStrankyEZK zaškrtnutých stránok.</summary>
        public List<string> SelectedPristupy =>
            _typy.CheckedIndices.Cast<int>().Select(i => TypyStranok[i].Kod).ToList();
    }
}
