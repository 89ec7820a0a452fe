/*
 * Shows an HTML protocol in a Windows Forms dialog that can open before the content exists. An
 * empty constructor argument displays a localized loading page with saving disabled, and a
 * background export later calls SetHtml or SetError, which marshal themselves onto the UI thread.
 * _html holds the last content passed in, and _contentReady decides whether the save button is
 * enabled. The save handler writes _html to a file the user picks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using eZdravieServer.Ui;
using NLog;

namespace eZdravieServer
{
    /// <summary>
    /// Náhľad sprievodnej HTML správy.
    /// </summary>
    public class DiagnosticPreviewDialog : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private string _html;
        private readonly WebBrowser _browser;
        private readonly Button _btnSave;
        private readonly Button _btnClose;
        /// <summary>
        /// True only while _html holds real content; the save button's Enabled state follows it.
        /// </summary>
        private bool _contentReady;

        public DiagnosticPreviewDialog(string html = "")
        {
            _html = html ?? "";
            // Checked on the raw argument, so null and empty both start in the loading state.
            _contentReady = !string.IsNullOrEmpty(html);

            Text = Resources.Strings.Info_Action_PreviewBundle;
            Helpers.ApplyAppIcon(this);
            MinimumSize = new Size(700, 500);
            ClientSize = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = UiTheme.BgPanel;
            Font = UiTheme.Body;

            Panel bottomBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = UiTheme.BgPanel,
                Padding = new Padding(12, 8, 12, 12)
            };

            _btnClose = new Button
            {
                Width = 100,
                Dock = DockStyle.Right,
                Text = Resources.Strings.Info_Btn_Close
            };
            _btnClose.Click += (s, e) => Close();
            FlatButtonStyle.ApplySecondary(_btnClose);

            _btnSave = new Button
            {
                Width = 140,
                Dock = DockStyle.Right,
                Text = "Uložiť do súboru…",
                Enabled = _contentReady
            };
            _btnSave.Click += BtnSave_Click;
            FlatButtonStyle.ApplySecondary(_btnSave);

            // Both buttons dock right, and the one added later is laid out first, so Close sits at
            // the far right edge with Save to its left.
            bottomBar.Controls.Add(_btnSave);
            bottomBar.Controls.Add(_btnClose);

            // Context menu and drag-drop are turned off and script errors are suppressed, so the
            // control acts as a read-only viewer.
            _browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                IsWebBrowserContextMenuEnabled = false,
                AllowWebBrowserDrop = false,
                ScriptErrorsSuppressed = true
            };

            _browser.DocumentText = _contentReady ? _html : BuildLoadingHtml();

            // The fill-docked browser is added before the bottom bar. The bar is therefore docked
            // first, and the browser takes only the remaining space above it.
            Controls.Add(_browser);
            Controls.Add(bottomBar);

            // Both Enter and Esc trigger the close button.
            AcceptButton = _btnClose;
            CancelButton = _btnClose;
        }

        /// <summary>Doplní HTML po dokončení exportu (volané z background threadu).</summary>
        public void SetHtml(string html)
        {
            // A form closed before the export finishes is left untouched, since invoking on a
            // disposed control would throw.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Posts the same call to the UI thread and returns immediately; the second pass
                // finds InvokeRequired false and updates the controls.
                BeginInvoke(new Action<string>(SetHtml), html);
                return;
            }

            _html = html ?? "";
            _contentReady = true;
            _browser.DocumentText = _html;
            _btnSave.Enabled = true;
        }

        /// <summary>Zobrazenie chyby po zlyhaní exportu.</summary>
        public void SetError(string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetError), message);
                return;
            }

            // The message is HTML-encoded so that text such as "<path>" from an exception shows
            // literally instead of being parsed as markup.
            string encoded = WebUtility.HtmlEncode(message ?? "");
            _browser.DocumentText =
                "<html><body style='font-family:Segoe UI,Arial;padding:24px;color:#b00;'>" +
                "<h3>" + WebUtility.HtmlEncode(Resources.Strings.Info_Action_PreviewBundle) + "</h3>" +
                "<p>" + encoded + "</p>" +
                "</body></html>";
            // Saving is disabled after an error. The previously set _html is kept, but it can only
            // be saved again after another SetHtml.
            _contentReady = false;
            _btnSave.Enabled = false;
        }

        private static string BuildLoadingHtml()
        {
            string title = WebUtility.HtmlEncode(Resources.Strings.Info_Action_PreviewBundle);
            string loading = WebUtility.HtmlEncode(Resources.Strings.Info_Action_Loading);
            return "<html><head><style>body{font-family:Segoe UI,Arial;padding:32px;color:#444;}</style></head>" +
                   "<body><h3>" + title + "</h3><p>" + loading + "</p></body></html>";
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "HTML (*.html)|*.html";
                // The default name uses local time in yyyyMMdd-HHmmss form, so two saves a second
                // apart get different names.
                dlg.FileName = "ezdravie-protocol-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // Encoding.UTF8 writes a byte-order mark. Any IO failure is logged and shown
                    // in a message box while the dialog stays open.
                    File.WriteAllText(dlg.FileName, _html, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "DiagnosticPreviewDialog: Save failed");
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
