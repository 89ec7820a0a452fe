using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AutoItX3Lib;
using GalsaNia.Firewall;
using Grpc.Core;
using Microsoft.Win32;
using NLog;
using Ookii.Dialogs.WinForms;
using eZdravieServer.HealthCheck;
using eZdravieServer.Resources;
using eZdravieServer.Ui;
using ValdaTro;
using ValdaTro.Firewall;
using ValdaTro.Firewall.Adapters;

namespace eZdravieServer
{
    public partial class SysTrayApp : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static Options cmdOptions;

        // HKCU kľúče programu: "last" HPRO, uložené PIN-y (sc) a potvrdenia "viac nezobrazovať".
        private const string registryPath = @"SOFTWARE\TalvatixEZdravie";
        public const string registryPathSc = registryPath + @"\sc";
        internal const string registryPathConfirmations = registryPath + @"\confirmations";

        private string autoUpdateUrl = AUTOUPDATE_URL;

        public static bool enableUnpin;
        private static bool enableSecWinOnTop;
        private static bool noOverlay;
        private static bool cardExpirationDlg;
        private static LogLevel _currentLogLevel = LogLevel.Info;

        private static Identity cachedIdentity;
        private static string remoteLekarInfoHtml;

        private static System.Threading.Timer purgeTimer;

