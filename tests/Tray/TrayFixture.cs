using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CommandLine;
using eZdravieServer;
using Servers;
using ValdaTro;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests.Tray
{
    /// <summary>
    /// Program v tomto procese, ako ho spája RunWithOptions: voľby z Parser-a, na vlákne STA služby, monitor kariet,
    /// Metrics.Init, tray a Application.Run. Stand-iny na voľnom porte,
    /// %APPDATA% v dočasnom priečinku, simulovaná karta HPRO.
    /// </summary>
    public sealed class TrayFixture : IDisposable
    {
        public const string HproId = "10234567";
        public const string JruzId = "1000123456";
        private const string Eid = "{ \"name\": \"REINER SCT cyberJack RFID basis 01 00\", \"card\": { \"type\": \"eid\", \"atr\": \"3B8E80\", \"birthNumber\": \"8001011234\", \"jruzId\": \"" + JruzId + "\", \"bifo\": \"9012345678\", \"pco\": \"0051234567\" } }";
        /// <summary>
        /// WriteCards replaces VALID with the expiry date as yyyy-MM-dd.
        /// </summary>
        private const string Hpro = "{ \"type\": \"hpro\", \"atr\": \"3BFF96\", \"id\": \"" + HproId + "\", \"name\": \"Jan Novak\", \"pin\": \"1234\", \"validTo\": \"VALID\" }";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ezs-tray-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _ui;

        public StandInHost Host { get; }
        public string DataDir => Path.Combine(_folder, "standin");
        /// <summary>
        /// A static field initializer, so it runs before the constructor body. The instance
        /// initializer below therefore captures the original value before it is overwritten, and
        /// Dispose puts that value back.
        /// </summary>
        private static readonly FieldInfo ApiBaseUrl = typeof(SupportUploader).GetField("ApiBaseUrl", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Read before the constructor body runs, so this holds the value from before this fixture
        /// changed it.
        /// </summary>
        private readonly object _apiBaseUrl = ApiBaseUrl.GetValue(null);
        public string AppData => Path.Combine(_folder, "config");
        public SysTrayApp App => SysTrayApp.TrayInstance;
        public List<Exception> UiErrors { get; } = new List<Exception>();
        public bool UiThreadAlive => _ui.IsAlive;

        public TrayFixture()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "data"));
            Environment.SetEnvironmentVariable("EZS_SIMULATED_CARDS", Path.Combine(_folder, "cards.json"));
            // Ten days ahead keeps the certificate valid but still makes checkCardExpiration show
            // its dialog in CardExpiry_WarnsOnce. Headers_FollowHealthChecksAndCard restores the
            // same date.
            WriteCards(DateTime.Today.AddDays(10));
            Directory.CreateDirectory(DataDir);
            foreach (var f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
                File.Copy(f, Path.Combine(DataDir, Path.GetFileName(f)));
            Host = StartStandIns(DataDir);
            // podpora (registrácia diagnostiky) na tomto stand-ine
            ApiBaseUrl.SetValue(null, Host.BaseUrl + "/support");
            // Feed aktualizácií má verziu programu: kontrola pri štarte nič neponúkne.
            File.WriteAllText(Path.Combine(DataDir, "update.json"), "{ \"version\": \"" + typeof(SysTrayApp).Assembly.GetName().Version + "\" }");
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_ESB_URL", Host.BaseUrl + "/nczi/esb");
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_IAM_URL", Host.BaseUrl + "/nczi/iam");
            Environment.SetEnvironmentVariable("EZDRAVIE_METRICS_CONFIG_URL", Host.BaseUrl + "/metrics/cfg.txt");
            Environment.SetEnvironmentVariable("EZDRAVIE_GRAPHITE_SERVER", "net.tcp://127.0.0.1:" + (Host.Port + 2));
            Environment.SetEnvironmentVariable("EZDRAVIE_GRAPHITE_INTERVAL", "1");
            Environment.SetEnvironmentVariable("TALVATIX_CMD_DEV_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talvatix-cmd.exe"));

            // Ako RunWithOptions, bez Utils.LoadAppSettings (testhost nemá vstupné zostavenie) a bez kontroly inej inštancie.
            SysTrayApp.cmdOptions = ((Parsed<Options>)new Parser().ParseArguments<Options>(new[] {
                "--updater", Host.BaseUrl + "/update/versions", "--nczi-log-compress", "3", "--nczi-log-cleanup", "30" })).Value;
            // Subscribed before the UI thread starts so no exception is missed. The list is locked
            // because the UI thread writes it while tests read it.
            Application.ThreadException += (s, e) => { lock (UiErrors) UiErrors.Add(e.Exception); };
            _ui = new Thread(() =>
            {
                try
                {
                    SysTrayApp.enableUnpin = true;
                    Metrics.Init(true);
                    SysTrayApp.cryptoImpl = new NcziCryptoImpl();
                    SysTrayApp.exchangeImpl = new NcziExchangeImpl(SysTrayApp.cryptoImpl);
                    SysTrayApp.diagImpl = new NcziDiagImpl();
                    SysTrayApp.smartCardMonitor = new ValdaTro.SmartCardMonitoring.SmartCardMonitorService();
                    SysTrayApp.smartCardMonitor.Start();
                    var app = new SysTrayApp();
                    // Mono: WindowsFormsSynchronizationContext posiela cez jeden ovládací prvok procesu, vytvorený na vlákne
                    // prvého okna (aj iného testu); await a AutoUpdater sa musia vracať do tohto vlákna UI.
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    // Reading Handle creates the window handle on this thread, after AutoInstall
                    // is off and before TrayContext is installed, so BeginInvoke has a target and
                    // IsHandleCreated in the wait below can turn true.
                    IntPtr handle = app.Handle;
                    SynchronizationContext.SetSynchronizationContext(new TrayContext(app));
                    Application.Run(app);
                }
                catch (Exception ex) { lock (UiErrors) UiErrors.Add(ex); }
            });
            // WinForms and the clipboard used by the tests need an STA thread.
            _ui.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive if the tray hangs.
            _ui.IsBackground = true;
            _ui.Start();
            // Up to 600 × 100 ms = 60 s. It waits for the first health-check round, not just for
            // the window.
            for (int i = 0; i < 600 && !(App != null && App.IsHandleCreated && SysTrayApp.HealthCheckMonitor?.LastResults != null); i++) Thread.Sleep(100);
            // The message lists collected UI errors so a startup crash shows its cause.
            Assert.True(SysTrayApp.HealthCheckMonitor?.LastResults != null, string.Join("\n", UiErrors));
        }

        /// <summary>Karta pacienta (eID) a karta HPRO s certifikátom platným do <paramref name="validTo"/>, alebo bez karty (null).</summary>
        public void WriteCards(DateTime? validTo)
        {
            string path = Path.Combine(_folder, "cards.json");
            // A null validTo leaves the first reader empty. The second reader keeps the eID card.
            File.WriteAllText(path + ".tmp", "{ \"readers\": [ { \"name\": \"Gemalto PC Twin Reader 00 00\", \"card\": " +
                (validTo == null ? "null" : Hpro.Replace("VALID", validTo.Value.ToString("yyyy-MM-dd"))) + " }, " + Eid + " ] }");
            // File.Replace needs an existing destination, so the first write uses Move. Writing to
            // .tmp first means the card monitor never reads a half-written cards.json.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }

        /// <summary>Stand-iny na voľnom porte (aj port+1 TLS Talvatix a port+2 Graphite).</summary>
        public static StandInHost StartStandIns(string dataDir)
        {
            // Port 0 lets the OS choose a free port, which is released before Start. Another
            // process can take it in between, or port+1 or port+2 can be busy. A SocketException
            // then retries with a new port, with no limit on attempts.
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                try { return Servers.Program.Start(port, dataDir); }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Polls every 100 ms for seconds × 10 rounds, then checks once more so a condition met
        /// during the last sleep still passes.
        /// </summary>
        public static void Wait(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        public T Ui<T>(Func<T> f) => (T)App.Invoke(f);
        public void Ui(Action a) => App.Invoke(a);

        public T Field<T>(string name) => (T)typeof(SysTrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(App);

        /// <summary>Položka tray menu podľa textov na ceste (napr. Diagnostika, Firewall).</summary>
        public ToolStripMenuItem Item(params string[] path) => Ui(() =>
        {
            ToolStripItemCollection items = Field<ContextMenuStrip>("trayMenu").Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                // Single fails when a menu text is missing or duplicated.
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            return item;
        });

        /// <summary>Klik bez čakania (položka môže otvoriť modálne okno).</summary>
        public void Click(params string[] path)
        {
            var item = Item(path);
            // BeginInvoke keeps the test thread free while a modal window opened by the click
            // blocks the UI thread.
            App.BeginInvoke((Action)(() => item.PerformClick()));
        }

        /// <summary>Počká na otvorené okno, ktoré spĺňa podmienku.</summary>
        public Form WaitForm(Func<Form, bool> which, int seconds = 15)
        {
            Form found = null;
            for (int i = 0; i < seconds * 10 && (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(which))) == null; i++) Thread.Sleep(100);
            Assert.True(found != null, "otvorené: " + Ui(() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text))));
            return found;
        }

        /// <summary>
        /// Searches all descendants, and Single makes a duplicate name fail.
        /// </summary>
        public static T Control<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Depth-first with each parent before its children; the parent passed in is not included.
        /// </summary>
        public static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public void Dispose()
        {
            // Restores the default so forms created later in the process get the standard WinForms
            // context.
            WindowsFormsSynchronizationContext.AutoInstall = true;
            // Skipped when the Quit test has already ended the UI thread. The Join is bounded to
            // 20 s.
            if (_ui.IsAlive && App.IsHandleCreated)
            {
                App.BeginInvoke((Action)Application.Exit);
                _ui.Join(20000);
            }
            Host.Dispose();
            ApiBaseUrl.SetValue(null, _apiBaseUrl);
            // odberatelia zmien pripojenia z ukončeného tray (proces programu by tu skončil)
            typeof(TalvatixMdAuthManager).GetField("ConnectionChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(TalvatixMdAuthManager.Instance, null);
            foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "EZS_SIMULATED_CARDS", "EZDRAVIE_NCZI_ESB_URL", "EZDRAVIE_NCZI_IAM_URL",
                         "EZDRAVIE_METRICS_CONFIG_URL", "EZDRAVIE_GRAPHITE_SERVER", "EZDRAVIE_GRAPHITE_INTERVAL", "TALVATIX_CMD_DEV_PATH" })
                Environment.SetEnvironmentVariable(v, null);
            // Errors are ignored because files may still be held open.
            try { Directory.Delete(_folder, true); } catch { }
        }
    }

    /// <summary>
    /// Sends continuations to the tray thread through its control. CreateCopy returns this because
    /// the context keeps no per-copy state.
    /// </summary>
    internal sealed class TrayContext : SynchronizationContext
    {
        private readonly Control _ui;
        public TrayContext(Control ui) { _ui = ui; }
        public override void Post(SendOrPostCallback d, object state) => _ui.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object state) => _ui.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// One fixture, and therefore one tray, is shared by every test in the collection.
    /// </summary>
    [CollectionDefinition("Tray")]
    public class TrayCollection : ICollectionFixture<TrayFixture> { }

    /// <summary>Testy tray idú podľa mena; Quit (ukončí program) je posledný.</summary>
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// false sorts before true, so names starting with Quit run last and the rest run
        /// alphabetically.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("Quit")).ThenBy(t => t.TestMethod.Method.Name);
    }
}
