using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NLog;
using Servers;
using ValdaTro;
using AutoUpdaterDotNET;
using System.Windows.Forms;
using eZdravieServer;
using eZdravieServer.HealthCheck;
using eZdravieServer.Resources;
using Microsoft.Win32;
using Xunit;

namespace Tests.Tray
{
    [Collection("Tray")]
    [TestCaseOrderer("Tests.Tray.ByName", "Tests")]
    public partial class TrayTests
    {
        /// <summary>
        /// All tests share one running tray, so each test puts back the cards, settings, env vars
        /// and registry values it changes.
        /// </summary>
        private readonly TrayFixture _f;

        public TrayTests(TrayFixture f)
        {
            _f = f;
        }

        private string Text(string field) => _f.Ui(() => _f.Field<ToolStripItem>(field).Text);
        private string IconState() => _f.Ui(() => _f.Field<object>("_currentIconState").ToString());
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private object Call(string method, params object[] args) => typeof(SysTrayApp).GetMethod(method, Private).Invoke(_f.App, args);
        private static Form Dialog(TrayFixture f, string title) => f.WaitForm(x => x.Text == title);
        private void Close(Form form, DialogResult result) => form.Invoke((Action)(() => form.DialogResult = result));
        private void Press(Form form, string button) => form.Invoke((Action)(() => TrayFixture.All(form).OfType<Button>().Single(b => b.Text == button).PerformClick()));

        [Fact]
        public void Headers_FollowHealthChecksAndCard()
        {
            var results = SysTrayApp.HealthCheckMonitor.LastResults;
            // Eight probes are expected; adding or removing a health check changes this count.
            Assert.Equal(8, results.Count);
            TrayFixture.Wait(() => Text("menuHproHeader") == string.Format(Strings.Menu_Hpro_Format, TrayFixture.HproId));
            TrayFixture.Wait(() => Text("menuStatusHeader") != Strings.Menu_Status_Initializing);
            Assert.Equal(string.Format(Strings.Tooltip_Format, Text("menuStatusHeader")), _f.Ui(() => _f.Field<NotifyIcon>("trayIcon").Text));
            Assert.Equal("Hpro", IconState());

            // Karta vybratá: čítačka bez karty → HPRO chýba, stav (najhorší výsledok) aspoň upozornenie.
            _f.WriteCards(null);
            try
            {
                TrayFixture.Wait(() => Text("menuHproHeader") == Strings.Menu_Hpro_None);
                // v druhej čítačke ostala karta pacienta
                Assert.Equal("UnknownCard", IconState());
                SysTrayApp.HealthCheckMonitor.RefreshNowAsync().Wait();
                // The status must be worse than both Ok and Info.
                TrayFixture.Wait(() => Text("menuStatusHeader") != Strings.Menu_Status_Ok && Text("menuStatusHeader") != Strings.Menu_Status_Info);
                Assert.Equal(HealthCheckSeverity.Warn, SysTrayApp.HealthCheckMonitor.LastResults.Single(r => r.Label == Strings.Health_HproCard).Severity);

                // žiadna čítačka: ikona chyby, sonda čítačky to povie
                string cards = Environment.GetEnvironmentVariable("EZS_SIMULATED_CARDS");
                // Uses the same temp-plus-Replace write as WriteCards so the monitor never reads a
                // partial file. The file already exists here, so Replace is valid.
                File.WriteAllText(cards + ".tmp", "{ \"readers\": [] }");
                File.Replace(cards + ".tmp", cards, null);
                TrayFixture.Wait(() => IconState() == "Error");
                SysTrayApp.HealthCheckMonitor.RefreshNowAsync().Wait();
                Assert.Equal("žiadna čítačka", SysTrayApp.HealthCheckMonitor.LastResults.Single(r => r.Label == Strings.Health_SmartCardReader).Detail);
            }
            finally
            {
                // Restored even after a failure, and the wait below makes sure the monitor sees
                // the HPRO card before the next test starts.
                _f.WriteCards(DateTime.Today.AddDays(10));
            }
            TrayFixture.Wait(() => Text("menuHproHeader") != Strings.Menu_Hpro_None);
        }
        [Fact]
        public void Diagnostics_RegisterAtSupport_StateAndPublicKey()
        {
            _f.Click(Strings.Menu_Diagnostics, Strings.Menu_Diag_Register);
            var manager = TalvatixDiagManager.Instance;
            // ClientId is null until registration finishes; the empty string keeps the key
            // non-null until then.
            TrayFixture.Wait(() => _f.Host.Handlers.OfType<DiagServer>().Single().Clients.ContainsKey(manager.GetRegistrationInfo().ClientId ?? ""));
            TrayFixture.Wait(() => Text("menuDiagStatus") == "Stav: registrovaný");

            _f.Ui(() => _f.Item(Strings.Menu_Diagnostics, Strings.Menu_Diag_CopyKey).PerformClick());
            Assert.Equal(manager.PublicKey, _f.Ui(() => Clipboard.GetText()));
        }

