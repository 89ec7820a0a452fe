/*
 * Builds a diagnostic HTML page in a WebBrowser with four sections: the smart card service state,
 * the card readers, the certificates certutil reads from inserted cards, and matching certificates
 * from the current user's personal store. The constructor shows a placeholder page under an
 * overlay. OnShown and the refresh button queue LoadCardInfo through BeginInvoke. LoadCardInfo
 * calls BuildCardInfoHtml, which joins the header, the four section fragments and the footer, and
 * then hides the overlay. Each section catches its own errors and writes a message, so one failing
 * source does not blank the page. Both certificate paths share the DN parsing and escaping
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NLog;

namespace eZdravieServer
{
    public partial class CardExplorerForm : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Overlay počas načítavania certifikátov cez certutil -scinfo
        // nad WebBrowserom.
        private Panel _pnlLoading;
        /// <summary>
        /// The title and hint labels and the marquee bar sit inside _pnlLoading, so hiding that
        /// panel hides all of them at once.
        /// </summary>
        private Label _lblLoadingTitle;
        private Label _lblLoadingHint;
        private ProgressBar _progLoading;

        /// <summary>
        /// Designer texts are overwritten with localized resource strings after
        /// InitializeComponent. The overlay is built and shown here with both buttons disabled, but
        /// no data is loaded yet; loading starts from OnShown, once the window is on screen.
        /// </summary>
        public CardExplorerForm()
        {
            InitializeComponent();
            Helpers.ApplyAppIcon(this);
            this.Font = Ui.UiTheme.Body;
            this.BackColor = Ui.UiTheme.BgPanel;
            Ui.FlatButtonStyle.ApplyPrimary(btnRefresh);
            Ui.FlatButtonStyle.ApplySecondary(btnClose);
            this.Text = Resources.Strings.CardExplorer_Title;
            btnRefresh.Text = Resources.Strings.CardExplorer_BtnRefresh;
            btnClose.Text = Resources.Strings.CardExplorer_BtnClose;
            BuildLoadingOverlay();
            webBrowser.DocumentText = GetLoadingHtml();
            ShowLoading();
        }

        // ==================== LOADING OVERLAY ====================
        private void BuildLoadingOverlay()
        {
            // The panel copies the browser's bounds and anchor, so it covers exactly the browser
            // area and stretches with it when the form resizes; it starts hidden.
            _pnlLoading = new Panel
            {
                Bounds = webBrowser.Bounds,
                Anchor = webBrowser.Anchor,
                BackColor = Color.FromArgb(248, 249, 251),
                Visible = false
            };
            // Anchoring alone would not follow a browser moved or resized by code, so both events
            // copy the bounds again.
            webBrowser.SizeChanged += (s, e) => MirrorOverlayBounds();
            webBrowser.LocationChanged += (s, e) => MirrorOverlayBounds();

            _lblLoadingTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = Color.FromArgb(31, 35, 40),
                Text = Resources.Strings.CardExplorer_Loading_Title,
                Location = new Point(40, 40)
            };

            _lblLoadingHint = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(87, 96, 106),
                Text = Resources.Strings.CardExplorer_Loading_Hint,
                Location = new Point(40, 70)
            };

            // Marquee style animates without a known progress value, which fits the open-ended
            // wait for certutil.
            _progLoading = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Width = 280,
                Height = 6,
                Location = new Point(40, 100)
            };

            _pnlLoading.Controls.Add(_lblLoadingTitle);
            _pnlLoading.Controls.Add(_lblLoadingHint);
            _pnlLoading.Controls.Add(_progLoading);
            // The panel is added to the form after the browser; ShowLoading calls BringToFront so
            // it is drawn above it.
            Controls.Add(_pnlLoading);
        }

        private void MirrorOverlayBounds()
        {
            // Returns quietly if the overlay was never built.
            if (_pnlLoading == null) return;
            _pnlLoading.Bounds = webBrowser.Bounds;
        }

        private void ShowLoading()
        {
            if (_pnlLoading == null) return;
            MirrorOverlayBounds();
            _pnlLoading.Visible = true;
            _pnlLoading.BringToFront();
            // Refresh paints the overlay synchronously. Without it the panel could stay unpainted,
            // because the queued loading work that follows keeps the UI thread busy.
            _pnlLoading.Refresh();
            // Tlačidlá sú počas načítavania vypnuté
            btnRefresh.Enabled = false;
            // Both buttons stay disabled until HideLoading runs in LoadCardInfo's finally block,
            // so every load path ends with them enabled again.
            btnClose.Enabled = false;
        }

        private void HideLoading()
        {
            if (_pnlLoading == null) return;
            // Only hides the panel; by the time this runs, LoadCardInfo has already replaced the
            // browser content.
            _pnlLoading.Visible = false;
            btnRefresh.Enabled = true;
            btnClose.Enabled = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Pred začatím certutil necháme Windows prekresliť overlay — s BeginInvoke
            // sa spustí až po tom, čo message loop spracuje pending kresliace správy.
            BeginInvoke(new Action(() => LoadCardInfo()));
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Same sequence as at startup: placeholder page, overlay, then the load queued behind
            // pending paint messages.
            webBrowser.DocumentText = GetLoadingHtml();
            ShowLoading();
            BeginInvoke(new Action(() => LoadCardInfo()));
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Escape also reaches this, because the designer sets this button as the form's
            // CancelButton.
            Close();
        }

        /// <summary>
        /// Runs on the UI thread, since it is always queued through BeginInvoke, so the form does
        /// not respond until certutil and the WMI queries return. Each section already turns its
        /// own failures into HTML, so this catch only sees errors outside those blocks; it then
        /// replaces the whole page with an error page.
        /// </summary>
        private void LoadCardInfo()
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                string html = BuildCardInfoHtml();
                webBrowser.DocumentText = html;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri načítaní informácií o kartách");
                webBrowser.DocumentText = GetErrorHtml(string.Format(Resources.Strings.CardExplorer_Error_LoadFailed_Format, ex.Message));
            }
            finally
            {
                this.Cursor = Cursors.Default;
                // Kept in finally so the cursor and the buttons are restored on both success and
                // error.
                HideLoading();
            }
        }

        /// <summary>
        /// Placeholder page shown inside the browser beneath the overlay; its spinner is plain CSS
        /// animation.
        /// </summary>
        private string GetLoadingHtml()
        {
            // Resource strings are encoded before they are placed into the markup.
            string loadingText = WebUtility.HtmlEncode(Resources.Strings.CardExplorer_Loading_HtmlText);
            string loadingHint = WebUtility.HtmlEncode(Resources.Strings.CardExplorer_Loading_HtmlHint);
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
body { font-family: 'Segoe UI', sans-serif; text-align: center; padding-top: 100px; }
.loader { border: 4px solid #f3f3f3; border-top: 4px solid #4472C4; border-radius: 50%; width: 40px; height: 40px; animation: spin 1s linear infinite; margin: 20px auto; }
@keyframes spin { 0% { transform: rotate(0deg); } 100% { transform: rotate(360deg); } }
</style>
</head>
<body>
<div class='loader'></div>
<p>" + loadingText + @"</p>
<p style='color:#666;font-size:11px;'>" + loadingHint + @"</p>
</body>
</html>";
        }

        /// <summary>
        /// Section order is fixed and becomes the page order. The header opens html and body and
        /// the footer closes them, so the sections only emit div fragments.
        /// </summary>
        private string BuildCardInfoHtml()
        {
            var sb = new StringBuilder();
            sb.Append(GetHtmlHeader());

            // 1. Informácie o Smart Card službe
            sb.Append(BuildServiceStatusSection());

            // 2. Zoznam čítačiek
            sb.Append(BuildReadersSection());

            // 3. Certifikáty priamo z karty pomocou certutil
            sb.Append(BuildCardCertificatesSection());

            // 4. Certifikáty z úložiska Windows (NCZI)
            sb.Append(BuildStoreCertificatesSection());

            sb.Append(GetHtmlFooter());
            return sb.ToString();
        }

        private string BuildServiceStatusSection()
        {
            var sb = new StringBuilder();
            sb.Append("<div class='reader-section'>");
            sb.Append("<h3>Služba Smart Card</h3>");
            sb.Append("<table class='info-table'>");

            try
            {
                // WMI query for the smart card service by its service name. If no row comes back,
                // the loop never runs and the table stays empty.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DisplayName, State FROM Win32_Service WHERE Name = 'SCardSvr'"))
                {
                    foreach (ManagementObject svc in searcher.Get())
                    {
                        var displayName = svc["DisplayName"]?.ToString() ?? "Smart Card";
                        var state = svc["State"]?.ToString() ?? "Unknown";
                        // Only the exact state 'Running' is shown in green and translated; any
                        // other state, for example 'Stopped', is shown as reported, in red.
                        var stateClass = state == "Running" ? "status-ok" : "status-error";
                        var stateText = state == "Running" ? "Spustená" : state;

                        sb.Append($"<tr><td class='label'>Názov:</td><td>{EscapeHtml(displayName)}</td></tr>");
                        sb.Append($"<tr><td class='label'>Stav:</td><td><span class='{stateClass}'>{stateText}</span></td></tr>");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Nepodarilo sa získať stav služby Smart Card");
                // A WMI failure yields a single 'unavailable' row instead of breaking the page.
                sb.Append("<tr><td class='label'>Stav:</td><td><span class='status-error'>Nedostupná</span></td></tr>");
            }

            sb.Append("</table>");
            sb.Append("</div>");
            return sb.ToString();
        }

        private string BuildReadersSection()
        {
            var sb = new StringBuilder();
            sb.Append("<div class='reader-section'>");
            sb.Append("<h3>Čítačky kariet</h3>");

            var readers = new List<ReaderInfo>();

            try
            {
                // The WQL filter is broad; the loop below narrows it.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, Status, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%smart%' OR Name LIKE '%card%' OR Name LIKE '%reader%'"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        var name = device["Name"]?.ToString() ?? "";
                        // Two-step filter on lowercased names: names with 'software' or 'virtual'
                        // are dropped first, then only names with 'smart' or 'card' are kept. So
                        // 'Generic Reader' matches the query but is dropped, 'USB Card Reader' is
                        // kept, and 'Virtual Smart Card' is dropped.
                        if (name.ToLower().Contains("software") || name.ToLower().Contains("virtual")) continue;
                        if (name.ToLower().Contains("smart") || name.ToLower().Contains("card"))
                        {
                            readers.Add(new ReaderInfo
                            {
                                Name = name,
                                Status = device["Status"]?.ToString() ?? "Neznámy",
                                DeviceId = device["DeviceID"]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error leaves the list empty, which renders the same 'no readers' message as
                // finding none.
                logger.Debug(ex, "Chyba pri získavaní zoznamu čítačiek cez WMI");
            }

            if (readers.Count == 0)
            {
                sb.Append("<p class='status-warn'>Žiadne čítačky kariet neboli nájdené.</p>");
            }
            else
            {
                sb.Append("<table class='info-table'>");
                foreach (var reader in readers)
                {
                    // WMI reports 'OK' for a working device; any other status is shown in the
                    // warning colour.
                    var statusClass = reader.Status == "OK" ? "status-ok" : "status-warn";
                    sb.Append($"<tr><td class='label'>Zariadenie:</td><td>{EscapeHtml(reader.Name)}</td></tr>");
                    sb.Append($"<tr><td class='label'>Stav:</td><td><span class='{statusClass}'>{EscapeHtml(reader.Status)}</span></td></tr>");
                    sb.Append("<tr><td colspan='2' style='border-bottom: 2px solid #ddd;'></td></tr>");
                }
                sb.Append("</table>");
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        private string BuildCardCertificatesSection()
        {
            var sb = new StringBuilder();
            sb.Append("<div class='reader-section'>");
            sb.Append("<h3>Čipové karty v čítačkách</h3>");

            // Any failure in this block, such as certutil not being found when the process starts,
            // lands in the catch below and is shown as an error paragraph.
            try
            {
                // Použijeme certutil -scinfo -silent
                var psi = new ProcessStartInfo
                {
                    FileName = "certutil",
                    Arguments = "-scinfo -silent",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = new Process { StartInfo = psi })
                {
                    process.Start();
                    // Both streams are read asynchronously before waiting. This keeps a large
                    // output from filling a pipe and stopping the process from exiting.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    // Waits at most 15000 ms; a process still running after that is killed.
                    bool exited = process.WaitForExit(15000); // 15s timeout
                    if (!exited) process.Kill();
                    // Result blocks until the stdout stream ends, which happens once the process
                    // has exited or been killed.
                    string output = outputTask.Result;

                    // After a timeout, whatever output arrived before the kill is still parsed. A
                    // timeout with no output appends nothing, leaving just the heading.
                    if (exited || !string.IsNullOrEmpty(output))
                    {
                        // Empty output or the 'No readers' text produces the warning instead of
                        // parsing.
                        if (string.IsNullOrWhiteSpace(output) || output.Contains("No readers"))
                        {
                            sb.Append("<p class='status-warn'>Žiadne čítačky kariet neboli nájdené.</p>");
                        }
                        else
                        {
                            // Rozdelenie výstupu podľa čítačiek
                            var blocks = Regex.Split(output, @"(?=---\s*Reader:)");
                            // The lookahead split keeps '--- Reader:' at the start of each block.
                            // The text before the first reader forms a block of its own, which the
                            // Contains check below skips, so readerIndex counts only reader
                            // blocks.
                            int readerIndex = 0;
                            int totalCertsFound = 0;
                            // Hashes are collected across all readers, so a certificate reported
                            // under two readers is shown only under the first.
                            var foundCertHashes = new HashSet<string>();

                            foreach (var block in blocks)
                            {
                                if (!block.Contains("--- Reader:")) continue;
                                readerIndex++;

                                // Multiline makes '.+' stop at the line end, so each match
                                // captures the rest of its own line.
                                var readerNameMatch = Regex.Match(block, @"---\s*Reader:\s*(.+)", RegexOptions.Multiline);
                                var statusMatch = Regex.Match(block, @"---\s*Status:\s*(.+)", RegexOptions.Multiline);
                                var cardMatch = Regex.Match(block, @"---\s+Card:\s*(.+)", RegexOptions.Multiline);

                                sb.Append($"<h4 style='margin-top:{(readerIndex > 1 ? "20" : "5")}px; border-bottom: 2px solid #4472C4; padding-bottom: 4px;'>Čítačka {readerIndex}</h4>");
                                sb.Append("<table class='info-table'>");

                                if (readerNameMatch.Success)
                                {
                                    sb.Append($"<tr><td class='label'>Názov:</td><td>{EscapeHtml(readerNameMatch.Groups[1].Value.Trim())}</td></tr>");
                                }

                                if (statusMatch.Success)
                                {
                                    var statusVal = statusMatch.Groups[1].Value.Trim();
                                    // A card counts as present if the status line contains
                                    // 'available' or 'PRESENT', or if the block has a Card line.
                                    // The raw status text is still shown in small print next to
                                    // the verdict.
                                    bool cardPresent = statusVal.Contains("available")
                                                       || statusVal.Contains("PRESENT")
                                                       || cardMatch.Success;
                                    var statusClass = cardPresent ? "status-ok" : "status-warn";
                                    var statusDisplay = cardPresent ? "Karta vložená" : "Žiadna karta";
                                    sb.Append($"<tr><td class='label'>Stav:</td><td><span class='{statusClass}'>{statusDisplay}</span> <small>({EscapeHtml(statusVal)})</small></td></tr>");
                                }

                                if (cardMatch.Success)
                                {
                                    sb.Append($"<tr><td class='label'>Typ karty:</td><td><strong>{EscapeHtml(cardMatch.Groups[1].Value.Trim())}</strong></td></tr>");
                                }

                                // The ATR is expected on the line after '--- ATR:', indented, as
                                // hex digits and spaces; IgnoreCase also accepts upper-case hex.
                                var atrMatch = Regex.Match(block, @"---\s+ATR:\s*\r?\n\s+([0-9a-f ]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                                if (atrMatch.Success)
                                {
                                    // Runs of whitespace collapse to single spaces and the ends
                                    // are trimmed, so ' aa  bb cc ' becomes 'aa bb cc'.
                                    var atr = Regex.Replace(atrMatch.Groups[1].Value, @"\s+", " ").Trim();
                                    int ai = atr.IndexOf("  ");
                                    if (ai > 0) atr = atr.Substring(0, ai).Trim();
                                    sb.Append($"<tr><td class='label'>ATR:</td><td><code>{EscapeHtml(atr)}</code></td></tr>");
                                }

                                sb.Append("</table>");

                                // Certifikáty v tejto čítačke
                                var certParts = Regex.Split(block, @"={16} Certificate \d+ ={16}");
                                // Splitting on the 'Certificate N' banners, made of sixteen equals
                                // signs on each side, gives one part per certificate plus a
                                // leading part with reader data. The Subject and Cert Hash check
                                // below filters out that leading part.
                                int certCount = 0;

                                foreach (var part in certParts)
                                {
                                    if (!part.Contains("Subject:") || !part.Contains("Cert Hash")) continue;

                                    // Získame Cert Hash pre deduplikáciu
                                    var chHashM = Regex.Match(part, @"Cert Hash\(sha1\):\s*([0-9a-f]+)", RegexOptions.IgnoreCase);
                                    // A part whose hash line does not match the pattern is shown
                                    // without deduplication. Matched hashes are lowercased, so a
                                    // difference in letter case does not make two entries
                                    // distinct.
                                    if (chHashM.Success)
                                    {
                                        var hashVal = chHashM.Groups[1].Value.ToLower();
                                        if (foundCertHashes.Contains(hashVal)) continue;
                                        foundCertHashes.Add(hashVal);
                                    }

                                    // certCount numbers the certificates within this reader;
                                    // duplicates skipped above do not use up a number.
                                    certCount++;
                                    totalCertsFound++;
                                    sb.Append($"<p style='margin-top:10px; font-weight:600; color:#4472C4;'>Certifikát {certCount}</p>");
                                    sb.Append(ParseCertutilCertificate(part));
                                }

                                // The note appears when a Card line was seen but no certificate
                                // was shown, which also happens when all of them duplicated
                                // another reader's.
                                if (certCount == 0 && cardMatch.Success)
                                {
                                    sb.Append("<p class='note'>Na tejto karte neboli nájdené žiadne certifikáty (možno je potrebné zadať PIN).</p>");
                                }
                            }

                            // Reached when the output was non-empty but contained no '--- Reader:'
                            // block.
                            if (readerIndex == 0)
                            {
                                sb.Append("<p class='status-warn'>Neboli nájdené žiadne aktívne čítačky.</p>");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Chyba pri získavaní certifikátov z karty");
                // ex.Message is escaped because it goes straight into the markup.
                sb.Append("<p class='status-error'>Chyba: " + EscapeHtml(ex.Message) + "</p>");
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Parsuje výstup certutil -scinfo pre jeden certifikát
        /// </summary>
        private string ParseCertutilCertificate(string block)
        {
            // Turns one certificate part of certutil output into a two-column table. Each row is
            // added only when its pattern matches, so missing fields simply produce fewer rows.
            var sb = new StringBuilder();
            sb.Append("<table class='cert-table'>");
            sb.Append("<tr><th>Položka</th><th>Hodnota</th></tr>");

            // Subjekt
            var subjectMatch = Regex.Match(block, @"Subject:\s*(.+?)(?=\r?\n[A-Z]|\r?\nNon-root)", RegexOptions.Singleline);
            // The subject is captured lazily up to the next line that starts with an upper-case
            // letter, so indented continuation lines stay part of it. The DN parts below are read
            // from that captured text.
            if (subjectMatch.Success)
            {
                var subject = subjectMatch.Groups[1].Value.Trim();
                var cn = ParseDnComponent(subject, "CN");
                if (!string.IsNullOrEmpty(cn))
                    sb.Append($"<tr><td>Subjekt</td><td><strong>{EscapeHtml(cn)}</strong></td></tr>");

                var serial = ParseDnComponent(subject, "SERIALNUMBER");
                if (!string.IsNullOrEmpty(serial))
                    sb.Append($"<tr><td>ID zdravotníckeho pracovníka</td><td>{EscapeHtml(serial)}</td></tr>");

                var org = ParseDnComponent(subject, "O");
                if (!string.IsNullOrEmpty(org))
                {
                    // Only that exact short value is expanded to the long name; any other
                    // organisation is shown unchanged.
                    var orgDisplay = org == "NCZI" ? "NCZI (Národné centrum zdravotníckych informácií)" : org;
                    sb.Append($"<tr><td>Organizácia</td><td>{EscapeHtml(orgDisplay)}</td></tr>");
                }

                // All OU values are listed in DN order, joined with commas.
                var ous = ParseAllOUs(subject);
                if (ous.Count > 0)
                    sb.Append($"<tr><td>Organizačné jednotky</td><td>{EscapeHtml(string.Join(", ", ous))}</td></tr>");

                var country = ParseDnComponent(subject, "C");
                if (!string.IsNullOrEmpty(country))
                    sb.Append($"<tr><td>Krajina</td><td>{EscapeHtml(country)}</td></tr>");
            }

            // Serial Number cert
            var chSerialMatch = Regex.Match(block, @"Serial Number:\s*([0-9a-f]+)", RegexOptions.IgnoreCase);
            // Takes the first 'Serial Number:' line in the part, hex digits only.
            if (chSerialMatch.Success)
                sb.Append($"<tr><td>Sériové číslo cert.</td><td><code>{EscapeHtml(chSerialMatch.Groups[1].Value)}</code></td></tr>");

            // Issuer
            var issuerMatch = Regex.Match(block, @"Issuer:\s*(.+)", RegexOptions.Multiline);
            // The issuer is read from its own line only, and just its CN is displayed.
            if (issuerMatch.Success)
            {
                var issuerCn = ParseDnComponent(issuerMatch.Groups[1].Value.Trim(), "CN");
                if (!string.IsNullOrEmpty(issuerCn))
                    sb.Append($"<tr><td>Vydavateľ</td><td>{EscapeHtml(issuerCn)}</td></tr>");
            }

            // Platnosť
            var nbMatch = Regex.Match(block, @"NotBefore:\s*(.+)", RegexOptions.Multiline);
            if (nbMatch.Success)
            {
                // NotBefore is displayed as certutil printed it, without parsing.
                sb.Append($"<tr><td>Platný od</td><td>{EscapeHtml(nbMatch.Groups[1].Value.Trim())}</td></tr>");
            }

            var naMatch = Regex.Match(block, @"NotAfter:\s*(.+)", RegexOptions.Multiline);
            if (naMatch.Success)
            {
                var naStr = naMatch.Groups[1].Value.Trim();
                var naDisplay = naStr;
                try
                {
                    // DateTime.Parse uses the current culture. If it cannot read the printed
                    // format, the empty catch leaves the raw text without a status badge.
                    var naDate = DateTime.Parse(naStr);
                    // TimeSpan.Days truncates toward zero. With 10 days 5 hours left it gives 10,
                    // a warning; 29.9 days gives 29, still a warning; only from 30 is it green.
                    // Twelve hours past expiry gives 0, still a warning rather than expired; only
                    // a full day past gives -1 and the expired label.
                    var daysLeft = (naDate - DateTime.Now).Days;
                    if (daysLeft < 0)
                        naDisplay = $"{naStr} <span class='status-error'>(VYPRŠANÝ!)</span>";
                    else if (daysLeft < 30)
                        naDisplay = $"{naStr} <span class='status-warn'>(zostáva {daysLeft} dní!)</span>";
                    else
                        naDisplay = $"{naStr} <span class='status-ok'>(zostáva {daysLeft} dní)</span>";
                }
                catch { }
                sb.Append($"<tr><td>Platný do</td><td>{naDisplay}</td></tr>");
            }

            // Thumbprint
            var thumbMatch = Regex.Match(block, @"Cert Hash\(sha1\):\s*([0-9a-f]+)", RegexOptions.IgnoreCase);
            // Uses the same hash pattern as the deduplication in BuildCardCertificatesSection.
            if (thumbMatch.Success)
                sb.Append($"<tr><td>SHA1 odtlačok</td><td><code>{EscapeHtml(thumbMatch.Groups[1].Value)}</code></td></tr>");

            // Key Usage / Application
            var appMatch = Regex.Match(block, @"Application\[0\]\s*=\s*[\d\.]+\s+(.+)", RegexOptions.Multiline);
            // Only the first application policy is shown. The dotted identifier is skipped and the
            // readable name after it is captured, so 'Application[0] = 1.2.3 Name' yields 'Name'.
            if (appMatch.Success)
                sb.Append($"<tr><td>Použitie</td><td>{EscapeHtml(appMatch.Groups[1].Value.Trim())}</td></tr>");

            // Key Container
            var kcMatch = Regex.Match(block, @"Key Container\s*=\s*(.+?)(?:\s*\[|$)", RegexOptions.Multiline);
            // The value stops before a ' [' suffix or at the line end; a container printed as
            // '(null)' is left out.
            if (kcMatch.Success && !kcMatch.Groups[1].Value.Contains("(null)"))
                sb.Append($"<tr><td>Kontajner kľúča</td><td><code>{EscapeHtml(kcMatch.Groups[1].Value.Trim())}</code></td></tr>");

            sb.Append("</table>");
            return sb.ToString();
        }

        private string BuildStoreCertificatesSection()
        {
            var sb = new StringBuilder();
            sb.Append("<div class='reader-section'>");
            sb.Append("<h3>Certifikáty v úložisku Windows (NCZI)</h3>");

            var ncziCerts = new List<X509Certificate2>();

            try
            {
                // Only the current user's personal store is read, and it is opened read-only.
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);

                    foreach (var cert in store.Certificates)
                    {
                        // Case-sensitive substring tests on the subject and issuer strings decide
                        // which certificates are listed.
                        if (cert.Subject.Contains("NCZI") ||
                            cert.Issuer.Contains("NCZI") ||
                            cert.Subject.Contains("Smart Card"))
                        {
                            ncziCerts.Add(cert);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Chyba pri čítaní certifikátov z úložiska");
                // After a store error the list is empty, so the 'none found' warning and the tip
                // follow this error message.
                sb.Append("<p class='status-error'>Chyba pri čítaní certifikátov: " + EscapeHtml(ex.Message) + "</p>");
            }

            if (ncziCerts.Count == 0)
            {
                sb.Append("<p class='status-warn'>Žiadne NCZI certifikáty neboli nájdené v úložisku.</p>");
                sb.Append("<p class='note'>Tip: Certifikát sa zobrazí až po prvom použití karty (zadaní PIN).</p>");
            }
            else
            {
                sb.Append($"<p>Nájdených certifikátov: <strong>{ncziCerts.Count}</strong></p>");

                foreach (var cert in ncziCerts)
                {
                    // Each matching certificate gets its own table, in store enumeration order.
                    sb.Append(BuildCertificateTable(cert));
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the table for a store certificate from X509Certificate2 properties rather than
        /// from parsed text. It uses the same row labels and expiry thresholds as
        /// ParseCertutilCertificate, plus a private-key row.
        /// </summary>
        private string BuildCertificateTable(X509Certificate2 cert)
        {
            var sb = new StringBuilder();
            sb.Append("<table class='cert-table'>");
            sb.Append("<tr><th>Položka</th><th>Hodnota</th></tr>");

            var cn = ParseDnComponent(cert.Subject, "CN");
            // The CN row is always emitted; a subject without CN gives an empty cell, because
            // ParseDnComponent returns an empty string.
            sb.Append($"<tr><td>Subjekt</td><td><strong>{EscapeHtml(cn)}</strong></td></tr>");

            var serial = ParseDnComponent(cert.Subject, "SERIALNUMBER");
            if (!string.IsNullOrEmpty(serial))
                sb.Append($"<tr><td>Sériové číslo (DN)</td><td>{EscapeHtml(serial)}</td></tr>");

            // SerialNumber and Thumbprint come from X509Certificate2 as hex strings and are
            // inserted as they are.
            sb.Append($"<tr><td>Sériové číslo cert.</td><td><code>{cert.SerialNumber}</code></td></tr>");

            var org = ParseDnComponent(cert.Subject, "O");
            if (!string.IsNullOrEmpty(org))
            {
                var orgDisplay = org;
                if (org == "NCZI")
                    orgDisplay = "NCZI (Národné centrum zdravotníckych informácií)";
                sb.Append($"<tr><td>Organizácia</td><td>{EscapeHtml(orgDisplay)}</td></tr>");
            }

            var ous = ParseAllOUs(cert.Subject);
            if (ous.Count > 0)
                sb.Append($"<tr><td>Organizačné jednotky</td><td>{EscapeHtml(string.Join(", ", ous))}</td></tr>");

            var country = ParseDnComponent(cert.Subject, "C");
            if (!string.IsNullOrEmpty(country))
                sb.Append($"<tr><td>Krajina</td><td>{EscapeHtml(country)}</td></tr>");

            var issuerCn = ParseDnComponent(cert.Issuer, "CN");
            sb.Append($"<tr><td>Vydavateľ</td><td>{EscapeHtml(issuerCn)}</td></tr>");

            // Dates use the fixed pattern 'd. M. yyyy HH:mm' in local time rather than the culture
            // default.
            sb.Append($"<tr><td>Platný od</td><td>{cert.NotBefore:d. M. yyyy HH:mm}</td></tr>");

            // Same truncating day count as the certutil path: below 0 is expired, 0 to 29 is a
            // warning, and 30 or more is OK.
            var daysLeft = (cert.NotAfter - DateTime.Now).Days;
            string expiryClass;
            string expiryText;
            if (daysLeft < 0) { expiryClass = "status-error"; expiryText = "(VYPRŠANÝ!)"; }
            else if (daysLeft < 30) { expiryClass = "status-warn"; expiryText = $"(zostáva {daysLeft} dní!)"; }
            else { expiryClass = "status-ok"; expiryText = $"(zostáva {daysLeft} dní)"; }

            sb.Append($"<tr><td>Platný do</td><td>{cert.NotAfter:d. M. yyyy HH:mm} <span class='{expiryClass}'>{expiryText}</span></td></tr>");
            sb.Append($"<tr><td>SHA1 odtlačok</td><td><code>{cert.Thumbprint}</code></td></tr>");

            // HasPrivateKey only reports whether a key is associated with the certificate; the key
            // itself is not opened.
            var hasPrivateKey = cert.HasPrivateKey ? "Áno" : "Nie";
            var pkClass = cert.HasPrivateKey ? "status-ok" : "status-warn";
            sb.Append($"<tr><td>Má privátny kľúč</td><td><span class='{pkClass}'>{hasPrivateKey}</span></td></tr>");

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first value of one DN attribute, or an empty string. The name must stand at
        /// the start or after a comma, so it does not match the tail of a longer attribute name. A
        /// quoted value is returned without its quotes and may contain commas; an unquoted one runs
        /// to the next comma, untrimmed. For 'CN=Test User, O="A, B", C=SK', asking for 'O' gives
        /// 'A, B' and asking for 'C' gives 'SK'.
        /// </summary>
        private string ParseDnComponent(string dn, string component)
        {
            if (string.IsNullOrEmpty(dn)) return string.Empty;
            string pattern = $@"(?:^|,\s*){component}=(?:""([^""]*)""|([^,]*))";
            var match = Regex.Match(dn, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // Group 1 only takes part for a quoted value; otherwise group 2 holds the unquoted
                // text.
                if (!match.Groups[1].Success)
                    return match.Groups[2].Value;
                return match.Groups[1].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Collects every OU value in order. Unlike ParseDnComponent it has no start-or-comma
        /// anchor, and it trims each value.
        /// </summary>
        private List<string> ParseAllOUs(string dn)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(dn)) return result;
            string pattern = @"OU=(?:""([^""]*)""|([^,]*))";
            var matches = Regex.Matches(dn, pattern, RegexOptions.IgnoreCase);
            foreach (Match m in matches)
            {
                var val = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                result.Add(val.Trim());
            }
            return result;
        }

        private string EscapeHtml(string text)
        {
            // Null and empty both become an empty string, so callers can pass parse results
            // straight in.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Opens the document and the body and defines the CSS classes the sections use. The body
        /// is left open for the sections and closed by GetHtmlFooter. The timestamp is taken when
        /// the page is built, so each refresh shows a new one.
        /// </summary>
        private string GetHtmlHeader()
        {
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
body {
    font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
    font-size: 12px;
    margin: 10px;
    background-color: #f5f5f5;
    -webkit-user-select: text;
    user-select: text;
    cursor: default;
}
h3 {
    color: #333;
    margin: 15px 0 8px 0;
    font-size: 13px;
    border-bottom: 1px solid #ddd;
    padding-bottom: 4px;
}
.reader-section {
    background-color: white;
    border: 1px solid #ccc;
    border-radius: 6px;
    padding: 12px 15px;
    margin-bottom: 15px;
    box-shadow: 0 1px 3px rgba(0,0,0,0.1);
}
.info-table {
    width: 100%;
    border-collapse: collapse;
    margin-bottom: 10px;
}
.info-table td {
    padding: 4px 8px;
    border-bottom: 1px solid #eee;
}
.info-table td.label {
    width: 120px;
    font-weight: 600;
    color: #555;
}
.cert-table {
    width: 100%;
    border-collapse: collapse;
    margin-bottom: 15px;
}
.cert-table th {
    background-color: #4472C4;
    color: white;
    padding: 8px;
    text-align: left;
    font-weight: 600;
}
.cert-table td {
    padding: 6px 8px;
    border: 1px solid #ddd;
}
.cert-table tr:nth-child(even) {
    background-color: #f9f9f9;
}
code {
    font-family: Consolas, monospace;
    font-size: 11px;
    background-color: #f0f0f0;
    padding: 1px 4px;
    border-radius: 3px;
}
.status-ok { color: #28a745; font-weight: 600; }
.status-warn { color: #e6a700; font-weight: 600; }
.status-error { color: #dc3545; font-weight: 600; }
.note {
    font-style: italic;
    color: #666;
    margin-top: 10px;
    padding: 8px;
    background-color: #fff3cd;
    border-radius: 4px;
}
p { margin: 8px 0; }
</style>
</head>
<body>
<h2 style='margin-top: 0;'>Informácie o čipovej karte</h2>
<p style='color: #666;'>Dátum: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + @"</p>
";
        }

        private string GetHtmlFooter()
        {
            return @"
</body>
</html>";
        }

        /// <summary>
        /// Reuses the header and footer so the error page has the same styling. The message is
        /// encoded here, so callers pass plain text.
        /// </summary>
        private string GetErrorHtml(string message)
        {
            return GetHtmlHeader() +
                "<div class='reader-section'>" +
                "<p class='status-error'>" + EscapeHtml(message) + "</p>" +
                "</div>" +
                GetHtmlFooter();
        }

        /// <summary>
        /// Holds one WMI device row between the query loop and the rendering loop in
        /// BuildReadersSection.
        /// </summary>
        private class ReaderInfo
        {
            public string Name { get; set; }
            public string Status { get; set; }
            public string DeviceId { get; set; }
        }
    }
}