        static void RunWithOptions(Options opts)
        {
            cmdOptions = opts;
            appGuid = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

            // Jedna inštancia: beží už iná → odovzdaj jej --md-url a skonči.
            try
            {
                SendToRunningInstance(string.IsNullOrEmpty(opts.MdUrl) ? "" : appGuid + "|" + opts.MdUrl);
                logger.Info("eZdravie Server už beží, odovzdané {0}", opts.MdUrl);
                return;
            }
            catch (Exception)
            {
                // nebeží iná inštancia
            }

            Utils.LoadAppSettings(opts.EnvironmentName, false);

            var culture = LocalizationHelper.Resolve(opts.Lang ?? Properties.Settings.Default.UiCulture, CultureInfo.CurrentUICulture);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            if (opts.Autorun != null)
            {
                HandleAutorun(opts.Autorun != 0);
            }

            if (opts.FixSmartCard)
            {
                try { FixSmartCard(); }
                catch (Exception ex) { logger.Error(ex, "fixcard"); }
            }

            // --aph: 0 zakázané, 1 povolené ak aj v konfigurácii (aph=1), 2 povolené
            enableUnpin = opts.Unpin == 2 || (opts.Unpin == 1 && ConfigurationManager.AppSettings["aph"] == "1");
            enableSecWinOnTop = enableUnpin;

            Metrics.Init(Properties.Settings.Default.RemoteMetricsEnabled);

            cryptoImpl = new NcziCryptoImpl();
            exchangeImpl = new NcziExchangeImpl(cryptoImpl) { PresenceWithoutPin = Properties.Settings.Default.PatientConfirmationWithouPIN };
            diagImpl = new NcziDiagImpl();
            LoadPersistedPins();

            smartCardMonitor = new ValdaTro.SmartCardMonitoring.SmartCardMonitorService();
            smartCardMonitor.Start();

            purgeTimer = new System.Threading.Timer(PurgeTimerCb, new[] { opts.compressNczi, opts.purgeNczi },
                TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
            Task.Run(() =>
            {
                try { checkCardExpiration(); }
                catch (Exception ex) { logger.Warn(ex, "card expiration check"); }
            });

            var app = new SysTrayApp();
            if (opts.minLogLevel != null)
            {
                EnabledMinLevelForAllRules(LogLevel.FromString(opts.minLogLevel.ToString()), persist: false);
            }
            if (opts.StartVpn)
            {
                app.ensureVpn();
            }
            Application.Run(app);
        }

        // PIN-y uložené natrvalo (HKCU\...\sc, DPAPI) odovzdá kryptografickej službe.
        private static void LoadPersistedPins()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(registryPathSc, false))
                {
                    if (key == null) return;
                    foreach (var hproId in key.GetValueNames())
                    {
                        cryptoImpl.rememberPin(PinProtection.Unprotect(key.GetValue(hproId) as string), hproId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Nepodarilo sa načítať uložené PIN-y");
            }
        }

        private async Task ServerRunAsync()
        {
            try
            {
                server = (Server)Utils.StartGrpcServer(cryptoImpl, exchangeImpl, diagImpl, serverPort, new MdAuthInterceptor());
                logger.Info("gRPC server started on port {0}", serverPort);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start gRPC server");
            }

            StartServer();

            _bonjourService = new BonjourService();
            _bonjourService.Start(serverPort, DefaultHttpPort, _httpsServer != null ? _httpsPort : 0);

            string exe = Application.ExecutablePath;
            FirewallMonitor = new FirewallMonitor(
                new FirewallDiagnostics(new FwPolicyAdapter(), new NlmAdapter(), new TcpProbeAdapter(), new WmiFwProductDetector(), exe,
                    // HTTPS počúva až po spárovaní s Talvatix Serverom: dovtedy sa jeho port nesonduje
                    skipReason: port => port == _httpsPort && _httpsServer == null ? "https_off" : null),
                new FirewallSetup(FirewallSetup.DiscoverTalvatixCmdPath(), exe),
                this);
            FirewallMonitor.ResultChanged += OnFirewallResultChanged;
            FirewallMonitor.Start();

            HealthCheckMonitor = new HealthCheckMonitor(new HealthCheckRegistry(HealthProbes()));
            HealthCheckMonitor.Start();

            if (cmdOptions.ExecTests)
            {
                TestResult tr = await RunTestsAsync();
                logger.Info("NCZI test: {0} {1}", tr.ok ? "OK" : "CHYBA", string.Join("; ", tr.errors));
            }
        }

        // Kontroly stavu pre okno Informácie a tray (mená podľa Strings.Health_*).
        private IEnumerable<Func<CancellationToken, Task<HealthCheckResult>>> HealthProbes()
        {
            yield return async ct =>
            {
                var state = await diagImpl.State(new None(), null);
                bool ok = state.Online && state.Iam && state.Esb;
                return new HealthCheckResult(Strings.Health_NcziService, ok ? HealthCheckSeverity.Ok : HealthCheckSeverity.Error,
                    $"online: {state.Online}, IAM: {state.Iam}, ESB: {state.Esb}");
            };
            yield return ct =>
            {
                var info = CertificateStorage.GetHttpsCertInfo();
                var failure = LastHttpsBindFailure;
                HealthCheckResult r;
                if (_httpsServer != null)
                    r = new HealthCheckResult(Strings.Health_HttpsRest, HealthCheckSeverity.Ok, $"{_httpsPort}: {info.Detail}");
                else if (failure != null)
                    r = new HealthCheckResult(Strings.Health_HttpsRest, HealthCheckSeverity.Error, failure.Detail, "ezs://fw-fix", Strings.Health_FixAction);
                else
                    r = new HealthCheckResult(Strings.Health_HttpsRest,
                        info.Status == HttpsCertStatus.NoServers ? HealthCheckSeverity.Info : HealthCheckSeverity.Warn, info.Detail);
                return Task.FromResult(r);
            };
            yield return ct =>
            {
                var d = FirewallStatusFormatter.Format(FirewallMonitor?.LastResult);
                return Task.FromResult(new HealthCheckResult(Strings.Health_Firewall, d.Severity, d.Text,
                    "ezs://firewall-diag", Strings.Firewall_Action_Diagnose));
            };
            yield return ct =>
            {
                string cli = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                             @"\Cisco\Cisco AnyConnect Secure Mobility Client\vpncli.exe";
                return Task.FromResult(File.Exists(cli)
                    ? new HealthCheckResult(Strings.Health_CiscoVpn, HealthCheckSeverity.Ok, cli)
                    : new HealthCheckResult(Strings.Health_CiscoVpn, HealthCheckSeverity.Info, "vpncli.exe nenájdený"));
            };
            yield return ct =>
            {
                var snap = smartCardMonitor?.GetSnapshot();
                int readers = snap?.Readers?.Count ?? 0;
                return Task.FromResult(new HealthCheckResult(Strings.Health_SmartCardReader,
                    readers > 0 ? HealthCheckSeverity.Ok : HealthCheckSeverity.Error,
                    readers > 0 ? string.Join(", ", snap.Readers.Select(x => x.Reader)) : (string.IsNullOrEmpty(snap?.Error) ? "žiadna čítačka" : snap.Error)));
            };
            yield return ct =>
            {
                var snap = smartCardMonitor?.GetSnapshot();
                return Task.FromResult(snap?.HproInserted == true
                    ? new HealthCheckResult(Strings.Health_HproCard, HealthCheckSeverity.Ok, snap.HproId)
                    : new HealthCheckResult(Strings.Health_HproCard, HealthCheckSeverity.Warn, Strings.Menu_Hpro_None));
            };
            yield return ct =>
            {
                bool registered = TalvatixDiagManager.Instance.IsRegistered;
                return Task.FromResult(new HealthCheckResult(Strings.Health_Diagnostics, HealthCheckSeverity.Info,
                    registered ? Strings.Health_Diagnostics_Registered : Strings.Health_Diagnostics_NotRegistered));
            };
            yield return ct =>
            {
                bool connected = TalvatixMdAuthManager.Instance.IsConnected;
                return Task.FromResult(new HealthCheckResult(Strings.Health_TalvatixServer,
                    connected ? HealthCheckSeverity.Ok : HealthCheckSeverity.Info,
                    connected ? Strings.Health_TalvatixServer_Connected : Strings.Health_TalvatixServer_NotConnected,
                    connected ? null : "ezs://md-login", connected ? null : Strings.Info_Action_TalvatixLogin));
            };
        }

        // Test funkčnosti NCZI (--test a diagnostika v okne Informácie).
        public static async Task<TestResult> RunTestsAsync()
        {
            var tr = new TestResult();
            var html = new System.Text.StringBuilder();
            try
            {
                string hproId = cryptoImpl.SafeGetHealthProfessionalIdentifier();
                if (hproId == null)
                {
                    tr.errors.Add("HPRO karta nie je vložená.");
                }
                else
                {
                    html.Append("HPRO karta: " + hproId + "<br/>");
                    Identity identity = await GetIdentityAsync(hproId);
                    if (identity == null)
                    {
                        identity = ShowIdentityDialogOnUiThread(null, hproId);
                        if (identity != null) SetIdentity(identity, null);
                    }
                    if (identity == null) tr.errors.Add("Identita zdravotníckeho pracovníka nie je známa.");
                    else html.Append($"OUPZS: {identity.IdOUPzs}, odbornosť: {identity.IdSpec} {identity.Spec}<br/>");

                    var token = cryptoImpl.token;
                    html.Append($"Token platný do: {token.ValidTo:yyyy-MM-dd HH:mm:ss}<br/>");
                    if (!compareDateTime(token.ValidFrom.ToLocalTime(), DateTime.Now) && token.ValidFrom > DateTime.Now)
                        tr.errors.Add("Čas počítača sa nezhoduje s časom NCZI.");
                }

                var state = await diagImpl.State(new None(), null);
                html.Append($"NCZI online: {state.Online}, IAM: {state.Iam}, ESB: {state.Esb}<br/>");
                if (!state.Online || !state.Iam || !state.Esb) tr.errors.Add("NCZI nie je dostupné.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "RunTestsAsync");
                tr.errors.Add(ex.Message);
            }
            tr.html = html.ToString();
            tr.ok = tr.errors.Count == 0;
            return tr;
        }

        private static void SetIdentity(Identity identity, string remoteLekarInfo)
        {
            cachedIdentity = identity;
            remoteLekarInfoHtml = remoteLekarInfo;
            if (identity != null) Metrics.UpdateLastIdentity(identity.IdOUPzs, identity.IdZPr);
        }

        public static string getRemoteLekarInfo()
        {
            return string.IsNullOrEmpty(remoteLekarInfoHtml) ? null : remoteLekarInfoHtml;
        }

        // "" = bez zmeny, "0" = autoupdate vypnutý, inak URL update servera.
        public static string GetUpdateServer()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                return key.GetValue("updateServer", "").ToString();
            }
        }