        [Fact]
        public void Diagnostics_OpensLogsCardsAndFirewall_BalloonOpensFirewallToo()
        {
            // prvý beh monitora firewallu (tu bez COM: Unknown) ukázal bublinu; klik na ňu otvorí diagnostiku firewallu
            Assert.Equal("Firewall", _f.Field<object>("_lastBalloonKind").ToString());
            _f.Ui(() => Call("OnTrayBalloonTipClicked", null, EventArgs.Empty));
            _f.Ui(() => _f.WaitForm(x => x is GalsaNia.FirewallDiagDialog).Close());

            foreach (var (item, type) in new[] { (Strings.Menu_Diag_Firewall, typeof(GalsaNia.FirewallDiagDialog)), (Strings.Menu_Diag_Logs, typeof(LogViewerForm)), (Strings.Menu_Diag_Cards, typeof(CardExplorerForm)) })
            {
                _f.Click(Strings.Menu_Diagnostics, item);
                var form = _f.WaitForm(x => x.GetType() == type && x.Visible);
                _f.Ui(() => form.Close());
            }
            Assert.Empty(_f.UiErrors);
        }

        [Fact]
        public void FirewallDialog_RefreshFixAndRestartAction()
        {
            // The static monitor is replaced by one built over FakeNetwork. The finally block
            // disposes it and restores the real one.
            var real = SysTrayApp.FirewallMonitor;
            // With no rule present, a refresh enables the Fix button.
            var net = new Tests.Firewall.FakeNetwork { Rule = null };
            string exe = typeof(SysTrayApp).Assembly.Location;
            // The fix writes its rules to this file, which is checked below for the executable
            // path.
            Environment.SetEnvironmentVariable("TALVATIX_CMD_RULES", Path.Combine(_f.AppData, "rules.json"));
            SysTrayApp.FirewallMonitor = new GalsaNia.Firewall.FirewallMonitor(net.Diagnostics(),
                new GalsaNia.Firewall.FirewallSetup(GalsaNia.Firewall.FirewallSetup.DiscoverTalvatixCmdPath(), exe), _f.App);
            try
            {
                _f.Click(Strings.Menu_Diagnostics, Strings.Menu_Diag_Firewall);
                var dialog = _f.WaitForm(x => x is GalsaNia.FirewallDiagDialog);
                Button Btn(string name) => (Button)dialog.GetType().GetField(name, Private).GetValue(dialog);
                _f.Ui(() => Btn("btnRefresh").PerformClick());
                TrayFixture.Wait(() => _f.Ui(() => Btn("btnFix").Enabled));
                Assert.Equal(_f.Ui(() => Btn("btnFix").Top), _f.Ui(() => Btn("btnClose").Top));   // pod riadkami sond

                _f.Ui(() => Btn("btnFix").PerformClick());
                string rules = Path.Combine(_f.AppData, "rules.json");
                // Up to 20 s. The fix is finished when the button text is back to Opraviť and
                // Refresh is enabled again.
                TrayFixture.Wait(() => File.Exists(rules) && File.ReadAllText(rules).Contains(exe)
                    && _f.Ui(() => Btn("btnFix").Text == "Opraviť" && Btn("btnRefresh").Enabled), 20);

                // The rule now exists but the default HTTP port probe fails, which makes the
                // dialog offer its secondary action.
                net.Rule = new ValdaTro.Firewall.RuleSnapshot { Name = "Talvatix eZdravieServer (TCP-In)", Profiles = "Domain,Private" };
                net.FailPort = SysTrayApp.DefaultHttpPort;
                _f.Ui(() => Btn("btnRefresh").PerformClick());
                TrayFixture.Wait(() => _f.Ui(() => Btn("btnSecondary").Visible));
                // BeginInvoke because the secondary action opens a modal restart question.
                // Answering No keeps the tray running.
                _f.App.BeginInvoke((Action)(() => Btn("btnSecondary").PerformClick()));
                Close(_f.WaitForm(x => x.Text == "Reštart aplikácie"), DialogResult.No);
                _f.Ui(() => dialog.Close());
            }
            finally
            {
                SysTrayApp.FirewallMonitor.Dispose();
                SysTrayApp.FirewallMonitor = real;
                Environment.SetEnvironmentVariable("TALVATIX_CMD_RULES", null);
            }
            Assert.Empty(_f.UiErrors);
        }

