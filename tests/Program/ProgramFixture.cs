using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Servers;
using Tests.Pairing;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests.Program
{
    /// <summary>
    /// Program, ako ho spúšťa používateľ: postavený eZdravieServer.exe pod Mono na displeji Xvfb (DISPLAY z xvfb-run),
    /// s lištou (trayer) pre jeho ikonu, stand-inmi (stubs/Servers) v tomto procese, vlastným HOME/TMPDIR a súborom
    /// simulovaných kariet. Okná programu sa ovládajú cez xdotool.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Fixed ports the program is checked on. ProgramTests.Rest repeats 59152, so a change to
        /// RestPort must be made there too. HttpsPort opens only after pairing.
        /// </summary>
        public const int GrpcPort = 50051, RestPort = 59152, HttpsPort = 59153;
        /// <summary>
        /// BaseDirectory is tests/bin/&lt;Configuration&gt;/net48/ with a trailing slash, so four
        /// levels up is the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        // tests/bin/<Configuration>/net48 → 001_eZdravieServer/bin/<Configuration>/net48
        public static readonly string Exe = Path.Combine(Root, "001_eZdravieServer/bin",
            Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48/eZdravieServer.exe");

        /// <summary>
        /// A new directory per fixture gives each run its own HOME, TMPDIR, config and log. Dispose
        /// deletes it.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "ezs-program-" + Guid.NewGuid().ToString("N"));
        private readonly Process _tray;
        private readonly List<TcpListener> _relays = new List<TcpListener>();
        /// <summary>
        /// Pairing runs at most once per collection, whichever test asks first. A Lazy with a
        /// factory caches an exception too, so a failed pairing fails every later caller.
        /// </summary>
        private readonly Lazy<int> _secondStartExit;

        public StandInHost Host { get; }
        public TalvatixServer Talvatix => Host.Handlers.OfType<TalvatixServer>().Single();
        public string TalvatixUrl => Host.BaseUrl + "/talvatix";
        public Process App { get; }
        public string Cards => Path.Combine(Home, "cards.json");
        /// <summary>
        /// Start removes XDG_CONFIG_HOME, so the program's config directory falls back to
        /// HOME/.config.
        /// </summary>
        public string Log(string home = null) => File.ReadAllText(Path.Combine(home ?? Home, ".config/TalvatixEZdravie/log.txt"));

        public ProgramFixture()
        {
            Directory.CreateDirectory(Home);
            // A per-fixture copy, so tests that rewrite the cards file leave the repository file
            // unchanged.
            File.Copy(Path.Combine(Root, "stubs/SmartCard/simulated-cards.json"), Cards);
            // The host starts first because its BaseUrl goes into the exe config and the
            // environment.
            Host = Servers.Program.Start(PairingFixture.FreePortPair(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            try
            {
                // appSettings v exe.config ako v start.sh
                var config = XDocument.Load(Exe + ".config");
                // Single() throws if a key is missing or duplicated in appSettings.
                foreach (var (key, value) in new[] { ("supportUploadUrl", Host.BaseUrl + "/support"), ("doctorLookupUrl", Host.BaseUrl + "/kb/cs/lekar") })
                    config.Descendants("add").Single(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
                // This changes the exe.config in the build output, and it must be saved before the
                // program starts.
                config.Save(Exe + ".config");

                // lišta vľavo hore: ikona programu je na 16,16
                _tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 32 --heighttype pixel --height 32") { UseShellExecute = false });
                // The program starts only once the panel is visible, so its icon lands at 16,16,
                // where the Quit test right-clicks.
                WaitForWindow("^panel$");

                App = Start(Home);
                // Ready means both gRPC and REST accept connections. HTTPS is not part of this
                // check.
                WaitFor(() => Listening(GrpcPort) && Listening(RestPort), 240);
            }
            catch
            {
                // xUnit does not dispose a fixture whose constructor threw, so the processes
                // started so far are cleaned up here.
                Dispose();
                throw;
            }
            _secondStartExit = new Lazy<int>(PairThroughSecondStart);
        }

        /// <summary>Spustí program s HOME=TMPDIR=<paramref name="home"/> a nastaveniami na stand-iny.</summary>
        public Process Start(string home, params string[] args)
        {
            Directory.CreateDirectory(home);
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" -u 0 " + string.Join(" ", args)) { UseShellExecute = false };
            var env = psi.EnvironmentVariables;
            // Without these, an inherited XDG directory would put every instance's config and log
            // in one shared place.
            env.Remove("XDG_CONFIG_HOME");
            env.Remove("XDG_DATA_HOME");
            // Instances with the same home share TMPDIR and so find each other, which the second
            // start relies on. A different home starts a separate instance.
            env["HOME"] = env["TMPDIR"] = home;
            env["EZS_SIMULATED_CARDS"] = Cards;
            env["EZDRAVIE_NCZI_ESB_URL"] = Host.BaseUrl + "/nczi/esb";
            env["EZDRAVIE_NCZI_IAM_URL"] = Host.BaseUrl + "/nczi/iam";
            env["EZDRAVIE_METRICS_CONFIG_URL"] = Host.BaseUrl + "/metrics/cfg.txt";
            env["EZDRAVIE_GRAPHITE_SERVER"] = "net.tcp://127.0.0.1:" + (Host.Port + 2);
            env["TALVATIX_CMD_DEV_PATH"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talvatix-cmd.exe");
            return Process.Start(psi);
        }

        /// <summary>
        /// Párovanie v procese programu: druhé spustenie s --md-url odovzdá adresu bežiacemu programu, ten otvorí
        /// prihlasovacie okno s predvyplnenou adresou; test doň zadá meno a heslo. Vracia exit kód druhého spustenia.
        /// </summary>
        public int EnsurePaired() => _secondStartExit.Value;

        private int PairThroughSecondStart()
        {
            // Same Home, so this start reaches the running program, hands over the URL and exits.
            var second = Start(Home, "--md-url", TalvatixUrl);
            // The login dialog belongs to the first process, so it is looked for only after the
            // second one has exited.
            Assert.True(second.WaitForExit(120000));
            string dialog = WaitForWindow("^Pripojenie k Talvatix Server$");
            // pole Meno: stred txtUsername v návrhu okna (384×305), prepočítaný na skutočnú veľkosť
            var (left, top, width, height) = Geometry(dialog);
            // Integer scaling of the design coordinates. For a 768×610 dialog at 100,50: x = 100 +
            // 514 = 614, y = 50 + 324 = 374.
            int x = left + width * 257 / 384, y = top + height * 162 / 305;
            // Tab is expected to move from the username field to the password field.
            Xdo($"mousemove {x} {y} click 1 type lekar");
            Xdo("key Tab type heslo123");
            Xdo("key Return");
            // An open HTTPS port is taken as the sign that pairing finished.
            WaitFor(() => Listening(HttpsPort), 120);
            return second.ExitCode;
        }

        /// <summary>Port, ktorého spojenia idú na <paramref name="port"/> programu zo 127.0.0.2 — program ich vidí ako vzdialené.</summary>
        public int RelayFromOtherAddress(int port)
        {
            // An ephemeral loopback port. Dispose stops it, which also ends the accept loop below
            // by making Accept throw.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _relays.Add(listener);
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var remote = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    await remote.ConnectAsync(IPAddress.Loopback, port);
                    _ = client.GetStream().CopyToAsync(remote.GetStream());
                    _ = remote.GetStream().CopyToAsync(client.GetStream());
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static (int X, int Y, int Width, int Height) Geometry(string window)
        {
            // Singleline lets .* cross the line break between the Position and Geometry lines.
            // With no match, int.Parse throws.
            var g = Regex.Match(Xdo("getwindowgeometry " + window), @"Position: (\d+),(\d+).*Geometry: (\d+)x(\d+)", RegexOptions.Singleline).Groups;
            return (int.Parse(g[1].Value), int.Parse(g[2].Value), int.Parse(g[3].Value), int.Parse(g[4].Value));
        }

        public static string Xdo(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking
                // xdotool.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Id viditeľného okna s titulkom podľa regulárneho výrazu.</summary>
        public static string WaitForWindow(string title)
        {
            string id = "";
            // xdotool treats --name as a regular expression. Only the first matching id is used,
            // and empty output means nothing is visible yet.
            WaitFor(() => (id = Xdo("search --onlyvisible --name \"" + title + "\"").Split('\n')[0].Trim()) != "", 120);
            return id;
        }

        /// <summary>Klik na viditeľné okno (aj tlačidlo: Mono pomenúva okná ovládacích prvkov ich textom).</summary>
        public static void Click(string name) => Xdo("mousemove --window " + WaitForWindow(name) + " 10 10 click 1");

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked before the deadline, so it is evaluated at least once. It
            // is polled every 250 ms.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Čakanie vypršalo po " + seconds + " s");
                Thread.Sleep(250);
            }
        }

        public static bool Listening(int port)
        {
            using (var client = new TcpClient())
            {
                // Wait returns false on timeout. A refused connection surfaces as an
                // AggregateException from Wait.
                try { return client.ConnectAsync(IPAddress.Loopback, port).Wait(1000) && client.Connected; }
                catch (AggregateException) { return false; }
            }
        }

        public void Dispose()
        {
            _relays.ForEach(r => r.Stop());
            foreach (var p in new[] { App, _tray })
            {
                // Null processes, from a constructor that failed part way, are skipped.
                try { if (p?.HasExited == false) p.Kill(); } catch (InvalidOperationException) { }
            }
            Host.Dispose();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }

    /// <summary>Ukončenie programu ide posledné, po ňom už len nové spustenie: ostatné testy skupiny potrebujú bežiaci program.</summary>
    public sealed class QuitLastOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy is stable: other tests keep their order, then Quit_, then Restart_, which needs
        /// the program already ended by Quit_.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("Quit") ? 1 : t.TestMethod.Method.Name.StartsWith("Restart") ? 2 : 0);
    }

    /// <summary>
    /// The name must match [Collection("Program")], so all those tests share one running program.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