        public static void SetUpdateServer(string url)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                key.SetValue("updateServer", url ?? "");
            }
        }

        // Prázdny PIN zmaže natrvalo uložený PIN.
        public static Task RememberPinInAppAsync(string pin, string hproId)
        {
            return Task.Run(() =>
            {
                using (var key = Registry.CurrentUser.CreateSubKey(registryPathSc))
                {
                    if (string.IsNullOrEmpty(pin)) key.DeleteValue(hproId, false);
                    else key.SetValue(hproId, PinProtection.Protect(pin));
                }
            });
        }

        private void ShowMdLoginDialog(string mdUrl, bool pinningMode)
        {
            using (var dlg = new MdLoginDialog(mdUrl, pinningMode))
            {
                dlg.ShowDialog();
            }
        }

        private void RebuildMdConnectionMenu()
        {
            menuMdConnection.DropDownItems.Clear();
            foreach (var conn in TalvatixMdAuthManager.Instance.Connections)
            {
                var item = new ToolStripMenuItem($"{conn.Name} ({conn.Url})");
                string id = conn.Id;
                item.DropDownItems.Add("Odhlásiť", null, async (s, e) => await TalvatixMdAuthManager.Instance.LogoutAsync(id));
                menuMdConnection.DropDownItems.Add(item);
            }
            if (menuMdConnection.DropDownItems.Count > 0)
            {
                menuMdConnection.DropDownItems.Add(new ToolStripSeparator());
            }
            menuMdConnection.DropDownItems.Add(Strings.Info_Action_TalvatixLogin, null, (s, e) => ShowMdLoginDialog(null, false));
        }

        private void setPatientConfirmation(int kind)
        {
            if (exchangeImpl != null) exchangeImpl.PresenceConfirmation = kind;
            for (int i = 0; i < 2; i++)
            {
                ((ToolStripMenuItem)menuPatient.DropDownItems[i]).Checked = i == kind;
            }
            logger.Info("patient confirmation: {0}", kind);
        }

        private void SetPatientConfirmationWithoutPin(ToolStripMenuItem item)
        {
            item.Checked = !item.Checked;
            Properties.Settings.Default.PatientConfirmationWithouPIN = item.Checked;
            Properties.Settings.Default.Save();
            if (exchangeImpl != null) exchangeImpl.PresenceWithoutPin = item.Checked;
        }

        private ToolStripMenuItem BuildLanguageMenu()
        {
            var menu = new ToolStripMenuItem(Strings.Menu_Language);
            string[] names = { Strings.Menu_Language_Slovak, Strings.Menu_Language_English, Strings.Menu_Language_Hungarian, Strings.Menu_Language_Ukrainian };
            string current = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            for (int i = 0; i < menuLanguageItems.Length; i++)
            {
                string code = LocalizationHelper.SupportedCultureCodes[i];
                menuLanguageItems[i] = new ToolStripMenuItem(names[i], null, (s, e) => OnLanguageSelected(code)) { Checked = code == current };
                menu.DropDownItems.Add(menuLanguageItems[i]);
            }
            return menu;
        }

        private void OnLanguageSelected(string code)
        {
            Properties.Settings.Default.UiCulture = code;
            Properties.Settings.Default.Save();
            for (int i = 0; i < menuLanguageItems.Length; i++)
            {
                menuLanguageItems[i].Checked = LocalizationHelper.SupportedCultureCodes[i] == code;
            }

            var box = new TaskDialog { WindowTitle = Strings.Restart_Title, Content = Strings.Restart_Message, MainIcon = TaskDialogIcon.Information };
            var now = new TaskDialogButton(Strings.Restart_Now);
            box.Buttons.Add(now);
            box.Buttons.Add(new TaskDialogButton(Strings.Restart_Later));
            if (box.ShowDialog() == now)
            {
                Application.Restart();
            }
        }

        // NotifyIcon.Text znesie najviac 63 znakov.
        private string BuildTooltipText()
        {
            string text = string.Format(Strings.Tooltip_Format, menuStatusHeader?.Text ?? Strings.Menu_Status_Initializing);
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void UpdateMenuHeaders()
        {
            var results = HealthCheckMonitor?.LastResults;
            if (results != null)
            {
                switch (HealthCheckResult.Worst(results))
                {
                    case HealthCheckSeverity.Ok: menuStatusHeader.Text = Strings.Menu_Status_Ok; break;
                    case HealthCheckSeverity.Info: menuStatusHeader.Text = Strings.Menu_Status_Info; break;
                    case HealthCheckSeverity.Warn: menuStatusHeader.Text = Strings.Menu_Status_Warn; break;
                    default: menuStatusHeader.Text = Strings.Menu_Status_Error; break;
                }
            }

            var snap = smartCardMonitor?.GetSnapshot();
            menuHproHeader.Text = snap?.HproInserted == true ? string.Format(Strings.Menu_Hpro_Format, snap.HproId) : Strings.Menu_Hpro_None;

            CardIconState state = snap == null ? CardIconState.Unknown
                : !string.IsNullOrEmpty(snap.Error) || snap.Readers.Count == 0 ? CardIconState.Error
                : snap.HproInserted ? CardIconState.Hpro
                : snap.Readers.Any(r => r.CardPresent) ? CardIconState.UnknownCard
                : CardIconState.Empty;
            if (state != _currentIconState)
            {
                _currentIconState = state;
                trayIcon.Icon = state == CardIconState.Hpro ? Properties.Resources.TrayIconHpro
                    : state == CardIconState.Empty ? Properties.Resources.TrayIconEmpty
                    : state == CardIconState.UnknownCard ? Properties.Resources.TrayIconUnknown
                    : state == CardIconState.Error ? Properties.Resources.TrayIconError
                    : Properties.Resources.TrayIcon;
            }
            trayIcon.Text = BuildTooltipText();
        }

        private void OnFirewallResultChanged(object sender, TransitionEventArgs e)
        {
            _lastFirewallResult = e.Current;
            if (e.ShouldShowBalloon && trayIcon.Visible)
            {
                _lastBalloonKind = BalloonKind.Firewall;
                var d = FirewallStatusFormatter.Format(e.Current);
                trayIcon.ShowBalloonTip(5000, Strings.Health_Firewall, d.Text,
                    d.Severity >= HealthCheckSeverity.Warn ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
        }

        private void OnTrayBalloonTipClicked(object sender, EventArgs e)
        {
            var kind = _lastBalloonKind;
            _lastBalloonKind = BalloonKind.None;
            if (kind == BalloonKind.Https) OnInfo(null, null);
            else if (kind == BalloonKind.Firewall) OnFirewallDiagFromTray(sender, e);
        }

        private async void OnDiagRegister(object sender, EventArgs e)
        {
            try
            {
                await TalvatixDiagManager.Instance.RegisterAsync();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Diagnostics registration failed");
                _lastBalloonKind = BalloonKind.Other;
                trayIcon.ShowBalloonTip(3000, "Diagnostika", ex.Message, ToolTipIcon.Error);
            }
            await UpdateDiagnosticsMenuAsync();
        }

        private void OnFirewallDiagFromTray(object sender, EventArgs e)
        {
            GalsaNia.FirewallDiagDialog.ShowOrActivate(this, FirewallMonitor);
        }

        private void OnLogsFromTray(object sender, EventArgs e)
        {
            new LogViewerForm().Show();
        }

        private void OnCardsFromTray(object sender, EventArgs e)
        {
            new CardExplorerForm().Show();
        }

        private void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            logger.Info("exiting");
            keepUnpinRunning = false;
            trayIcon.Visible = false;
            trayIcon.Dispose();
            purgeTimer?.Dispose();
            FirewallMonitor?.Dispose();
            HealthCheckMonitor?.Dispose();
            _bonjourService?.Dispose();
            smartCardMonitor?.Dispose();
            lock (_httpsLock)
            {
                StopHttpsServerLocked();
            }
            _httpServer?.Dispose();
            if (server != null) Utils.StopGrpcServer(server);
            // mimo vlákna UI: posledný Tick plánovača metrík čaká na await, ktorý by sa vracal do blokovaného vlákna UI
            Task.Run(Metrics.Shutdown).Wait();
        }

        // APH: drží okno Windows na zadanie PIN-u navrchu, ukáže nad ním výzvu a zadá známy PIN.
        private void runUnpin(bool enableUnpin)
        {
            AutoItX3 autoIt;
            try
            {
                autoIt = new AutoItX3();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "APH: AutoItX3 nie je k dispozícii");
                return;
            }

            Form overlay = null;
            while (keepUnpinRunning)
            {
                try
                {
                    bool pinWindow = autoIt.WinExists(CLASS_QUERY) != 0;
                    if (pinWindow)
                    {
                        if (enableSecWinOnTop) autoIt.WinSetOnTop(CLASS_QUERY, "", 1);
                        string pin = enableUnpin ? cryptoImpl.getKnownPin() : null;
                        if (pin != null && pin != NcziCryptoImpl.PinErrorNoCard)
                        {
                            autoIt.WinActivate(CLASS_QUERY);
                            autoIt.Send(pin, 1);
                            autoIt.Send("{ENTER}");
                        }
                    }
                    if (!noOverlay && pinWindow != (overlay != null))
                    {
                        Invoke((Action)(() =>
                        {
                            if (overlay == null)
                            {
                                overlay = new Form { FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false,
                                    StartPosition = FormStartPosition.CenterScreen, Size = overlayBitmap.Size, BackgroundImage = overlayBitmap };
                                overlay.Show();
                            }
                            else
                            {
                                overlay.Close();
                                overlay = null;
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "APH");
                }
                Thread.Sleep(500);
            }
        }
    }

    // Farby kontextového menu tray ikony podľa UiTheme.
    internal class TrayMenuColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected => UiTheme.AccentTint;
        public override Color MenuItemBorder => UiTheme.Accent;
        public override Color MenuBorder => UiTheme.Border;
        public override Color ToolStripDropDownBackground => UiTheme.BgPanel;
        public override Color ImageMarginGradientBegin => UiTheme.BgSection;
        public override Color ImageMarginGradientMiddle => UiTheme.BgSection;
        public override Color ImageMarginGradientEnd => UiTheme.BgSection;
        public override Color SeparatorDark => UiTheme.Border;
    }
}