        [Fact]
        public void TalvatixServer_LoginAndLogout_HttpsBalloonOpensInfo()
        {
            _f.Click(Strings.Menu_TalvatixServer, Strings.Info_Action_TalvatixLogin);
            var dialog = _f.WaitForm(x => x is MdLoginDialog);
            _f.Ui(() =>
            {
                TrayFixture.Control<RadioButton>(dialog, "radioCustom").Checked = true;
                TrayFixture.Control<TextBox>(dialog, "txtUrl").Text = _f.Host.BaseUrl + "/talvatix";
                TrayFixture.Control<TextBox>(dialog, "txtUsername").Text = "lekar";
                TrayFixture.Control<TextBox>(dialog, "txtPassword").Text = "heslo123";
                TrayFixture.Control<Button>(dialog, "btnConnect").PerformClick();
            });
            var conn = TalvatixMdAuthManager.Instance;
            // Three entries while connected, one after logout.
            TrayFixture.Wait(() => conn.IsConnected && _f.Ui(() => _f.Item(Strings.Menu_TalvatixServer).DropDownItems.Count) == 3);
            string entry = _f.Ui(() => _f.Item(Strings.Menu_TalvatixServer).DropDownItems[0].Text);
            Assert.Equal($"{conn.Connections[0].Name} ({conn.Connections[0].Url})", entry);

            // certifikát HTTPS zmizol: bublina HTTPS, klik otvorí okno Informácie
            CertificateStorage.DeleteAll();
            _f.Ui(() => SysTrayApp.RestartHttpsListener());
            TrayFixture.Wait(() => _f.Field<object>("_lastBalloonKind").ToString() == "Https");
            _f.Ui(() => Call("OnTrayBalloonTipClicked", null, EventArgs.Empty));
            _f.Ui(() => _f.WaitForm(x => x is InfoForm).Close());

            _f.Ui(() => _f.Item(Strings.Menu_TalvatixServer, entry, "Odhlásiť").PerformClick());
            TrayFixture.Wait(() => !conn.IsConnected && _f.Ui(() => _f.Item(Strings.Menu_TalvatixServer).DropDownItems.Count) == 1);
        }

