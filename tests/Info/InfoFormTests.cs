using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using eZdravieServer;
using eZdravieServer.HealthCheck;
using eZdravieServer.Resources;
using Tests.Exchange;
using Tests.Support;
using ValdaTro;
using Xunit;

namespace Tests.Info
{
    /// <summary>
    /// Stand-iny na porte z appSettings testov, simulovaná karta HPRO a eID a statické služby SysTrayApp nastavené
    /// ako v RunWithOptions/ServerRunAsync (kontroly stavu sú tie programu).
    /// </summary>
    public sealed class InfoFormFixture : ExchangeFixture
    {
        public InfoFormFixture() : base(SupportFixture.Port)
        {
            // exchangeImpl is built from cryptoImpl, so cryptoImpl must be set first. The static
            // SysTrayApp fields are shared by every test in the InfoForm collection.
            SysTrayApp.cmdOptions = new Options { EnvironmentName = "preprod" };
            Metrics.Init(false);
            SysTrayApp.cryptoImpl = new NcziCryptoImpl();
            SysTrayApp.exchangeImpl = new NcziExchangeImpl(SysTrayApp.cryptoImpl);
            SysTrayApp.diagImpl = new NcziDiagImpl();
            SysTrayApp.smartCardMonitor = new ValdaTro.SmartCardMonitoring.SmartCardMonitorService();
            SysTrayApp.smartCardMonitor.Start();
            // HealthProbes is called on an uninitialized SysTrayApp, so no constructor runs. Any
            // instance field it reads would still hold its default value.
            var probes = typeof(SysTrayApp).GetMethod("HealthProbes", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(FormatterServices.GetUninitializedObject(typeof(SysTrayApp)), null);
            SysTrayApp.HealthCheckMonitor = new HealthCheckMonitor(new HealthCheckRegistry((IEnumerable<Func<CancellationToken, Task<HealthCheckResult>>>)probes));
            SysTrayApp.HealthCheckMonitor.Start();
        }

        /// <summary>
        /// The monitors are disposed before their static fields are nulled, and the base fixture is
        /// disposed last.
        /// </summary>
        public override void Dispose()
        {
            SysTrayApp.HealthCheckMonitor.Dispose();
            SysTrayApp.smartCardMonitor.Dispose();
            SysTrayApp.HealthCheckMonitor = null;
            SysTrayApp.smartCardMonitor = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// One fixture is shared by all tests in the collection, and xUnit does not run tests of one
    /// collection in parallel. The shared static state depends on that.
    /// </summary>
    [CollectionDefinition("InfoForm")]
    public class InfoFormCollection : ICollectionFixture<InfoFormFixture> { }

    /// <summary>
    /// Úlohy okna Informácie. WebBrowser pod Mono nič nezobrazí a nevyvolá Navigating: kontroluje sa HTML, ktoré okno
    /// zostaví, a obsluhy, ktoré naviaže; modálne dialógy obsluhuje časovač ako používateľ.
    /// </summary>
    [Collection("InfoForm")]
    public class InfoFormTests
    {
        private readonly InfoFormFixture _f;

        public InfoFormTests(InfoFormFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Looks up a method first, then a field with that name. A name that matches neither ends
        /// in a NullReferenceException from GetValue.
        /// </summary>
        private static object Private(object o, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var method = o.GetType().GetMethod(name, flags);
            return method != null ? method.Invoke(o, args) : o.GetType().GetField(name, flags).GetValue(o);
        }

        private static T Run<T>(Task<T> task)
        {
            // The form's async continuations are posted to this thread, so blocking on the task
            // without pumping messages would never let them run.
            Run((Task)task);
            return task.Result;
        }

        private static void Run(Task task)
        {
            Pump(() => task.IsCompleted);
            // GetResult rethrows the task's own exception instead of an AggregateException.
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Processes window messages every 10 ms until done, and fails the test after timeoutMs (30
        /// s by default) instead of hanging.
        /// </summary>
        private static void Pump(Func<bool> done, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timeout");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Keď sa otvorí modálne okno, ktoré spĺňa <paramref name="which"/>, obslúži ho ako používateľ.</summary>
        private static void OnDialog(Func<Form, bool> which, Action<Form> answer)
        {
            // A Windows Forms timer ticks only while messages are pumped, either in Pump or in a
            // modal dialog's own loop, so the answer runs while ShowDialog is blocking. Register
            // the handler before the call that opens the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Only visible forms match, so a form that is not shown yet, or is already hidden,
                // is skipped until a later tick.
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
                if (dlg == null) return;
                // Disposing the timer before answering makes it handle exactly one dialog, even if
                // the answer opens another form that also matches.
                timer.Dispose();
                answer(dlg);
            };
            timer.Start();
        }

        private static void OnDialog<T>(Action<T> answer) where T : Form => OnDialog(f => f is T, f => answer((T)f));

        /// <summary>Text správy MessageBox-u (Mono: MessageBoxForm), ktorú potom zavrie tlačidlom <paramref name="result"/>.</summary>
        private static void OnMessageBox(Action<string> seen, DialogResult result = DialogResult.OK) =>
            OnDialog(f => f.GetType().Name == "MessageBoxForm", f =>
            {
                // The text is read from the message box form's private msgbox_text field. Setting
                // DialogResult closes the modal form.
                seen((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                f.DialogResult = result;
            });

        /// <summary>Spustí úlohu pacienta a vráti HTML, ktoré background worker okna odovzdá na zobrazenie.</summary>
        private static string Patient(InfoForm form, Action start)
        {
            // The handler is attached before start, so the result can't be missed, and detached
            // afterwards, so later tasks on the same form don't overwrite html. A null Result
            // keeps Pump waiting until it times out.
            var worker = (System.ComponentModel.BackgroundWorker)Private(form, "backgroundWorker");
            string html = null;
            System.ComponentModel.RunWorkerCompletedEventHandler done = (s, e) => html = (string)e.Result;
            worker.RunWorkerCompleted += done;
            start();
            Pump(() => html != null);
            worker.RunWorkerCompleted -= done;
            return html;
        }

        /// <summary>
        /// Clicks the only context-menu item with exactly this text. Single throws if the text is
        /// missing or appears twice.
        /// </summary>
        private static void Action(InfoForm form, string text) =>
            ((ContextMenuStrip)Private(form, "ctxActions")).Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

        /// <summary>Ako InfoForm otvára SysTrayApp.OnInfo.</summary>
        private static InfoForm Open()
        {
            // vlákno testu je vlákno okna: pokračovania async obslúh idú do jeho fronty správ
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The context is set before the form is created, so the form's async handlers capture
            // it.
            var form = new InfoForm(null);
            form.Show();
            return form;
        }

        [Fact]
        public void Sections_RenderFromLiveData_HeaderShowsHproAndWorstStatus()
        {
            using (var form = Open())
            {
                // Waits for a fresh health refresh, so the header and LastResults reflect the
                // current probes before the sections are rendered.
                var refresh = SysTrayApp.HealthCheckMonitor.RefreshNowAsync();
                Pump(() => refresh.IsCompleted);
                Assert.Equal(string.Format(eZdravieServer.Resources.Strings.Menu_Hpro_Format, ExchangeFixture.HproId), ((Label)Private(form, "lblHpro")).Text);

                // Sections are rendered directly through reflection. The async ones are pumped
                // through Run. The array order gives the indexes html[0] to html[6] checked below.
                string[] html =
                {
                    Run((Task<string>)Private(form, "RenderOverviewSectionAsync")),
                    Run((Task<string>)Private(form, "RenderConnectivitySectionAsync")),
                    Run((Task<string>)Private(form, "RenderCardIdentitySectionAsync")),
                    (string)Private(form, "RenderConfigurationSection"),
                    (string)Private(form, "RenderCertificatesSection"),
                    (string)Private(form, "RenderDiscoveredServersSection"),
                    (string)Private(form, "RenderTalvatixServersSection"),
                };
                var worst = HealthCheckResult.Worst(SysTrayApp.HealthCheckMonitor.LastResults);
                // The status pill follows the worst severity: Error, then Warn, otherwise Ok.
                Assert.Equal(worst == HealthCheckSeverity.Error ? Strings.Info_Status_Error : worst == HealthCheckSeverity.Warn ? Strings.Info_Status_Warn : Strings.Info_Status_Ok,
                    ((Label)Private(form, "lblStatusPill")).Text);
                Assert.Contains("online: True, IAM: True, ESB: True", html[0]);
                Assert.Contains("ezs://firewall-diag", html[1]);
                Assert.Contains("<td>preprod</td>", html[1]);
                Assert.Contains("<td>" + ExchangeFixture.HproId + "</td>", html[2]);
                Assert.Contains("00 00: karta HPRO", html[2]);
                Assert.Contains("supportUploadUrl = http://127.0.0.1:47210/support", html[3]);
                Assert.Contains("nezn&#225;me", html[3]); // advapi32 a WMI tu nie sú
                Assert.StartsWith("<section><h2>Certifik", html[4]);
                Assert.DoesNotContain("chyba", html[4]);
                Assert.Contains("<span style='color:gray'>nepripojené</span>", html[5]);
                Assert.Contains("ezs://md-login", html[6]);
                form.Close();
            }
        }

        [Fact]
        public void PatientFunctions_EidRead_RcLookup_Consent_Summary()
        {
            using (var form = Open())
            {
                // eID karta pacienta + poisťovňa z NCZI
                string eid = Patient(form, () => Action(form, Strings.Info_Action_PatientConsentRc));
                Assert.Contains("<td>" + ExchangeFixture.JruzId + "</td>", eid);
                Assert.Contains("<td>0051234567</td>", eid);
                Assert.Contains("<td>9012345678</td>", eid);
                Assert.Contains("25 Všeobecná zdravotná poisťovňa", eid);

                // RČ → JRUZ ID, overenie RČ, poisťovňa; tlačidlo stránky načíta sumár
                OnDialog(f => f.Text == "eZdravie Pacient", f => { f.Controls.OfType<TextBox>().Single().Text = "800101/1234"; ((Button)f.AcceptButton).PerformClick(); });
                // btPacient_Click opens its dialog modally and does not return until it is
                // answered, which is why the handler was registered on the line before.
                string rc = Patient(form, () => Private(form, "btPacient_Click", form, EventArgs.Empty));
                Assert.Contains("800101/1234 ✓", rc);
                Assert.Contains("window.external.LoadSumar('" + ExchangeFixture.JruzId + "')", rc);
                // The page calls LoadSumar through window.external. The browser can't do that
                // here, so the scripting object is called directly.
                string sumar = Patient(form, () => ((InfoFormScriptingObject)((WebBrowser)Private(form, "htmlInfo")).ObjectForScripting).LoadSumar(ExchangeFixture.JruzId));
                Assert.Contains("Ján Pacient", WebUtility.HtmlDecode(sumar));

                // súhlas: SuhlasForm → ZapisSuhlasOsobyPrePZS; zrušený dialóg načíta základné údaje
                OnDialog<SuhlasForm>(f => { f.Controls.OfType<CheckedListBox>().Single().SetItemChecked(0, true); ((Button)f.AcceptButton).PerformClick(); });
                string consent = Patient(form, () => Action(form, Strings.Info_Action_PatientConsentEid));
                Assert.Contains("Súhlas pacienta bol úspešne zapísaný", consent);
                Assert.Contains("PacientskySumar", consent);
                // When the consent dialog is cancelled, the action still completes and returns the
                // basic data instead of a written consent.
                OnDialog<SuhlasForm>(f => ((Button)f.CancelButton).PerformClick());
                string cancelled = Patient(form, () => Action(form, Strings.Info_Action_PatientConsentEid));
                Assert.Contains("Čas protokolu", cancelled);

                // sumár z eID karty, uložený pod stromom volaní
                string fromEid = WebUtility.HtmlDecode(Patient(form, () => Action(form, Strings.Info_Action_PatientSummary)));
                foreach (var shown in new[] { "Všeobecná zdravotná poisťovňa", "MUDr. Ján Novák", "ženatý", "Implantát: Kardiostimulátor" })
                    Assert.Contains(shown, fromEid);
                // DateTime.Now is read when this line runs, so a run that crosses midnight looks
                // in the wrong day's folder. Earlier runs on the same day can leave several
                // matching folders.
                var saved = System.IO.Directory.GetDirectories(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TalvatixEZdravie", "calls", DateTime.Now.ToString("yyyy-MM"), DateTime.Now.ToString("dd")), "sumar_*_8001011234");
                // Exactly these four files must be saved, compared after sorting by name.
                Assert.Equal(new[] { "eds.xml", "kontaktne_udaje.xml", "sumar.html", "sumar.xml" },
                    System.IO.Directory.GetFiles(saved.Last()).Select(System.IO.Path.GetFileName).OrderBy(n => n));
                form.Close();
            }
        }

        [Fact]
        public void Pin_EnteredForSessionOrPersisted_ShownWithCardId_Forgotten()
        {
            string hpro = ExchangeFixture.HproId;
            // Returns null when either the key or the value for this card ID is absent.
            Func<string> persisted = () => (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SysTrayApp.registryPathSc)?.GetValue(hpro);
            Action<string, bool> enter = (pin, persist) => OnDialog<eZdravieServer.Ui.PinEntryDialog>(d =>
            {
                foreach (var box in d.Controls.OfType<TextBox>()) box.Text = pin;
                // The first radio button keeps the PIN for the session only, and the second
                // persists it. This relies on their order in Controls.
                d.Controls.OfType<RadioButton>().ElementAt(persist ? 1 : 0).Checked = true;
                ((Button)d.AcceptButton).PerformClick();
            });
            using (var form = Open())
            {
                // Ctrl+Shift+Akcie
                enter("246810", false);
                Run((Task)Private(form, "ShowPinEntryDialogAsync"));
                Assert.Equal("246810", SysTrayApp.cryptoImpl.getKnownPin(hpro));
                // A PIN for the session only is known to cryptoImpl but never written to the
                // registry.
                Assert.Null(persisted());

                enter("135791", true);
                Run((Task)Private(form, "ShowPinEntryDialogAsync"));
                // A persisted PIN is stored in protected form and only matches after Unprotect.
                Assert.Equal("135791", PinProtection.Unprotect(persisted()));

                // "Zobraz uložený PIN" sa pýta ID karty HPRO
                string shown = null;
                OnDialog<eZdravieServer.Ui.CardIdPromptDialog>(d => { d.Controls.OfType<TextBox>().Single().Text = hpro; ((Button)d.AcceptButton).PerformClick(); });
                OnMessageBox(text => shown = text);
                // The menu is rebuilt so that it reflects the PIN persisted above before its items
                // are looked up by text.
                Private(form, "BuildActionsMenu");
                Action(form, "Zobraz uložený PIN");
                Assert.Equal("Uložený PIN: 135791", shown);

                OnMessageBox(text => shown = text);
                Action(form, "Zabudnúť uložený PIN");
                // The confirmation appears asynchronously, so it is pumped. Only the persisted
                // copy is deleted; the session PIN remains.
                Pump(() => shown == "Trvalo uložený PIN bol zmazaný.");
                Assert.Null(persisted());
                Assert.Equal("135791", SysTrayApp.cryptoImpl.getKnownPin(hpro));
                form.Close();
            }
        }

        [Fact]
        public void Protocol_SentToSupportWithReference_PreviewSavedToFile()
        {
            // Each protocol received by the upload server is saved here as a file, next to a
            // metadata file with the same name plus ".json".
            var store = _f.Host.Handlers.OfType<Servers.SupportUploadServer>().Single().StoreDir;
            using (var form = Open())
            {
                // súhlas, NCZI diagnostika áno, protokol → SupportUploader → stand-in ho dešifruje a uloží
                var button = (Button)Private(form, "btnSendBundle");
                string text = button.Text;
                OnDialog<eZdravieServer.Ui.ConsentDialog>(d => d.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.Yes).PerformClick());
                OnMessageBox(_ => { }, DialogResult.Yes);
                Private(form, "BtnSendBundle_Click", button, EventArgs.Empty);
                // The button text changes first to the working text and then to the done text.
                // Waiting for neither the original nor the working text catches the final state.
                Pump(() => button.Text != text && button.Text != Strings.Info_Btn_SendBundle_Working);
                // The reference starts at "EZS-", and the whole button text must equal the done
                // format with that reference.
                string reference = button.Text.Substring(button.Text.IndexOf("EZS-"));
                Assert.Equal(string.Format(Strings.Info_Btn_SendBundle_Done_Format, reference), button.Text);
                var meta = System.IO.Directory.GetFiles(store, "*.json").Single(m => System.IO.File.ReadAllText(m).Contains(reference));
                string sent = System.IO.File.ReadAllText(meta.Substring(0, meta.Length - ".json".Length));
                Assert.Contains("<b>Diagnostika:</b><br/>HPRO karta: " + ExchangeFixture.HproId, sent);
                Assert.Contains("NCZI online: True", sent);
                Assert.Contains("<b>Čas protokolu:</b>", sent);

                // náhľad (bez NCZI diagnostiky) → Uložiť do súboru
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ezs-preview-" + Guid.NewGuid().ToString("N") + ".html");
                // Answering No leaves the NCZI diagnostics out of the preview.
                OnMessageBox(_ => { }, DialogResult.No);
                // The preview matches only once all its buttons are enabled, so Save isn't clicked
                // while the preview is still being built. Each nested handler is registered just
                // before the click that opens its dialog.
                OnDialog(f => f is DiagnosticPreviewDialog && f.Controls.OfType<Panel>().Single().Controls.OfType<Button>().All(b => b.Enabled), preview =>
                {
                    OnDialog(f => f.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm", save =>
                    {
                        // The file name box of the save dialog is its editable (DropDown-style)
                        // combo box.
                        All(save).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                        ((Button)save.AcceptButton).PerformClick();
                        // The preview is closed only after the file exists, so the save has
                        // finished.
                        OnDialog(f => f == preview && System.IO.File.Exists(file), f => f.Close());
                    });
                    preview.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text.StartsWith("Uložiť")).PerformClick();
                });
                Action(form, Strings.Info_Action_PreviewBundle);
                Assert.Contains("<b>Čas protokolu:</b>", System.IO.File.ReadAllText(file));
                System.IO.File.Delete(file);
                form.Close();
            }
        }

        /// <summary>
        /// Returns every descendant control, depth first, not only the direct children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void CardExplorer_ListsStoreCertificates_WindowsPartsReportTheirFailure()
        {
            // certifikát karty HPRO v úložisku používateľa (Windows ho tam dá pri prvom použití karty)
            var cert = BspConsulting.Security.SmartCards.SmartCardManager.GetManager().GetCard("Gemalto PC Twin Reader 00 00").GetAvailableCertificates()[0];
            var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                string html = null;
                using (var form = Open())
                {
                    // The HTML is captured while the explorer is open, then the explorer is closed
                    // so BtnCard_Click can return.
                    OnDialog<CardExplorerForm>(d => { html = (string)Private(d, "BuildCardInfoHtml"); d.Close(); });
                    Private(form, "BtnCard_Click", form, EventArgs.Empty);
                    Assert.Contains("U/MY: Jan Novak 10234567", (string)Private(form, "RenderCertificatesSection"));
                    form.Close();
                }
                Assert.Contains("<code>" + cert.Thumbprint + "</code>", html);
                Assert.Contains("<td>10234567, Zdravotnicky pracovnik</td>", html);
                Assert.Contains("<span class='status-error'>Nedostupná</span>", html); // WMI
                // With no certutil to start, the page shows the encoded start error instead of
                // failing.
                Assert.Contains("Chyba: ApplicationName=&#39;certutil&#39;", html);

                // certutil, ktorý neskončí (čaká na kartu): po 15 s sa ukončí a jeho doterajší výstup sa zobrazí
                string bin = Path.Combine(Path.GetTempPath(), "ezs-certutil-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(bin);
                File.WriteAllText(Path.Combine(bin, "certutil"), "#!/bin/sh\necho '--- Reader: Pomala citacka'\nexec sleep 40\n");
                Process.Start("chmod", "+x " + Path.Combine(bin, "certutil")).WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                // The ':' separator assumes a Unix host. Putting bin first means this certutil is
                // found before any other.
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                var watch = Stopwatch.StartNew();
                using (var explorer = new CardExplorerForm())
                    html = (string)Private(explorer, "BuildCardCertificatesSection");
                Environment.SetEnvironmentVariable("PATH", path);
                Assert.Contains("Pomala citacka", html);
                // The script sleeps 40 s but must be ended within the section's time limit, and
                // the output it printed before that must still appear.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), watch.Elapsed.ToString());
            }
            finally
            {
                store.Remove(cert);
                store.Close();
            }
        }

        [Fact]
        public void EzsLinks_FirewallDiagAndFix_TalvatixLoginLogout_ActionItems()
        {
            string exe = System.Reflection.Assembly.GetAssembly(typeof(SysTrayApp)).Location;
            // The monitor uses the real adapters and this assembly's path, and is set on
            // SysTrayApp so the form's links reach it. finally disposes and clears it.
            SysTrayApp.FirewallMonitor = new GalsaNia.Firewall.FirewallMonitor(
                new ValdaTro.Firewall.FirewallDiagnostics(new ValdaTro.Firewall.Adapters.FwPolicyAdapter(), new ValdaTro.Firewall.Adapters.NlmAdapter(),
                    new ValdaTro.Firewall.Adapters.TcpProbeAdapter(), new ValdaTro.Firewall.Adapters.WmiFwProductDetector(), exe),
                new GalsaNia.Firewall.FirewallSetup(GalsaNia.Firewall.FirewallSetup.DiscoverTalvatixCmdPath(), exe), null);
            try
            {
                using (var form = Open())
                {
                    // The WebBrowser never raises Navigating here, so each link is passed to the
                    // handler directly.
                    Action<string> link = url => Private(form, "htmlInfo_Navigating", form, new WebBrowserNavigatingEventArgs(new Uri(url), ""));

                    link("ezs://firewall-diag");
                    // Single fails if a diagnostics dialog from an earlier step is still open, so
                    // each one is closed before the next opens.
                    Application.OpenForms.OfType<GalsaNia.FirewallDiagDialog>().Single().Close();
                    Action(form, Strings.Firewall_Action_Diagnose);
                    Application.OpenForms.OfType<GalsaNia.FirewallDiagDialog>().Single().Close();
                    bool logs = false;
                    OnDialog<LogViewerForm>(d => { logs = true; d.Close(); });
                    Action(form, Strings.Info_Action_Logs);
                    Assert.True(logs);

                    string shown = null;
                    OnMessageBox(text => shown = text);
                    link("ezs://fw-fix");
                    Pump(() => shown != null);
                    // fw-fix runs asynchronously and ends with the restart prompt formatted with
                    // 59152.
                    Assert.Equal(string.Format(Strings.FwFix_RestartPrompt, 59152), shown);

                    OnDialog<MdLoginDialog>(d =>
                    {
                        ((RadioButton)Private(d, "radioCustom")).Checked = true;
                        ((TextBox)Private(d, "txtUrl")).Text = _f.StandInUrl + "/talvatix";
                        ((TextBox)Private(d, "txtUsername")).Text = "lekar";
                        ((TextBox)Private(d, "txtPassword")).Text = "heslo123";
                        ((Button)Private(d, "btnConnect")).PerformClick();
                    });
                    link("ezs://md-login");
                    // Exactly one connection must exist after login. The logout link carries its
                    // id in URL-encoded form.
                    var conn = TalvatixMdAuthManager.Instance.Connections.Single();
                    Assert.Contains("ezs://md-logout?id=" + WebUtility.UrlEncode(conn.Id), (string)Private(form, "RenderTalvatixServersSection"));

                    OnMessageBox(_ => { }, DialogResult.Yes);
                    link("ezs://md-logout?id=" + WebUtility.UrlEncode(conn.Id));
                    Pump(() => TalvatixMdAuthManager.Instance.Connections.Count == 0);
                    form.Close();
                }
            }
            finally
            {
                SysTrayApp.FirewallMonitor.Dispose();
                SysTrayApp.FirewallMonitor = null;
                // Logging out of everything keeps a failed assertion from leaving a connection
                // behind for later tests in the collection.
                TalvatixMdAuthManager.Instance.LogoutAllAsync().Wait();
            }
        }
    }
}
