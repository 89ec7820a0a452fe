/*
 * Starts and supervises the tray application's local REST servers and the housekeeping around
 * them. Main sets the working directory, upgrades settings, hooks fatal-error handlers and passes
 * parsed command-line options to RunWithOptions. StartServer tries HTTPS first, then binds HTTP to
 * loopback only if HTTPS came up, or to all interfaces otherwise. It then subscribes to MD
 * connection changes, so pairing restarts HTTPS and the last unpair tears it down and deletes
 * stored certificates. HTTPS start and stop work runs under _httpsLock, and each outcome is
 * published as a port to _bonjourService, with 0 meaning HTTPS is down.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using NLog;
using AutoUpdaterDotNET;
using CommandLine;
using EmbedIO;
using EmbedIO.WebApi;

using GalsaNia.Firewall;
using eZdravieServer.HealthCheck;
using Grpc.Core;
using Grpc.Core.Logging;
using eZdravieServer.Resources;
using ValdaTro;
using ValdaTro.Firewall;

namespace eZdravieServer
{
    public partial class SysTrayApp : Form
    {
        protected static string appGuid;
        public static string connectivityType;
        private static InfoForm informForm;

        public static NcziCryptoImpl cryptoImpl;
        public static NcziExchangeImpl exchangeImpl;
        public static NcziDiagImpl diagImpl;
        public static ValdaTro.SmartCardMonitoring.SmartCardMonitorService smartCardMonitor = null;

        /// <summary>
        /// Stays null until assigned; OnMdConnectionChangedForHttps calls it through ?. so the
        /// refresh is skipped while it is unset.
        /// </summary>
        public static FirewallMonitor FirewallMonitor = null;
        public static HealthCheckMonitor HealthCheckMonitor = null;

        /// <summary>
        /// Read under _httpsLock and then used after the lock is released to publish the HTTPS
        /// port.
        /// </summary>
        internal static BonjourService _bonjourService;

        // Why the HTTPS listener failed to bind, when known.
        public static volatile HttpsBindFailure LastHttpsBindFailure;

        // The running tray form instance.
        internal static SysTrayApp TrayInstance;

        private const string AUTOUPDATE_URL = "https://www.vendor.example/api/versions";

        private WebServer _httpsServer; // HTTPS REST server; null while torn down
        /// <summary>
        /// HTTP REST server created once by StartServer; unlike HTTPS, it is not restarted when MD
        /// pairing changes.
        /// </summary>
        private WebServer _httpServer;
        /// <summary>
        /// Resolved in StartServer before the first HTTPS start and reused by every later HTTPS
        /// restart; static files are served under /debug only if this folder exists.
        /// </summary>
        private string _wwwrootPath;

        private const int DefaultGrpcPort = 50051;
        internal const int DefaultHttpPort = 59152;
        private const int DefaultHttpsPort = 59153; // HTTP port + 1
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private static ToolStripMenuItem _menuLogLevelRef;
        private static ToolStripMenuItem _menuWebView2Log;
        private Server server;
        ToolStripLabel menuStatusHeader;
        ToolStripLabel menuHproHeader;
        ToolStripMenuItem menuDiagnostics;
        ToolStripMenuItem menuDiagStatus;
        ToolStripMenuItem menuDiagCopyKey;
        ToolStripMenuItem menuDiagFirewall;
        ToolStripMenuItem menuDiagLogs;
        ToolStripMenuItem menuDiagCards;
        ToolStripMenuItem menuMdConnection;
        ToolStripMenuItem menuPatient;
        ToolStripMenuItem menuSettings;
        ToolStripMenuItem menuAutoStart;
        ToolStripMenuItem menuNoOverlay;
        ToolStripMenuItem menuLogLevel;
        ToolStripMenuItem menuLanguage;
        private Thread unpinThread;
        private bool useAutoUpdater;
        private System.Timers.Timer autoUpdateTimer;
        private Bitmap overlayBitmap;
        private const string PipeName = "TalvatixEzServer";

        private CardIconState _currentIconState = CardIconState.Unknown;
        private DiagnosticsResult _lastFirewallResult;
        /// <summary>
        /// Set to Https just before the HTTPS warning balloon is shown; the HTTP balloon does not
        /// touch it.
        /// </summary>
        private BalloonKind _lastBalloonKind = BalloonKind.None;
        private static bool _firewallShutdownRequested;
        private const string CLASS_QUERY = @"[CLASS:Credential Dialog Xaml Host]";

        // Rebind HTTPS listener (e.g. after patient change requires new certificate)
        internal static void RestartHttpsListener()
        {
            // Does nothing while no tray instance exists; otherwise it restarts HTTPS with
            // whatever certificate is now stored, and it is logged as a restart because isStartup
            // stays false.
            TrayInstance?.StartOrRestartHttpsServer();
        }

        // Cleanup obsolete directories/files from previous versions
        private static void CleanupObsoleteFiles(string basePath)
        {
            // A null or empty base path, as when the executable directory is unknown, skips the
            // cleanup entirely.
            if (string.IsNullOrEmpty(basePath))
            {
                return;
            }

            try
            {
                // Remove 'obf' folder
                string obfPath = Path.Combine(basePath, "obf");
                // The folder is deleted only when the process is elevated; otherwise it stays in
                // place, and an IO error is only logged as a warning.
                if (Directory.Exists(obfPath) && Utils.IsProcessElevated())
                {
                    Directory.Delete(obfPath, true);
                    logger.Info("Cleaned up obsolete 'obf' directory");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to cleanup obsolete 'obf' directory");
            }
        }

        /// <summary>
        /// Handles exceptions from the UI thread: the finally block shows the message box and calls
        /// Environment.Exit(1) even if logging itself throws, so the process does not continue
        /// after such an error.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            try
            {
                logger.Fatal(ex);
            }
            finally
            {
                MessageBox.Show(ex.Message,
                    "Fatálna chyba vlákna",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }

        public static bool IsInDevelopmentMode => false;

        /// <summary>
        /// Unlike the UI-thread handler, this one does not exit the process; it only logs and shows
        /// the message box.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            try
            {
                logger.Fatal(ex);
            }
            finally
            {
                MessageBox.Show(ex.Message,
                    "Fatálna chyba programu",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows one expiry warning at a time for certificates returned by
        /// Utils.ListOldCertificatesFromCard. cardExpirationDlg is set before the dialog thread
        /// starts and cleared in its finally block. Only the first certificate is used: the digits
        /// after SERIALNUMBER= are captured, so a subject containing SERIALNUMBER=12345, gives the
        /// dialog key cert_12345.
        /// </summary>
        private static void checkCardExpiration()
        {
            if (cardExpirationDlg)
            {
                return;
            }
            var oldCerts = Utils.ListOldCertificatesFromCard();
            if (oldCerts.Count > 0)
            {
                string pattern = @"SERIALNUMBER=(\d+),";
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(oldCerts[0], pattern);
                var sn = match.Groups[1];
                cardExpirationDlg = true;

                // The dialog runs on its own thread so the caller is not blocked while it is open;
                // a failure is logged and the flag is still reset.
                new Thread(() =>
                {
                    try
                    {
                        Helpers.WarnUserDlg($"cert_{sn}",
                            "Platnosť karty",
                            $"Končí sa platnosť certifikátu na vašej ePZP karte:\n\n{sn}",
                            oldCerts[0]);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "checkCardExpiration dialog");
                    }
                    finally
                    {
                        cardExpirationDlg = false;
                    }
                }).Start();
            }
        }

        #region Main

        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Always set CWD to the executable's directory — makes relative paths (wwwroot/, License.txt)
            // robust regardless of how the process was launched (Task Scheduler, double-click, PowerShell).
            string exePath = Utils.GetExecutingDirectoryName();
            if (exePath != null)
            {
                Directory.SetCurrentDirectory(exePath);
            }

            // Runs after the working directory is set and uses the same executable directory.
            CleanupObsoleteFiles(exePath);

            // Upgrade user settings from previous version if needed
            if (Properties.Settings.Default.SettingsUpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.SettingsUpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            // Support uploads are tagged with the assembly version, or with unknown when it is
            // absent.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            SupportUploader.Configure("ezs", version?.ToString() ?? "unknown");
            // Both handlers are registered before argument parsing, so failures raised from
            // RunWithOptions onward reach them.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // The parser writes help and error text into this writer instead of the console.
            // RunWithOptions runs only when parsing succeeds. Any collected text, including
            // requested help, is shown afterwards in the error box.
            var help = new Utf8StringWriter();
            new Parser(settings => settings.HelpWriter = help)
                .ParseArguments<Options>(args)
                .WithParsed<Options>(RunWithOptions);

            if (help.ToString().Length > 0)
            {
                MessageBox.Show(help.ToString(),
                    "Chybné parametere",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        #endregion


        #region Server start
        private void StartServer()
        {
            try
            {
                // _httpsPort must be set before StartOrRestartHttpsServer reads it. _wwwrootPath
                // comes from the assembly location, falling back to the current directory when
                // that has no directory name.
                int port = DefaultHttpPort;
                _httpsPort = DefaultHttpsPort;
                _wwwrootPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "wwwroot");

                // HTTPS server is created only if a certificate is available. Without one it is
                // brought up after a successful MD pairing, see OnMdConnectionChangedForHttps.
                StartOrRestartHttpsServer(true);

                // Read under _httpsLock, like every other access to _httpsServer in this file.
                bool tls = false;
                lock (_httpsLock)
                {
                    tls = _httpsServer != null;
                }

                // With HTTPS up, HTTP listens on loopback only; otherwise on all interfaces.
                string usePublicListener;
                if (tls)
                {
                    usePublicListener = $"http://127.0.0.1:{port}/";
                }
                else
                {
                    // IPv6 is switched off only on the all-interfaces path, so the wildcard prefix
                    // binds over IPv4.
                    EmbedIO.Net.EndPointManager.UseIpv6 = false;
                    usePublicListener = $"http://*:{port}/";
                }

                var httpListenerMode = HttpListenerMode.EmbedIO;
                var webServer = CreateWebServer(new WebServerOptions()
                    .WithUrlPrefix(usePublicListener)
                    .WithMode(httpListenerMode), _wwwrootPath);
                _httpServer = webServer;
                // RunAsync is not awaited: StartServer moves straight on to polling while the
                // listener starts in the background.
                webServer.RunAsync();   // must be RunAsync

                // Verify the HTTP listener actually bound before claiming success — see the
                // matching HTTPS check. EmbedIO's RunAsync doesn't await URL registration.
                bool httpListening = false;
                // Up to 10 probes, each waiting at most 200 ms followed by a 50 ms pause, bound
                // the wait to about 2.5 seconds before failure is declared.
                for (int i = 0; i < 10; i++)
                {
                    if (IsLocalPortListening(port, 200)) { httpListening = true; break; }
                    Thread.Sleep(50);
                }
                if (httpListening)
                {
                    logger.Info($"HTTP server started on {usePublicListener} (HTTPS at startup: {(tls ? "up" : "down")})");
                }
                else
                {
                    // On failure the server is disposed and the user gets a balloon; the MD
                    // subscription below is still added.
                    logger.Error($"HTTP server reported started on {usePublicListener} but port {port} is not listening{DescribeReservedPort(port)}");
                    try { webServer.Dispose(); } catch (Exception exClose) { logger.Debug(exClose, "Failed to dispose faulted HTTP server"); }
                    NotifyHttpUnavailable(port);
                }

                // Subscribed only after both listeners were attempted; an exception anywhere above
                // reaches the shared catch and skips the subscription.
                TalvatixMdAuthManager.Instance.ConnectionChanged += OnMdConnectionChangedForHttps;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start EmbedIO web server");
            }
        }

        // MD paired/unpaired → bring HTTPS up/down.
        private void OnMdConnectionChangedForHttps(object sender, EventArgs e)
        {
            // Each change that leaves MD connected restarts HTTPS, so a re-pair picks up a newly
            // stored certificate.
            if (TalvatixMdAuthManager.Instance.IsConnected)
            {
                StartOrRestartHttpsServer();
            }
            else
            {
                // Last MD unpaired → tear HTTPS down and wipe the local TLS material so the
                // next pairing always provisions a freshly-issued cert.
                TeardownHttpsAndWipeCert();
            }

            // The firewall refresh is started without awaiting and without cancellation after
            // HTTPS has changed state.
            FirewallMonitor?.RefreshAsync(System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Stops the listener and clears the bind-failure reason inside the lock, then deletes
        /// certificates and publishes port 0 to Bonjour after the lock is released.
        /// </summary>
        private void TeardownHttpsAndWipeCert()
        {
            BonjourService bonjour;
            lock (_httpsLock)
            {
                StopHttpsServerLocked();
                // Intentional teardown, not a bind failure: clear any stale banner reason.
                LastHttpsBindFailure = null;
                bonjour = _bonjourService;
            }
            CertificateStorage.DeleteAll();
            logger.Info("HTTPS torn down and cert wiped after last MD unpair");
            bonjour?.UpdateRestPortHttps(0);
        }

        // Restarts the HTTPS listener with whatever cert is currently in the store.
        // Leaves HTTPS down if no usable certificate is available or nothing is listening
        // on the port afterwards, and publishes the resulting port to Bonjour.
        private void StartOrRestartHttpsServer(bool isStartup = false)
        {
            // reserved is filled only when a bind fails. publishedPort is assigned on every branch
            // and sent to Bonjour after the lock is released, so that call does not run while
            // _httpsLock is held.
            PortReservation.Range reserved = default;
            int publishedPort;
            BonjourService bonjour;
            lock (_httpsLock)
            {
                // Any running listener is disposed first, so a restart with a new certificate does
                // not overlap the old binding on the same port.
                StopHttpsServerLocked();

                var httpsInfo = CertificateStorage.GetHttpsCertInfo();
                // Without a servable certificate, no listener starts and no bind-failure reason is
                // kept, because the certificate status explains the outage; the balloon appears
                // only while MD is connected.
                if (!httpsInfo.IsServable)
                {
                    logger.Warn($"HTTPS listener not started: {httpsInfo.Status} — {httpsInfo.Detail}");
                    LastHttpsBindFailure = null;
                    NotifyHttpsUnavailable(httpsInfo, isStartup);
                    publishedPort = 0;
                }
                else
                {
                    // A degraded certificate is still served; it only raises the log level to
                    // warning.
                    if (httpsInfo.Status == HttpsCertStatus.Degraded)
                    {
                        logger.Warn($"HTTPS cert degraded: {httpsInfo.Detail}");
                    }
                    else
                    {
                        logger.Info($"HTTPS cert ready: {httpsInfo.Detail}");
                    }

                    try
                    {
                        string listenerHttps = $"https://*:{_httpsPort}/";

                        // EmbedIO mode: all REST routes for controllers, static files and PNA handled by single EmbedIO server.
                        var httpListenerMode = HttpListenerMode.EmbedIO;

                        var httpsOptions = new WebServerOptions()
                            .WithUrlPrefix(listenerHttps)
                            .WithMode(httpListenerMode);
                        httpsOptions.Certificate = httpsInfo.Certificate;

                        _httpsServer = CreateWebServer(httpsOptions, _wwwrootPath);

                        _httpsServer.RunAsync();    // must be RunAsync

                        // RunAsync doesn't wait for the listener to bind; poll briefly
                        // so the failure branch can actually fire.
                        bool tlsListening = false;
                        for (int i = 0; i < 10; i++)
                        {
                            if (IsLocalPortListening(_httpsPort, 200)) { tlsListening = true; break; }
                            Thread.Sleep(50);
                        }
                        // When the probe fails, the server is disposed. The reason then tells
                        // apart a port inside a Windows reserved range, formatted with the port
                        // and the range bounds, from a listener that simply does not answer.
                        if (!tlsListening)
                        {
                            logger.Error($"HTTPS server reported started on {listenerHttps} but port {_httpsPort} is not listening — tearing down{DescribeReservedPort(_httpsPort)}");
                            StopHttpsServerLocked();
                            bool portReserved = PortReservation.TryGetReservedRange(_httpsPort, ref reserved);
                            string reason = portReserved
                                ? string.Format(Strings.RestPortReserved_Format, _httpsPort, reserved.Start, reserved.End)
                                : Strings.HttpsListenerNoAnswer;
                            // The reserved range is stored only when the port was found inside
                            // one.
                            LastHttpsBindFailure = new HttpsBindFailure(
                                HttpsCertStatus.ListenerBindFailed, reason, _httpsPort, portReserved ? reserved : (PortReservation.Range?)null);
                            NotifyHttpsUnavailable(new HttpsCertInfo { Status = HttpsCertStatus.ListenerBindFailed, Detail = reason }, isStartup);
                            publishedPort = 0;
                        }
                        else
                        {
                            logger.Info($"HTTPS server {(isStartup ? "started" : "restarted")} on {listenerHttps}");
                            LastHttpsBindFailure = null;
                            publishedPort = _httpsPort;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception leaves HTTP untouched. The field is nulled without Dispose,
                        // and the exception message becomes the bind-failure reason, with no
                        // balloon shown.
                        logger.Warn(ex, "Failed to start HTTPS server (HTTP still running)");
                        _httpsServer = null;
                        LastHttpsBindFailure = new HttpsBindFailure(
                            HttpsCertStatus.ListenerBindFailed, ex.Message, _httpsPort, null);
                        publishedPort = 0;
                    }
                }

                bonjour = _bonjourService;
            }
            bonjour?.UpdateRestPortHttps(publishedPort);
        }

        // Caller: must hold _httpsLock.
        private void StopHttpsServerLocked()
        {
            // Does nothing when no server exists; disposal errors are logged, and the field is
            // cleared either way so later starts see no stale instance.
            if (_httpsServer == null) return;
            try
            {
                _httpsServer.Dispose();
                logger.Debug("Previous HTTPS server disposed");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to dispose previous HTTPS server");
            }
            _httpsServer = null;
        }

        // True if something accepts TCP connections on the loopback port right now.
        // Used to confirm an embedded listener really bound, since an HttpListener with a
        // held/failed prefix neither throws at startup nor accepts connections.
        internal static bool IsLocalPortListening(int port, int timeoutMs)
        {
            // Any unexpected error, such as a socket that cannot be created, counts as not
            // listening.
            try
            {
                // Non-blocking connect + Poll: needs no thread-pool thread (ConnectAsync misses the timeout while the pool is busy).
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false })
                {
                    // A non-blocking connect normally throws WouldBlock or InProgress; those are
                    // expected and swallowed, while other socket errors reach the outer catch and
                    // yield false.
                    try { socket.Connect(IPAddress.Loopback, port); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock || ex.SocketErrorCode == SocketError.InProgress) { }
                    // Poll takes microseconds, hence the multiplication: 200 ms becomes 200000.
                    // Writable means the connect finished, and SO_ERROR must also be 0 so that a
                    // connect that completed with an error is not counted.
                    return socket.Poll(timeoutMs * 1000, SelectMode.SelectWrite)
                        && (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // "" when the port is not reserved; a reserved-range hint when the port sits
        // inside one (Hyper-V/WSL/Docker/VBS).
        private static string DescribeReservedPort(int port)
        {
            // The hint is appended straight onto log messages, hence the leading separator; an
            // unreserved port adds nothing.
            PortReservation.Range range = default;
            return PortReservation.TryGetReservedRange(port, ref range)
                ? $" — port {port} is in a Windows reserved range {range.Start}-{range.End} (Hyper-V/WSL/Docker/VBS); run talvatix-cmd fw-setup or reboot"
                : string.Empty;
        }

        // HTTP REST listener did not bind: tell the user why.
        private void NotifyHttpUnavailable(int port)
        {
            // Re-posts itself to the UI thread with BeginInvoke, because callers are not
            // necessarily on it and the tray icon belongs to the form.
            if (InvokeRequired) { BeginInvoke(new Action(() => NotifyHttpUnavailable(port))); return; }

            PortReservation.Range range = default;
            // A reserved-range reason takes precedence over the generic one; both come from the
            // localized resources.
            string reason = PortReservation.TryGetReservedRange(port, ref range)
                ? string.Format(Strings.RestPortReserved_Format, port, range.Start, range.End)
                : string.Format(Strings.HttpListenerUnavailable, port);
            try
            {
                // Shown only while the icon is visible; balloon errors are logged at debug level
                // and otherwise ignored.
                if (trayIcon != null && trayIcon.Visible)
                {
                    trayIcon.ShowBalloonTip(5000, Strings.HttpBindFailed_Title, reason, ToolTipIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                logger?.Debug(ex, "Failed to show HTTP balloon tip");
            }
        }

        // Composes the per-cert-state message; only shown while MD is connected.
        private void NotifyHttpsUnavailable(HttpsCertInfo info, bool isStartup = false)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => NotifyHttpsUnavailable(info, isStartup))); return; }
            // Suppressed unless MD is connected, so an unpaired startup without a certificate
            // stays silent.
            if (!TalvatixMdAuthManager.Instance.IsConnected) return;

            string message;
            // Certificate states get fixed texts, while bind failures and unknown states use the
            // detail text, with a fallback when it is null.
            switch (info.Status)
            {
                case HttpsCertStatus.NoCert:
                    message = "HTTPS certifikát chýba. Odpojte Talvatix Server a prihláste sa znova.";
                    break;
                case HttpsCertStatus.Unloadable:
                    message = "HTTPS certifikát sa nedá načítať. Odpojte Talvatix Server a prihláste sa znova.";
                    break;
                case HttpsCertStatus.ListenerBindFailed:
                    message = info.Detail ?? "HTTPS listener nefunguje.";
                    break;
                case HttpsCertStatus.Expired:
                    message = "HTTPS certifikát expiroval. Odpojte Talvatix Server a prihláste sa znova.";
                    break;
                default:
                    message = info.Detail ?? "HTTPS nedostupné.";
                    break;
            }

            try
            {
                if (trayIcon != null && trayIcon.Visible)
                {
                    _lastBalloonKind = BalloonKind.Https;
                    trayIcon.ShowBalloonTip(5000, "eZS — HTTPS nedostupné", message, ToolTipIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                logger?.Debug(ex, "Failed to show HTTPS balloon tip");
            }
        }

        /// <summary>
        /// Builds the single pipeline used by both HTTP and HTTPS, so a controller added here
        /// appears on both. EmbedIO tries modules in registration order: private network access,
        /// REST authentication, smart-card events, permissive CORS, then static /debug files and
        /// the API controllers at the root.
        /// </summary>
        private static WebServer CreateWebServer(WebServerOptions options, string wwwrootPath)
        {
            var server = new WebServer(options)
                .WithModule(new PrivateNetworkAccessModule("/"))
                .WithModule(new RestAuthModule("/"))
                .WithModule(new SmartCardEventsModule())
                .WithCors("*", "*", "*");

            if (Directory.Exists(wwwrootPath))
            {
                server.WithStaticFolder("/debug", wwwrootPath, false);
            }

            server.WithWebApi("/", m => m
                .WithController<VszpPortalGateway.VszpWebController>()
                .WithController<CryptoApiController>()
                .WithController<ExchangeApiController>()
                .WithController<DiagApiController>()
                .WithController<SmartCardApiController>());

            // Each HTTP exception keeps its status code, but its body is replaced with fixed HTML
            // text, one for 404 and another for every other code.
            server.HandleHttpException(async (context, exception) =>
            {
                context.Response.StatusCode = exception.StatusCode;
                if (exception.StatusCode == 404)
                {
                    await context.SendStringAsync("Illegal use of Portál pre PZS VšZP.", "text/html", System.Text.Encoding.UTF8);
                }
                else
                {
                    await context.SendStringAsync("Portál pre PZS VšZP error.", "text/html", System.Text.Encoding.UTF8);
                }
            });

            return server;
        }

        /// <summary>
        /// Timer callback: state must be an int array with the compress days at index 0 and the
        /// delete days at index 1.
        /// </summary>
        private static void PurgeTimerCb(object state)
        {
            var days = (int[])state;
            PurgeNcziLogs(days[0], days[1]);
        }

        /// <summary>
        /// Trims the calls folder under roaming application data. Top-level files are deleted, and
        /// yyyy-MM month folders hold day folders and day zips named by day number. A value of 0 or
        /// less disables its step, because its cutoff becomes DateTime.MinValue. Example with
        /// compressDays 7 and deleteDays 30: day folders older than 7 days are zipped, and anything
        /// older than 30 days is removed.
        /// </summary>
        private static void PurgeNcziLogs(int compressDays, int deleteDays)
        {
            try
            {
                string appData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TalvatixEZdravie", "calls");
                if (!Directory.Exists(appData)) return;

                // Remove legacy flat files first
                var legacy = Directory.GetFiles(appData);
                if (legacy.Length > 0) logger.Info($"NCZI calls cleanup: deleting {legacy.Length} legacy files");
                foreach (var f in legacy)
                {
                    try { File.Delete(f); } catch (Exception ex) { logger.Error(ex, $"Failed to delete legacy file {f}"); }
                }

                // Walk YYYY-MM/DD structure: keep days within compressDays as-is,
                // compress between compressDays and deleteDays, delete beyond deleteDays
                var today = DateTime.Now.Date;
                var compressCutoff = compressDays > 0 ? today.AddDays(-compressDays) : DateTime.MinValue;
                var deleteCutoff = deleteDays > 0 ? today.AddDays(-deleteDays) : DateTime.MinValue;

                int compressed = 0, deletedDays = 0, deletedZips = 0, deletedMonths = 0;
                foreach (var yearMonthDir in Directory.GetDirectories(appData))
                {
                    string ym = Path.GetFileName(yearMonthDir);
                    // Appends -01 to parse the folder name; folders not named yyyy-MM are skipped.
                    if (!DateTime.TryParseExact(ym + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var firstDayOfMonth))
                        continue;

                    // If the entire month is beyond deleteDays, remove it wholesale
                    var monthEnd = firstDayOfMonth.AddMonths(1).AddDays(-1);
                    // A month is deleted whole only when its last day falls before the delete
                    // cutoff; if that delete fails, processing falls through to the zip and day
                    // handling.
                    if (deleteDays > 0 && monthEnd < deleteCutoff)
                    {
                        try { Directory.Delete(yearMonthDir, recursive: true); deletedMonths++; continue; }
                        catch (Exception ex) { logger.Error(ex, $"Failed to delete month folder {yearMonthDir}"); }
                    }

                    // Delete stale zips inside this month
                    if (deleteDays > 0)
                    {
                        foreach (var zip in Directory.GetFiles(yearMonthDir, "*.zip"))
                        {
                            // Zips whose names are not day numbers are kept.
                            if (int.TryParse(Path.GetFileNameWithoutExtension(zip), out var d) &&
                                new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, d) < deleteCutoff)
                            {
                                try { File.Delete(zip); deletedZips++; }
                                catch (Exception ex) { logger.Error(ex, $"Failed to delete zip {zip}"); }
                            }
                        }
                    }

                    // Day-level processing
                    foreach (var dayDir in Directory.GetDirectories(yearMonthDir))
                    {
                        string dayName = Path.GetFileName(dayDir);
                        if (!int.TryParse(dayName, out var d)) continue;

                        var dayDate = new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, d);

                        // The delete check runs before compression, so a day past both cutoffs is
                        // removed rather than zipped; a failed delete also skips compression for
                        // that day.
                        if (deleteDays > 0 && dayDate < deleteCutoff)
                        {
                            try { Directory.Delete(dayDir, recursive: true); deletedDays++; continue; }
                            catch (Exception ex) { logger.Error(ex, $"Failed to delete day folder {dayDir}"); continue; }
                        }

                        if (compressDays > 0 && dayDate < compressCutoff)
                        {
                            try
                            {
                                // The zip is written beside the day folder, and the folder is
                                // removed only after the archive is created; if a zip of that name
                                // already exists, CreateFromDirectory throws and the folder is
                                // kept.
                                string zipPath = Path.Combine(yearMonthDir, dayName + ".zip");
                                System.IO.Compression.ZipFile.CreateFromDirectory(
                                    dayDir, zipPath, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
                                Directory.Delete(dayDir, recursive: true);
                                compressed++;
                            }
                            catch (Exception ex) { logger.Error(ex, $"Failed to compress day folder {dayDir}"); }
                        }
                    }

                    // Remove empty month folders
                    if (Directory.GetDirectories(yearMonthDir).Length == 0 && Directory.GetFiles(yearMonthDir).Length == 0)
                    {
                        try { Directory.Delete(yearMonthDir); } catch { }
                    }
                }

                logger.Info($"NCZI calls cleanup: compressed {compressed}, deleted {deletedDays} day(s), {deletedZips} zip(s), {deletedMonths} month(s)");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "NCZI calls cleanup");
            }
        }
        #endregion
    }
}