        [Fact]
        public async System.Threading.Tasks.Task PatientConfirmation_TypeGoesWithTheExchangeRequest()
        {
            var identity = new Identity { IdZPr = TrayFixture.HproId, IdOUPzs = "P12345678901", IdSpec = "020", Spec = "všeobecné lekárstvo" };
            var exchange = SysTrayApp.exchangeImpl;
            // Requiring presence for this patient makes the exchange request carry a
            // PotvrdeniePritomnosti element. Reset in finally clears it.
            await exchange.RequirePresenceFor(new RequirePresenceForRequest { IdPatient = TrayFixture.JruzId, Require = RequirePresenceForRequest.Types.RequirePresence.Yes }, null);
            try
            {
                foreach (var (item, typ) in new[] { (Strings.Menu_PatientConsent_Ppp, "PPP"), (Strings.Menu_PatientConsent_Eid, "EID") })
                {
                    _f.Ui(() => _f.Item(Strings.Menu_PatientConsent, item).PerformClick());
                    Assert.True(_f.Ui(() => _f.Item(Strings.Menu_PatientConsent, item).Checked));
                    var calls = new FileSystemCallsDataSource();
                    // Call ids are recorded before the request so the new call is the only id not
                    // in this list. The window ends a minute ahead to include it.
                    var before = calls.GetCalls(DateTime.Today, DateTime.Now.AddMinutes(1)).Select(c => c.Id).ToList();
                    Assert.StartsWith("25 ", await exchange._DajZP_PrZS_GW_v2(identity, TrayFixture.JruzId));
                    var call = calls.GetCalls(DateTime.Today, DateTime.Now.AddMinutes(1)).Single(c => !before.Contains(c.Id));
                    // The typ attribute must follow the menu item checked in this pass.
                    Assert.Contains("<PotvrdeniePritomnosti typ=\"" + typ + "\"", calls.GetSingleCallFile(call.Id, "00.xml"));
                }

                _f.Ui(() => _f.Item(Strings.Menu_PatientConsent, Strings.Menu_PatientConsent_NoPin).PerformClick());
                Assert.True(exchange.PresenceWithoutPin && eZdravieServer.Properties.Settings.Default.PatientConfirmationWithouPIN);
                // A second click turns the option back off.
                _f.Ui(() => _f.Item(Strings.Menu_PatientConsent, Strings.Menu_PatientConsent_NoPin).PerformClick());
                Assert.False(exchange.PresenceWithoutPin);
            }
            finally
            {
                await exchange.RequirePresenceFor(new RequirePresenceForRequest { Require = RequirePresenceForRequest.Types.RequirePresence.Reset }, null);
            }
        }

