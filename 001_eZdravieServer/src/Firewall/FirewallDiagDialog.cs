/*
 * Shows one modeless window per process with the firewall diagnosis that a FirewallMonitor
 * reports, and lets the user act on it. The constructor adds extra controls around the fixed
 * layout from InitializeComponent, subscribes to the monitor's ResultChanged event and renders the
 * monitor's LastResult at once. Each later result is marshalled to the UI thread with BeginInvoke.
 * UpdateUi fills the status rows, the per-port probe block and the conclusion text, stacks the
 * lower controls under the grown probe label and picks the enabled buttons from the
 * recommendation. Buttons ask the monitor to apply a fix or rescan, open a shell target, or
 * restart the application; closing unsubscribes and cancels a pending fix.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using eZdravieServer;
using eZdravieServer.HealthCheck;
using eZdravieServer.Resources;
using eZdravieServer.Ui;
using GalsaNia.Firewall;

namespace GalsaNia
{
    /// <summary>
    /// Diagnostický panel firewallu: profil siete, pravidlo pre aplikáciu, LAN sondy
    /// a odporúčaná oprava.
    /// </summary>
    public class FirewallDiagDialog : Form
    {
        // ---------------------------------------------------------------
        // Singleton — jeden dialóg na proces. NotifyIcon callback nesmie
        // otvoriť viacero dialógových okien naraz.
        // ---------------------------------------------------------------
        private static FirewallDiagDialog _instance;

        /// <summary>
        /// Creates the dialog when none exists or the old one is disposed; otherwise it only brings
        /// the existing window to the front. Show is modeless, so the call returns at once.
        /// </summary>
        public static void ShowOrActivate(IWin32Window owner, FirewallMonitor monitor)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new FirewallDiagDialog(monitor);
                // Clearing the static field on close makes the next call build a fresh dialog
                // instead of calling Activate on a closed one.
                _instance.FormClosed += (s, e) => _instance = null;
                _instance.Show(owner);
            }
            else
            {
                _instance.Activate();
            }
        }

        // ---------------------------------------------------------------
        // Inštančné polia
        // ---------------------------------------------------------------
        private readonly FirewallMonitor _monitor;
        /// <summary>
        /// Owned by the dialog: a new source is made on each Fix click, and OnFormClosed cancels
        /// and disposes it.
        /// </summary>
        private CancellationTokenSource _runCts;

        /// <summary>
        /// Sentinel Tag value for btnSecondary; btnSecondary_Click checks for it before it treats
        /// the Tag as a shell target.
        /// </summary>
        private const string SecondaryActionRestart = "ezs://restart";

        // Controls created in code next to the Designer-declared fields
        private Panel _pnlConclusion;
        private ProgressBar _progScan;
        private ToolTip _tooltips;

        // Conclusion accent stripe colour, recomputed on each UpdateUi
        private Color _conclusionAccent = UiTheme.TextSecondary;

        /// <summary>
        /// Assigned in BuildTooltips rather than InitializeComponent; Dispose releases it, and the
        /// tooltip with it.
        /// </summary>
        private IContainer components;
        private Label lblProfile;
        private Label lblProduct;
        private Label lblFwEnabled;
        private Label lblRule;
        private Label lblProbe;
        private Label lblSummary;
        private Label lblLastChecked;
        private Button btnFix;
        private Button btnRefresh;
        private Button btnSecondary;
        private Button btnClose;

        private FirewallDiagDialog(FirewallMonitor monitor)
        {
            // Must run first, because the Build helpers below read the layout bounds of lblSummary
            // and btnRefresh.
            InitializeComponent();

            Helpers.ApplyAppIcon(this);

            Text = Strings.FirewallDiag_Title;
            Font = UiTheme.Body;
            BackColor = UiTheme.BgPanel;
            FlatButtonStyle.ApplyPrimary(btnFix);
            FlatButtonStyle.ApplySecondary(btnRefresh);
            FlatButtonStyle.ApplySecondary(btnSecondary);
            FlatButtonStyle.ApplySecondary(btnClose);

            // BuildTooltips must run before the first UpdateUi, since the tooltip methods return
            // early while _tooltips is null.
            BuildConclusionAccent();
            BuildScanProgress();
            BuildTooltips();

            // The first render uses LastResult, which may be null and then shows the "starting"
            // text with Fix disabled.
            _monitor = monitor;
            _monitor.ResultChanged += OnResultChanged;
            UpdateUi(_monitor.LastResult);
        }

        /// <summary>
        /// Replace the lone lblSummary at its Designer location with a Panel containing
        /// a 3 px left accent stripe + the label. Keeps the existing control references
        /// intact (UpdateUi sets lblSummary.Text/ForeColor).
        /// </summary>
        private void BuildConclusionAccent()
        {
            // Capture the Designer location before we re-parent.
            Rectangle loc = lblSummary.Bounds;

            // The panel takes over the label's layout rectangle, by default 12,132 at 440×60.
            _pnlConclusion = new Panel
            {
                Location  = new Point(loc.X, loc.Y),
                Size      = new Size(loc.Width, loc.Height),
                BackColor = UiTheme.BgPanel,
            };

            // The stripe colour is read at paint time, so UpdateUi only changes _conclusionAccent
            // and calls Invalidate.
            _pnlConclusion.Paint += (s, e) =>
            {
                using (var accentBrush = new SolidBrush(_conclusionAccent))
                    e.Graphics.FillRectangle(accentBrush, 0, 0, 3, _pnlConclusion.Height);
            };

            // The label is moved into the panel, so its coordinates become panel-relative.
            Controls.Remove(lblSummary);
            // x=10 leaves room for the 3 px stripe plus a gap; width is panel width minus 12, e.g.
            // 440 − 12 = 428.
            lblSummary.Location  = new Point(10, 0);
            lblSummary.Size      = new Size(_pnlConclusion.Width - 12, _pnlConclusion.Height);
            lblSummary.ForeColor = UiTheme.TextPrimary;
            _pnlConclusion.Controls.Add(lblSummary);

            Controls.Add(_pnlConclusion);
        }

        private void BuildTooltips()
        {
            components = new Container(); // Dispose uvoľní tooltip s dialógom
            // Delays are in milliseconds: 400 ms before showing, visible up to 20 s; ShowAlways
            // shows tips even when the form is inactive.
            _tooltips = new ToolTip(components)
            {
                AutoPopDelay  = 20000,
                InitialDelay  = 400,
                ReshowDelay   = 200,
                ShowAlways    = true,
            };
        }

        private void BuildScanProgress()
        {
            // With the default sizes the bar spans Refresh plus Secondary: 100 + 160 + 16 = 276
            // px. It stays hidden except during a rescan.
            _progScan = new ProgressBar
            {
                Style               = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Width               = btnRefresh.Width + btnSecondary.Width + 16,
                Height              = 4,
                Location            = new Point(btnRefresh.Left, btnRefresh.Bottom + 4),
                Visible             = false,
            };
            Controls.Add(_progScan);
        }

        private void OnResultChanged(object sender, TransitionEventArgs e)
        {
            // A result can arrive after the form is disposed; BeginInvoke would then have no
            // window handle to post to.
            if (IsDisposed) return;
            // e.Current is captured now, so the UI shows the result this event carried even if a
            // newer one follows.
            BeginInvoke((Action)(() => UpdateUi(e.Current)));
        }

        private void UpdateUi(ValdaTro.Firewall.DiagnosticsResult r)
        {
            // No result yet: only the summary, the accent and the Fix button change, and the other
            // labels keep their text.
            if (r == null)
            {
                lblSummary.Text      = "Diagnostika sa spúšťa…";
                lblSummary.ForeColor = UiTheme.TextSecondary;
                _conclusionAccent    = UiTheme.TextSecondary;
                _pnlConclusion?.Invalidate();
                btnFix.Enabled       = false;
                return;
            }

            lblProfile.Text = string.Format("Aktívny profil: {0}", r.ActiveProfile);
            lblProduct.Text = "Aktívny firewall: " + ProductDisplayName(r.Product);
            ApplyProductTooltip(r);

            // A disabled firewall for the active profile is an Error row.
            ApplyStatusRow(lblFwEnabled,
                "Firewall zapnutý",
                r.ProfileFirewallEnabled ? "Áno" : "Nie",
                r.ProfileFirewallEnabled ? HealthCheckSeverity.Ok : HealthCheckSeverity.Error);

            // A missing rule for our executable is only a warning.
            ApplyStatusRow(lblRule,
                "Path-based pravidlo",
                r.RuleForOurExe != null ? r.RuleForOurExe.Name : "chýba",
                r.RuleForOurExe != null ? HealthCheckSeverity.Ok : HealthCheckSeverity.Warn);

            ApplyProbesRows(r);
            ApplyProbeTooltip(r);
            // Must follow ApplyProbesRows, because the probe label's height is only known after
            // its text is set.
            RelayoutBelowProbe();

            // The accent colour comes from the formatter's severity, while the text comes from
            // ConclusionFor.
            var summary = FirewallStatusFormatter.Format(r);
            lblSummary.Text      = ConclusionFor(r.Recommendation, ProductDisplayName(r.Product));
            lblSummary.ForeColor = UiTheme.TextPrimary;
            _conclusionAccent    = SeverityColor(summary.Severity);
            _pnlConclusion?.Invalidate();

            // AtUtc is shown in local time as hours, minutes and seconds.
            lblLastChecked.Text      = string.Format("Posledná kontrola: {0:HH:mm:ss}", r.AtUtc.ToLocalTime());
            lblLastChecked.ForeColor = UiTheme.TextSecondary;

            ConfigureButtons(r.Recommendation);
        }

        private static void ApplyStatusRow(Label lbl, string title, string value, HealthCheckSeverity sev)
        {
            // Info and any other severity fall back to the same dot as Ok; only the colour
            // differs.
            string glyph = sev == HealthCheckSeverity.Ok    ? "●" :
                           sev == HealthCheckSeverity.Warn   ? "⚠" :
                           sev == HealthCheckSeverity.Error  ? "✕" : "●";
            lbl.ForeColor = SeverityColor(sev);
            lbl.Text = glyph + "  " + title + ": " + value;
        }

        private static Color SeverityColor(HealthCheckSeverity sev)
        {
            switch (sev)
            {
                case HealthCheckSeverity.Ok:    return UiTheme.StatusOk;
                case HealthCheckSeverity.Warn:  return UiTheme.StatusWarn;
                case HealthCheckSeverity.Error: return UiTheme.StatusError;
                case HealthCheckSeverity.Info:  return UiTheme.StatusInfo;
                default:                        return UiTheme.TextPrimary;
            }
        }

        /// <summary>
        /// Render the per-port probe block. When AllProbes is populated each port gets its
        /// own row with the role label (gRPC / HTTP / HTTPS) and outcome. When AllProbes is
        /// empty we keep the single-line summary.
        /// </summary>
        private void ApplyProbesRows(ValdaTro.Firewall.DiagnosticsResult r)
        {
            // Labels are AutoSize=true, so just set Text.
            lblProbe.AutoSize = true;
            // Width is capped at the layout width of 440; a height of 0 lets each probe line add
            // height.
            lblProbe.MaximumSize = new System.Drawing.Size(
                440, 0);  // 0 = unbounded height; let it grow

            var probes = r.AllProbes;
            // Without the per-port list, the single Probe outcome is shown as one status row.
            if (probes == null || probes.Count == 0)
            {
                // Fallback path — keep the single-line summary
                ApplyStatusRow(lblProbe,
                    "LAN sonda",
                    ProbeDescription(r.Probe),
                    ProbeSeverity(r.Probe));
                return;
            }

            // Comparing enum values with > keeps the highest-valued severity among the probes. For
            // example, an Ok probe followed by a Failed one (Error) colours the whole block with
            // the Error colour.
            HealthCheckSeverity topSev = HealthCheckSeverity.Ok;
            var sb = new System.Text.StringBuilder();
            sb.Append("LAN sonda:");
            foreach (var p in probes)
            {
                var sev   = ProbeSeverity(p);
                if (sev > topSev) topSev = sev;

                string glyph = sev == HealthCheckSeverity.Ok    ? "●" :
                               sev == HealthCheckSeverity.Warn   ? "⚠" :
                               sev == HealthCheckSeverity.Error  ? "✕" : "●";

                string portLabel = PortRoleLabel(p.Port);
                // Failed and Skipped include FailureReason; any other kind shows a dash.
                string desc      = p.Kind == ValdaTro.Firewall.ProbeKind.Success
                    ? "OK"
                    : p.Kind == ValdaTro.Firewall.ProbeKind.Failed
                        ? "zlyhalo (" + p.FailureReason + ")"
                        : p.Kind == ValdaTro.Firewall.ProbeKind.Skipped
                            ? "preskočené (" + p.FailureReason + ")"
                            : "—";

                sb.Append("\r\n  ")
                  .Append(glyph).Append("  ")
                  .Append(portLabel).Append(" · ")
                  .Append(p.AttemptedIp != null ? (p.AttemptedIp + ":" + p.Port) : ("port " + p.Port))
                  .Append(" → ")
                  .Append(desc);
            }

            lblProbe.ForeColor = SeverityColor(topSev);
            lblProbe.Text      = sb.ToString();
        }

        /// <summary>
        /// Maps three fixed ports to role labels; any other port is shown as "port N".
        /// </summary>
        private static string PortRoleLabel(int port)
        {
            switch (port)
            {
                case 50051: return "gRPC";
                case 59152: return "HTTP REST";
                case 59153: return "HTTPS REST";
                default:    return "port " + port;
            }
        }

        /// <summary>
        /// After probe label may have grown taller, shift Conclusion / Buttons / LastChecked
        /// downward accordingly and resize the form to fit. Positions are always computed
        /// from lblProbe's actual bottom, so re-renders stay consistent.
        /// </summary>
        private void RelayoutBelowProbe()
        {
            // Example: if lblProbe ends at 120, the panel moves to 132–192, the buttons to
            // 200–228, the progress bar to 236–240, and last-checked to 244–262. The client height
            // becomes 274.
            const int belowProbeGap = 12;
            int next = lblProbe.Bottom + belowProbeGap;

            if (_pnlConclusion != null)
            {
                _pnlConclusion.Top = next;
                next = _pnlConclusion.Bottom + 8;
            }

            // All four buttons share one row.
            btnRefresh.Top  = btnSecondary.Top = btnFix.Top = btnClose.Top = next;
            next = btnFix.Bottom + 8;

            if (_progScan != null)
            {
                _progScan.Top = next;
                next = _progScan.Bottom + 4;
            }
            lblLastChecked.Top = next;

            int formBottom = lblLastChecked.Bottom + 12;
            // Resizes only on a change, so repeated renders of the same height cause no extra
            // layout.
            if (ClientSize.Height != formBottom)
                ClientSize = new Size(ClientSize.Width, formBottom);
        }

        /// <summary>
        /// A null outcome and Skipped both count as Info, so neither raises the block's colour
        /// above Ok.
        /// </summary>
        private static HealthCheckSeverity ProbeSeverity(ValdaTro.Firewall.ProbeOutcome p)
        {
            if (p == null) return HealthCheckSeverity.Info;
            switch (p.Kind)
            {
                case ValdaTro.Firewall.ProbeKind.Success: return HealthCheckSeverity.Ok;
                case ValdaTro.Firewall.ProbeKind.Failed:  return HealthCheckSeverity.Error;
                case ValdaTro.Firewall.ProbeKind.Skipped: return HealthCheckSeverity.Info;
                default:                                          return HealthCheckSeverity.Info;
            }
        }

        /// <summary>
        /// Detects the placeholder text that is reported when no product is registered, and
        /// explains it in a tooltip. Any other name clears the tooltip text set earlier.
        /// </summary>
        private void ApplyProductTooltip(ValdaTro.Firewall.DiagnosticsResult r)
        {
            if (_tooltips == null) return;
            var name = r?.Product?.DisplayName ?? "";
            bool noProduct = name.IndexOf("no firewall product registered",
                                          StringComparison.OrdinalIgnoreCase) >= 0;
            if (noProduct)
            {
                _tooltips.SetToolTip(lblProduct,
                    "Žiadny tretí firewall (ESET, Kaspersky…) sa neregistroval v "
                  + "Security Center. Toto je normálne — Windows Defender je v takom "
                  + "prípade implicitný firewall a riadia sa Defender pravidlá.");
            }
            else
            {
                // Clear stale tooltip when we transition back to a real product name.
                _tooltips.SetToolTip(lblProduct, string.Empty);
            }
        }

        private void ApplyProbeTooltip(ValdaTro.Firewall.DiagnosticsResult r)
        {
            // Uses only the single Probe outcome, not AllProbes; a null Probe leaves the current
            // tooltip as it is.
            if (_tooltips == null || r?.Probe == null) return;
            if (r.Probe.Kind != ValdaTro.Firewall.ProbeKind.Failed)
            {
                _tooltips.SetToolTip(lblProbe, string.Empty);
                return;
            }
            // A missing IP is shown as "?".
            string ip      = r.Probe.AttemptedIp != null ? r.Probe.AttemptedIp.ToString() : "?";
            string profile = r.ActiveProfile.ToString();
            _tooltips.SetToolTip(lblProbe,
                $"Sonda otvorila TCP spojenie z {ip} na port {r.Probe.Port} a " +
                "nedostala odpoveď (" + r.Probe.FailureReason + "). " +
                "Profil tohto rozhrania: " + profile + ".\r\n\r\n" +
                "Ak je profil Public, prepnite sieť na Privátnu (Nastavenia → Sieť → " +
                "vlastnosti aktívneho pripojenia → Privátna).\r\n" +
                "Ak je IP nedostupná z LAN (host-only, VPN bez routovania), klienti TalvatixMD " +
                "ju aj tak nepoužijú — diagnostika sa spustí znova pri zmene siete.");
        }

        /// <summary>
        /// Null product or name gives "neznámy"; the placeholder text is replaced with the
        /// localized no-product string.
        /// </summary>
        private static string ProductDisplayName(ValdaTro.Firewall.FirewallProductInfo p)
        {
            if (p == null) return "neznámy";
            var raw = p.DisplayName ?? "neznámy";
            if (raw.IndexOf("no firewall product registered", StringComparison.OrdinalIgnoreCase) >= 0)
                return Strings.Firewall_NoProduct;
            return raw;
        }

        private static string ProbeDescription(ValdaTro.Firewall.ProbeOutcome p)
        {
            if (p == null) return "—";
            switch (p.Kind)
            {
                case ValdaTro.Firewall.ProbeKind.Success:
                    return string.Format("✓ {0}:{1}", p.AttemptedIp, p.Port);
                case ValdaTro.Firewall.ProbeKind.Failed:
                    return string.Format("✗ zlyhalo na {0}:{1} ({2})", p.AttemptedIp, p.Port, p.FailureReason);
                case ValdaTro.Firewall.ProbeKind.Skipped:
                    return "preskočená (" + p.FailureReason + ")";
                default:
                    return "—";
            }
        }

        /// <summary>
        /// productName is used only for the third-party case; values not listed give a dash.
        /// </summary>
        private static string ConclusionFor(ValdaTro.Firewall.Recommendation rec, string productName)
        {
            switch (rec)
            {
                case ValdaTro.Firewall.Recommendation.AllGood:
                    return "Všetko OK. Firewall nebráni LAN spojeniam na eZdravieServer.";
                case ValdaTro.Firewall.Recommendation.NeedsOurRule:
                    return "Firewall blokuje LAN spojenia. Kliknite \"Opraviť\" pre vytvorenie pravidla.";
                case ValdaTro.Firewall.Recommendation.PublicNetworkMisclassified:
                    return "Aktívna sieť je označená ako Verejná. Pravidlá Talvatix platia len pre Doménu/Privátnu " +
                           "sieť, takže Defender blokuje LAN spojenia. Otvorte sieťové nastavenia a prepnite profil " +
                           "aktívneho pripojenia na Privátnu sieť (Nastavenia → Sieť a internet → vlastnosti pripojenia → " +
                           "Privátna sieť).";
                case ValdaTro.Firewall.Recommendation.ThirdPartyFirewall:
                    return "Aktívny firewall: " + productName + ". Pridajte výnimku pre eZdravieServer.exe vo svojom "
                         + "firewall produkte (napr. ESET → Setup → Network → Firewall).";
                case ValdaTro.Firewall.Recommendation.FirewallOff:
                    return "Windows Firewall je vypnutý. Kontaktujte správcu siete.";
                case ValdaTro.Firewall.Recommendation.ApplicationUnreachable:
                    return "eZdravieServer neodpovedá na LAN (služba nebeží). Firewall pravdepodobne prepúšťa dáta, "
                         + "ale cieľový port nie je otvorený v aplikácii. Skontrolujte, či sú certifikáty v poriadku "
                         + "alebo reštartujte aplikáciu.";
                case ValdaTro.Firewall.Recommendation.PortReserved:
                    return Strings.FwConclusion_PortReserved;
                case ValdaTro.Firewall.Recommendation.Unknown:
                    return "Diagnostika prebehne po pripojení do siete a prihlásení.";
                default:
                    return "—";
            }
        }

        /// <summary>
        /// Fix is enabled only for NeedsOurRule and PortReserved.
        /// </summary>
        private void ConfigureButtons(ValdaTro.Firewall.Recommendation rec)
        {
            btnFix.Enabled = (rec == ValdaTro.Firewall.Recommendation.NeedsOurRule
                           || rec == ValdaTro.Firewall.Recommendation.PortReserved);
            // Shown by default; the default branch hides it again and clears the Tag, so a click
            // does nothing.
            btnSecondary.Visible = true;

            switch (rec)
            {
                case ValdaTro.Firewall.Recommendation.PublicNetworkMisclassified:
                    btnSecondary.Text = "Otvoriť sieťové nastavenia";
                    // The Tag holds the target that btnSecondary_Click passes to the shell.
                    btnSecondary.Tag  = "ms-settings:network";
                    break;
                case ValdaTro.Firewall.Recommendation.ThirdPartyFirewall:
                    btnSecondary.Text = "Otvoriť návod (KB)";
                    btnSecondary.Tag  = "https://help.vendor.example/firewall-3rd-party";
                    break;
                case ValdaTro.Firewall.Recommendation.FirewallOff:
                    btnSecondary.Text = "Otvoriť firewall ovládanie";
                    btnSecondary.Tag  = "firewall.cpl";
                    break;
                case ValdaTro.Firewall.Recommendation.ApplicationUnreachable:
                    btnSecondary.Text = "Reštartovať aplikáciu";
                    // Restart cases store the sentinel, so the click handler asks for confirmation
                    // instead of launching a target.
                    btnSecondary.Tag  = SecondaryActionRestart;
                    break;
                case ValdaTro.Firewall.Recommendation.PortReserved:
                    btnSecondary.Text = "Reštartovať aplikáciu";
                    btnSecondary.Tag  = SecondaryActionRestart;
                    break;
                default:
                    btnSecondary.Visible = false;
                    btnSecondary.Tag     = null;
                    break;
            }
        }

        /// <summary>
        /// An async void handler: each exception is caught here, so none reaches the message loop.
        /// </summary>
        private async void btnFix_Click(object sender, EventArgs e)
        {
            btnFix.Enabled = false;
            btnFix.Text = "Aplikuje sa…";

            // Any previous run is cancelled and its source disposed before a new one replaces it.
            _runCts?.Cancel();
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();

            try
            {
                var outcome = await _monitor.ApplyFixAsync(_runCts.Token);
                // A cancelled elevation prompt re-enables Fix so the user can retry.
                if (outcome.UserCancelledUac)
                {
                    btnFix.Text = "Opraviť (UAC zrušené)";
                    btnFix.Enabled = true;
                    return;
                }
                if (outcome.Reason == Firewall.SetupReason.TalvatixCmdNotFound)
                {
                    MessageBox.Show(this,
                        "talvatix-cmd.exe nie je k dispozícii. Funkcia vyžaduje Talvatix MD verziu ≥ 1.5.0.",
                        "Diagnostika firewallu",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    btnFix.Text = "Opraviť";
                    return;
                }
                // Any other failure shows the tail of stderr, or a pointer to the log when none is
                // present.
                if (outcome.Reason != Firewall.SetupReason.Ok)
                {
                    MessageBox.Show(this,
                        outcome.RawStderrTail ?? "Pozri log pre detail.",
                        "Chyba pri aplikácii pravidla",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    btnFix.Text = "Opraviť (chyba — kliknite pre detail)";
                    btnFix.Enabled = true;
                    return;
                }
                // On success the button stays disabled until a later UpdateUi enables it through
                // ConfigureButtons.
                btnFix.Text = "Opraviť";
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from a new click or from closing the form; the button is
                // reset for another try.
                btnFix.Text = "Opraviť";
                btnFix.Enabled = true;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "FirewallDiagDialog.btnFix_Click");
                btnFix.Text = "Opraviť";
                btnFix.Enabled = true;
            }
        }

        /// <summary>
        /// The rescan passes CancellationToken.None, so closing the dialog does not stop it.
        /// </summary>
        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            _progScan.Visible = true;
            btnRefresh.Enabled = false;
            string oldText = btnRefresh.Text;
            btnRefresh.Text = "Skenujem…";
            try
            {
                await _monitor.RefreshAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "FirewallDiagDialog.btnRefresh_Click");
            }
            finally
            {
                // The form may have closed during the await, so its controls are touched only if
                // it is not disposed.
                if (!IsDisposed)
                {
                    _progScan.Visible  = false;
                    btnRefresh.Enabled = true;
                    btnRefresh.Text    = oldText;
                }
            }
        }

        private void btnSecondary_Click(object sender, EventArgs e)
        {
            var url = btnSecondary.Tag as string;
            // A null or empty Tag, set by ConfigureButtons' default branch, makes the click a
            // no-op.
            if (string.IsNullOrEmpty(url)) return;

            if (url == SecondaryActionRestart)
            {
                // Button2 makes "No" the default, so pressing Enter does not restart.
                var ans = MessageBox.Show(this,
                    "Reštartovať eZdravieServer? Prebiehajúce operácie (zadávanie PIN, podpisovanie) sa prerušia.",
                    "Reštart aplikácie",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (ans == DialogResult.Yes)
                    Application.Restart();
                return;
            }

            try
            {
                // UseShellExecute lets the shell open URI schemes and .cpl names, which cannot be
                // started as plain executables.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Ignore failures to launch the shell.
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing stops the monitor from keeping a reference to this closed form and
            // calling it.
            _monitor.ResultChanged -= OnResultChanged;
            _runCts?.Cancel();
            _runCts?.Dispose();
            _runCts = null;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // components holds the tooltip created in BuildTooltips.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the starting layout; the constructor moves lblSummary into a panel, and
        /// RelayoutBelowProbe later overrides the vertical positions below the probe label.
        /// </summary>
        private void InitializeComponent()
        {
            lblProfile     = new Label();
            lblProduct     = new Label();
            lblFwEnabled   = new Label();
            lblRule        = new Label();
            lblProbe       = new Label();
            lblSummary     = new Label();
            lblLastChecked = new Label();
            btnFix         = new Button();
            btnRefresh     = new Button();
            btnSecondary   = new Button();
            btnClose       = new Button();
            SuspendLayout();

            lblProfile.Location = new Point(12, 12);
            lblProfile.Size     = new Size(440, 18);

            lblProduct.Location = new Point(12, 32);
            lblProduct.Size     = new Size(440, 18);

            lblFwEnabled.Location = new Point(12, 52);
            lblFwEnabled.Size     = new Size(440, 18);

            lblRule.Location = new Point(12, 82);
            lblRule.Size     = new Size(440, 18);

            lblProbe.Location = new Point(12, 102);
            lblProbe.Size     = new Size(440, 18);

            lblSummary.Location = new Point(12, 132);
            lblSummary.Size     = new Size(440, 60);

            lblLastChecked.Location = new Point(12, 240);
            lblLastChecked.Size     = new Size(440, 18);

            btnFix.Location = new Point(12, 200);
            btnFix.Size     = new Size(100, 28);
            btnFix.Text     = "Opraviť";
            btnFix.Click   += btnFix_Click;

            btnRefresh.Location = new Point(120, 200);
            btnRefresh.Size     = new Size(100, 28);
            btnRefresh.Text     = "Obnoviť";
            btnRefresh.Click   += btnRefresh_Click;

            btnSecondary.Location = new Point(228, 200);
            btnSecondary.Size     = new Size(160, 28);
            btnSecondary.Text     = "(akcia)";
            btnSecondary.Click   += btnSecondary_Click;

            btnClose.Location = new Point(394, 200);
            btnClose.Size     = new Size(70, 28);
            btnClose.Text     = "Zavrieť";
            btnClose.Click   += btnClose_Click;

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode       = AutoScaleMode.Font;
            ClientSize          = new Size(480, 270);
            Controls.Add(lblProfile);
            Controls.Add(lblProduct);
            Controls.Add(lblFwEnabled);
            Controls.Add(lblRule);
            Controls.Add(lblProbe);
            Controls.Add(lblSummary);
            Controls.Add(lblLastChecked);
            Controls.Add(btnFix);
            Controls.Add(btnRefresh);
            Controls.Add(btnSecondary);
            Controls.Add(btnClose);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            Text            = "Diagnostika firewallu";
            StartPosition   = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