        [Fact]
        public void Settings_AutostartNoOverlayLogLevelLanguage()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            string name = typeof(SysTrayApp).Assembly.GetName().Name;
            _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_Autostart).PerformClick());
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.StartsWith("\"", (string)key.GetValue(name));
            // The second click removes the Run value so the real HKCU key is left as it was.
            _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_Autostart).PerformClick());
            using (var key = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(key.GetValue(name));

            _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_NoOverlay).PerformClick());
            Assert.True(eZdravieServer.Properties.Settings.Default.NoOverlay && _f.Field<bool>("noOverlay"));
            // Toggled twice so the setting ends where it started.
            _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_NoOverlay).PerformClick());
            Assert.False(_f.Field<bool>("noOverlay"));

            // úroveň pre všetky pravidlá; interné logovanie (WebView2) len keď je zapnuté v menu
            var rules = LogManager.Configuration.LoggingRules;
            var webView2 = rules.Single(r => r.LoggerNamePattern == "WebView2");
            var all = rules.Single(r => r.LoggerNamePattern == "*");
            // The WebView2 rule stays off even for Fatal until Internal is switched on, whatever
            // the general level.
            Assert.False(webView2.IsLoggingEnabledForLevel(LogLevel.Fatal));
            try
            {
                _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_LogLevel, "Debug").PerformClick());
                Assert.True(all.IsLoggingEnabledForLevel(LogLevel.Debug) && _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_LogLevel, "Debug").Checked);
                Assert.Equal("Debug", eZdravieServer.Properties.Settings.Default.LogLevel);
                Assert.False(webView2.IsLoggingEnabledForLevel(LogLevel.Fatal));
                _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_LogLevel, Strings.Menu_Settings_LogLevel_Internal).PerformClick());
                Assert.True(webView2.IsLoggingEnabledForLevel(LogLevel.Debug));
                _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_LogLevel, Strings.Menu_Settings_LogLevel_Internal).PerformClick());
                Assert.False(webView2.IsLoggingEnabledForLevel(LogLevel.Fatal));
            }
            finally
            {
                // Info is restored even if an assertion fails.
                _f.Ui(() => _f.Item(Strings.Menu_Settings, Strings.Menu_Settings_LogLevel, "Info").PerformClick());
            }

            // jazyk: uloží sa a ponúkne reštart (neskôr)
            _f.Click(Strings.Menu_Language, Strings.Menu_Language_English);
            Press(Dialog(_f, Strings.Restart_Title), Strings.Restart_Later);
            TrayFixture.Wait(() => _f.Ui(() => _f.Item(Strings.Menu_Language, Strings.Menu_Language_English).Checked));
            Assert.Equal("en", eZdravieServer.Properties.Settings.Default.UiCulture);
            // The culture is cleared and saved so later runs start in the default language.
            eZdravieServer.Properties.Settings.Default.UiCulture = "";
            eZdravieServer.Properties.Settings.Default.Save();
        }

        [Fact]
        public void InfoItem_OpensInfoWindow()
        {
            _f.Click(Strings.Menu_Info);
            _f.Ui(() => _f.WaitForm(x => x is InfoForm).Close());
        }

        [Fact]
        public void CheckUpdate_NewerOffersDownload_SameSaysNothing_Every3h()
        {
            var timer = _f.Field<System.Timers.Timer>("autoUpdateTimer");
            Assert.True(timer.Enabled);
            // 3 h = 3 × 60 × 60 × 1000 = 10 800 000 ms.
            Assert.Equal(3 * 60 * 60 * 1000, timer.Interval);

            UpdateInfoEventArgs seen = null;
            AutoUpdater.CheckForUpdateEventHandler record = a => seen = a;
            AutoUpdater.CheckForUpdateEvent += record;
            string feed = Path.Combine(_f.DataDir, "update.json");
            string same = File.ReadAllText(feed);
            try
            {
                _f.Click(Strings.Menu_CheckUpdate);
                TrayFixture.Wait(() => seen != null);
                Assert.False(seen.IsUpdateAvailable);
                Assert.DoesNotContain(_f.Ui(() => Application.OpenForms.Cast<Form>().ToList()), x => x.Text == "Aktualizácia dostupná");

                seen = null;
                // A feed version far above the build's makes the check offer an update.
                File.WriteAllText(feed, "{ \"version\": \"99.0.0.0\" }");
                _f.Click(Strings.Menu_CheckUpdate);
                // Answered No, so nothing is downloaded.
                Close(Dialog(_f, "Aktualizácia dostupná"), DialogResult.No);
                TrayFixture.Wait(() => seen != null);
                Assert.True(seen.IsUpdateAvailable);
                Assert.Equal(_f.Host.BaseUrl + "/update/installer/eZdravieServer-99.0.0.0.sh", seen.DownloadURL);

                // vlastný dopyt v adrese aktualizácií zostáva, verzia sa k nemu pridá
                typeof(SysTrayApp).GetField("autoUpdateUrl", Private).SetValue(_f.App, _f.Host.BaseUrl + "/update/versions?kanal=beta");
                Assert.StartsWith(_f.Host.BaseUrl + "/update/versions?kanal=beta&ezdravie=", (string)typeof(SysTrayApp).GetProperty("autoUpdateUrlWithInfo", Private).GetValue(_f.App));
            }
            finally
            {
                // The URL and feed are restored so later checks see the same version again.
                typeof(SysTrayApp).GetField("autoUpdateUrl", Private).SetValue(_f.App, _f.Host.BaseUrl + "/update/versions");
                AutoUpdater.CheckForUpdateEvent -= record;
                File.WriteAllText(feed, same);
            }
        }

        [Fact]
        public void NcziCallsPurge_ZipsOldDays_RemovesOlderStill()
        {
            string calls = Path.Combine(_f.AppData, "TalvatixEZdravie", "calls");
            // Call folders are laid out as calls/yyyy-MM/dd.
            string Day(int ago) => Path.Combine(calls, DateTime.Today.AddDays(-ago).ToString("yyyy-MM"), DateTime.Today.AddDays(-ago).ToString("dd"));
            foreach (int ago in new[] { 1, 5, 40 })
            {
                Directory.CreateDirectory(Path.Combine(Day(ago), "call"));
                File.WriteAllText(Path.Combine(Day(ago), "call", "0.xml"), "<x/>");
            }

            // Options give compress 3 and cleanup 30. A day 1 old stays, a day 5 old becomes
            // dd.zip, and a day 40 old is removed entirely.
            Call("PurgeTimerCb", (object)new[] { SysTrayApp.cmdOptions.compressNczi, SysTrayApp.cmdOptions.purgeNczi });

            Assert.True(Directory.Exists(Day(1)));
            Assert.False(Directory.Exists(Day(5)));
            Assert.True(File.Exists(Day(5) + ".zip"));
            Assert.False(Directory.Exists(Day(40)) || File.Exists(Day(40) + ".zip"));
        }

        [Fact]
        public void CardExpiry_WarnsOnce_WhenNotToShowAgain()
        {
            try
            {
                Call("checkCardExpiration");
                var box = Dialog(_f, "Platnosť karty");
                Assert.Contains(TrayFixture.HproId, (string)box.Invoke((Func<string>)(() => string.Join(" ", TrayFixture.All(box).Select(c => c.Text)))));
                // Ticking the checkbox stores a confirmation that suppresses the next warning.
                box.Invoke((Action)(() => TrayFixture.All(box).OfType<CheckBox>().Single().Checked = true));
                Press(box, "Beriem na vedomie");
                // The confirmation is stored as cert_ followed by the card id.
                TrayFixture.Wait(() => Registry.CurrentUser.OpenSubKey(SysTrayApp.registryPathConfirmations)?.GetValue("cert_" + TrayFixture.HproId) != null);

                Call("checkCardExpiration");
                // Gives a second dialog time to appear before asserting that none did.
                Thread.Sleep(2000);
                Assert.DoesNotContain(_f.Ui(() => Application.OpenForms.Cast<Form>().ToList()), x => x.Text == "Platnosť karty");
            }
            finally
            {
                // false means a missing key does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(SysTrayApp.registryPathConfirmations, false);
            }
        }

        [Fact]
        public void Metrics_HeartbeatReachesGraphite()
        {
            string graphite = _f.Host.Handlers.OfType<MetricsServer>().Single().GraphiteFile;
            string Read() { try { return File.ReadAllText(graphite); } catch (IOException) { return ""; } } // súbor práve dopĺňa prijímač
            // Waits up to 20 s; metrics must also be allowed before anything is sent.
            TrayFixture.Wait(() => MetricsControl.IsAllowed && Read().Contains("heartbeat"), 20);
        }

        [Fact]
        public void Quit_StopsServersAndRemovesIcon()
        {
            var icon = _f.Ui(() => _f.Field<NotifyIcon>("trayIcon"));
            Assert.True(SysTrayApp.IsLocalPortListening(SysTrayApp.DefaultHttpPort, 500));
            _f.Click(Strings.Menu_Quit);
            TrayFixture.Wait(() => !_f.UiThreadAlive, 30);
            Assert.False(icon.Visible);
            Assert.False(SysTrayApp.IsLocalPortListening(SysTrayApp.DefaultHttpPort, 500));
            // The second server port must be freed too.
            Assert.False(SysTrayApp.IsLocalPortListening(50051, 500));
        }
    }
}
