using NLog;
using ValdaTro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Windows.Forms;

namespace eZdravieServer
{
    partial class InfoForm : Form
    {
        /// <summary>
        /// Process-wide cache of the embedded stylesheet. Null means it has not been loaded yet.
        /// The empty string means the resource was missing. Any non-null value is returned as is,
        /// so the manifest is read at most once in the normal case.
        /// </summary>
        private static string _cachedCss;

        /// <summary>
        /// Reads the manifest resource as UTF-8 text on the first call and returns the cached
        /// string on every later call. WrapHtmlDoc calls it for every section render.
        /// </summary>
        private static string LoadInfoFormCss()
        {
            // This check also stops on the empty string cached for a missing resource, so a
            // missing stylesheet is not looked up again on each render.
            if (_cachedCss != null) return _cachedCss;
            // The resource name must match the embedded file's namespace-qualified name exactly,
            // or the stream is null and pages render without the shared styles.
            using (var s = typeof(InfoForm).Assembly.GetManifestResourceStream("eZdravieServer.Resources.InfoForm.css"))
            {
                // A missing resource yields an empty stylesheet rather than an exception; the
                // sections still render, only unstyled.
                if (s == null) { _cachedCss = ""; return _cachedCss; }
                // The reader and stream are both disposed before the cached text is returned.
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                    _cachedCss = r.ReadToEnd();
            }
            return _cachedCss;
        }

        // Wrap a body fragment in a full HTML doc with the shared CSS injected
        // and the optional lang attribute on the html element.
        private static string WrapHtmlDoc(string bodyHtml, string lang = null)
        {
            // Only a non-empty lang adds the attribute. For example "sk" gives <html lang="sk">,
            // while null or "" gives a bare <html>.
            string langAttr = string.IsNullOrEmpty(lang) ? "" : " lang=\"" + lang + "\"";
            // The stylesheet is inlined between style tags so the page needs no external file. The
            // X-UA-Compatible meta asks the embedded browser engine for its newest document mode,
            // which the shared CSS may depend on.
            return "<!DOCTYPE html><html" + langAttr + "><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta charset=\"utf-8\"><style>"
                + LoadInfoFormCss()
                + "</style></head><body>" + bodyHtml + "</body></html>";
        }
        /// <summary>
        /// Holds both the worker's mode and the last typed RČ. Null or empty runs the basic-info
        /// branch. The literal values "z eID", "zapisSuhlas", "sumarEid" and "sumarRc" pick the
        /// eID, consent and summary branches. Any other text is looked up as an RČ. A constructor
        /// argument here also becomes the default text of the patient prompt.
        /// </summary>
        private string _ezRc = null;
        /// <summary>
        /// Access types chosen in SuhlasForm. The "zapisSuhlas" worker branch reads them and writes
        /// one PovolenyPristup element per entry, in list order.
        /// </summary>
        private List<string> _suhlasTypy = null;
        /// <summary>
        /// JRUZ ID of the current patient. It is set by the eID summary and consent handlers, by a
        /// successful RČ lookup and by the page's summary button, and it is read when a summary is
        /// loaded or a consent is written.
        /// </summary>
        private string _patientJruzId = null;
        /// <summary>
        /// RČ paired with _patientJruzId. LoadPatientSummaryAsync copies it into the summary data
        /// and uses it in the output folder name, falling back to the JRUZ ID when it is null.
        /// </summary>
        private string _patientRc = null;

        // Placeholder shown while the basic data is being reloaded.
        private const string loadingBasicData = "<h3>nahrávam základné údaje...</h3>";

        // Wait for HealthCheckMonitor on start (it's wired up slightly later in
        // SysTrayApp). Fields declared explicitly (no auto-properties).
        private System.Windows.Forms.Timer _hcmSubscribeTimer;
        /// <summary>
        /// Set once the ResultsChanged handler is attached. It stops TrySubscribeOrSchedule from
        /// subscribing twice and tells Dispose whether there is a handler to remove.
        /// </summary>
        private bool _hcmSubscribed;
        private bool _fwFixRunning;
        /// <summary>
        /// Index of the selected sidebar item. RenderCurrentSectionAsync switches on it, and
        /// OnHealthResultsChanged re-renders only while it is 0, the health-check section.
        /// </summary>
        private int _currentSidebarIdx;

        // Per-render row-index counter for KvRow zebra-striping; reset by KvBegin.
        [ThreadStatic]
        private static int _kvRowIdx;

        /// <summary>
        /// The controls must exist before captions, styles, the menu and the sidebar items are
        /// applied to them. The first page is rendered by InfoForm_Shown, not here.
        /// </summary>
        public InfoForm(string ezRc = null)
        {
            // Creates all controls and their event wiring. Every later statement in the
            // constructor depends on these fields being non-null.
            InitializeComponent();
            // Sets the window icon through the shared helper.
            Helpers.ApplyAppIcon(this);

            // A non-null ezRc is not looked up here; it only pre-fills the RČ prompt when the
            // Patient button is clicked.
            _ezRc = ezRc;

            // COM scripting object: UI callbacks are marshalled via BeginInvoke,
            // LoadSumar from the page loads the patient summary.
            htmlInfo.ObjectForScripting = new InfoFormScriptingObject(
                action => BeginInvoke((Delegate)action),
                jruzId => LoadSumarForPatient(jruzId)
            );

            // Localized strings — moved out of Designer so labels can be rewritten without designer regen.
            Text = eZdravieServer.Resources.Strings.Info_Title;
            // Replaces the placeholder designer captions with resource strings, so the language
            // follows the resource set that is loaded.
            btnSendBundle.Text = eZdravieServer.Resources.Strings.Info_Btn_SendBundle;
            btnActions.Text = eZdravieServer.Resources.Strings.Info_Btn_Actions;
            btnPatient.Text = eZdravieServer.Resources.Strings.Info_Btn_Patient;
            btnCard.Text = eZdravieServer.Resources.Strings.Info_Btn_Card;
            btnClose.Text = eZdravieServer.Resources.Strings.Info_Btn_Close;

            // Theme — apply per-button so primary/destructive variants stick out.
            Ui.FlatButtonStyle.ApplyPrimary(btnSendBundle);
            // Every bar button except Send Bundle gets the secondary style, which keeps the upload
            // action visually distinct.
            Ui.FlatButtonStyle.ApplySecondary(btnActions);
            Ui.FlatButtonStyle.ApplySecondary(btnPatient);
            Ui.FlatButtonStyle.ApplySecondary(btnCard);
            Ui.FlatButtonStyle.ApplySecondary(btnClose);

            // Built once here and rebuilt on every Actions click, so the PIN items match the card
            // that is inserted when the menu opens.
            BuildActionsMenu();

            // Sidebar — fixed categories.
            listSidebar.Items.Clear();
            // The order of these seven items fixes the indexes that RenderCurrentSectionAsync
            // switches on, from 0 (health checks) to 6 (MD server list). Adding or reordering
            // items requires changing that switch as well.
            listSidebar.Items.AddRange(new object[] {
                eZdravieServer.Resources.Strings.Info_Section_HealthChecks,
                eZdravieServer.Resources.Strings.Info_Section_Connectivity,
                eZdravieServer.Resources.Strings.Info_Section_CardIdentity,
                eZdravieServer.Resources.Strings.Info_Section_Configuration,
                eZdravieServer.Resources.Strings.Info_Section_Certificates,
                eZdravieServer.Resources.Strings.Info_Section_DiscoveredServers,
                eZdravieServer.Resources.Strings.Info_Section_TalvatixServers
            });
            // Selects the health-check section. InfoForm_Shown reads this selection for the
            // overlay title of the first render.
            listSidebar.SelectedIndex = 0;

            // Version — first 3 segments (major.minor.build) of the file version.
            var fvi = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // A missing FileVersion becomes "?" so the split below always has input.
            var fvParts = (fvi.FileVersion ?? "?").Split('.');
            lblVersion.Text = fvParts.Length >= 3 ? (fvParts[0] + "." + fvParts[1] + "." + fvParts[2]) : (fvi.FileVersion ?? "?");

            // Env badge — PROD vs. preprod.
            bool isProd = SysTrayApp.cmdOptions.EnvironmentName.Equals("PROD", StringComparison.OrdinalIgnoreCase);
            // The comparison ignores case. Any name other than PROD, including an empty one, gets
            // the preprod badge and colour.
            lblEnv.Text = isProd
                ? eZdravieServer.Resources.Strings.Info_Env_Prod
                : eZdravieServer.Resources.Strings.Info_Env_Preprod;
            // The badge colour follows the same isProd test as the text.
            lblEnv.ForeColor = isProd ? Ui.UiTheme.BadgeProd : Ui.UiTheme.BadgePreprod;

            // Lays out the right-aligned header labels once now, because their positions are
            // computed in code rather than set in the designer.
            PanelHeader_Resize(panelHeader, EventArgs.Empty);

            // ezs:// URI scheme interception.
            htmlInfo.Navigating += htmlInfo_Navigating;

            // The firewall monitor may not exist. In that case no event is attached, and the
            // firewall rows are only refreshed by other re-renders.
            if (SysTrayApp.FirewallMonitor != null)
                SysTrayApp.FirewallMonitor.ResultChanged += OnFirewallResultChanged;

            // Attaches to the health-check monitor now, or starts polling until it appears.
            TrySubscribeOrSchedule();
        }

        /// <summary>
        /// Attaches OnHealthResultsChanged to the health-check monitor once the monitor exists.
        /// Until then, a 200 ms WinForms timer calls this method again on the UI thread. A
        /// successful call stops and disposes the timer and pulls any results the monitor already
        /// holds.
        /// </summary>
        private void TrySubscribeOrSchedule()
        {
            // Repeated calls after a successful subscription, including late timer ticks, do
            // nothing.
            if (_hcmSubscribed) return;
            // Read on every attempt, because the monitor is assigned on SysTrayApp after this form
            // may already exist.
            var monitor = SysTrayApp.HealthCheckMonitor;
            if (monitor != null)
            {
                // The handler stays attached until Dispose removes it.
                monitor.ResultsChanged += OnHealthResultsChanged;
                _hcmSubscribed = true;
                // Logs the number of cached results, or "null" when none have been posted yet.
                logger.Info("InfoForm: subscribed to HealthCheckMonitor.ResultsChanged; LastResults={0}",
                    monitor.LastResults == null ? "null" : monitor.LastResults.Count.ToString());
                // A timer exists only if an earlier call found the monitor missing.
                if (_hcmSubscribeTimer != null)
                {
                    _hcmSubscribeTimer.Stop();
                    _hcmSubscribeTimer.Dispose();
                    _hcmSubscribeTimer = null;
                }
                // If the monitor already has posted results (Run completed
                // before we subscribed), the event won't fire again — pull
                // the cached results now.
                if (monitor.LastResults != null) ReloadInfo();
                // Stops here so the polling setup below is not reached once subscribed.
                return;
            }
            // Creates the timer only once. Later ticks re-enter this method, find the timer
            // already set, and just retry the subscription.
            if (_hcmSubscribeTimer == null)
            {
                logger.Info("InfoForm: HealthCheckMonitor not yet wired, polling every 200ms");
                // A Forms timer ticks on the UI thread, so the subscription and ReloadInfo run
                // there. It keeps polling until the monitor appears or Dispose stops it.
                _hcmSubscribeTimer = new System.Windows.Forms.Timer { Interval = 200 };
                // Each tick retries the whole subscribe-or-wait decision.
                _hcmSubscribeTimer.Tick += (s, e) => TrySubscribeOrSchedule();
                // The first retry happens 200 ms from now.
                _hcmSubscribeTimer.Start();
            }
        }

        /// <summary>
        /// Removes this form's handlers from the long-lived SysTrayApp monitors, so events raised
        /// after closing do not call into a disposed form and the monitors stop referencing it.
        /// Each removal sits in its own try so one failure does not skip the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhook event handlers defensively.
                try { htmlInfo.Navigating -= htmlInfo_Navigating; } catch { }
                // The firewall monitor is read again here, because it may have been assigned or
                // cleared since the constructor ran.
                if (SysTrayApp.FirewallMonitor != null)
                {
                    // Removing a handler that was never added is harmless, so this runs whenever
                    // the monitor exists.
                    try { SysTrayApp.FirewallMonitor.ResultChanged -= OnFirewallResultChanged; }
                    catch { }
                }
                // Stops a polling timer that is still waiting for the health-check monitor.
                if (_hcmSubscribeTimer != null)
                {
                    try { _hcmSubscribeTimer.Stop(); _hcmSubscribeTimer.Dispose(); } catch { }
                    _hcmSubscribeTimer = null;
                }
                // Only removes the handler if TrySubscribeOrSchedule actually attached it.
                if (_hcmSubscribed && SysTrayApp.HealthCheckMonitor != null)
                {
                    try { SysTrayApp.HealthCheckMonitor.ResultsChanged -= OnHealthResultsChanged; }
                    catch { }
                }
                // components owns the context menus, the tooltip and the input dialog created with
                // it in InitializeComponent.
                if (components != null) components.Dispose();
            }
            // The base call disposes the child controls, including the WebBrowser.
            base.Dispose(disposing);
        }

        // Builds the full diagnostic protocol (preview and support bundle).
        private async Task<string> RefreshDataAsync(string prependHtml = "", string hproId = null, bool fastMode = false)
        {
            // Configuration
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            // Builds one self-contained HTML page: prependHtml at the top, then labelled rows for
            // versions, ports, firewall, user and OS, network, card and drivers, and finally
            // certificates, configuration and discovered servers. fastMode skips the card and
            // SmartCardManager calls and puts a marker in their place. The preview and Send Bundle
            // paths, and the worker's basic-info branch, use this page.
            List<string> settings = new List<string>();
            // Every appSettings key is listed, each rendered as "key</b> = value".
            foreach (string key in appSettings.AllKeys)
            {
                // The value is inserted without encoding.
                settings.Add(key + "</b> = " + appSettings[key]);
            }
            // I had to use linq to ensure that settings are sorted in display
            string configInfo = string.Join("<br>", settings.OrderBy(q => q));

            // Certificates
            string certInfo = string.Join("<br/>", ValdaTro.Utils.ListAllCertificates());

            // Asks the discovery service to query again. The list rendered at the end is whatever
            // DiscoveredMdServers holds at that moment, so answers to this query may only show on
            // a later build.
            SysTrayApp._bonjourService?.QueryMdServers();

            // A null log path shows as a red warning instead of an empty value.
            string logFile = SysTrayApp.getLogFilePath() ?? "<span class='warn'>nie je nakonfigurované</span>";

            // Smart card devices
            var devices = new List<string>();
            // Lists PnP devices of the device class GUID in the Condition. A WMI failure is only
            // logged at Debug level and leaves the list empty, which then reads "nenájdené".
            try
            {
                using ManagementObjectSearcher mos = new ManagementObjectSearcher(new SelectQuery("Win32_PnPEntity") { Condition = "ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'" });
                using ManagementObjectCollection found = mos.Get();
                // Each match adds "Caption (Status)".
                foreach (ManagementObject caption in found)
                {
                    // Missing properties format as empty text rather than throwing.
                    devices.Add(String.Format("{0} ({1})", caption["Caption"], caption["Status"]));
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Failed to query smart card devices via WMI");
            }
            // Devices are joined on one line, separated by commas.
            string devicesStr = devices.Count > 0 ? String.Join(", ", devices) : "nenájdené";

            // Drivers
            List<string> drivers = new List<string>();
            // Same class filter as above, applied to signed drivers. Unlike the device query,
            // failures here are shown in the page as exception text.
            try
            {
                using ManagementObjectSearcher mos = new ManagementObjectSearcher(new SelectQuery("Win32_PnPSignedDriver") { Condition = "ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'" });
                using ManagementObjectCollection found = mos.Get();
                // Each driver becomes "DeviceName (provider vVersion)".
                foreach (ManagementObject driver in found)
                {
                    // A failure on one driver adds its exception text and continues with the next.
                    try
                    {
                        // Keeps "?" when DriverProviderName is missing or null and ToString
                        // throws.
                        string driverProviderName = "?";
                        // This failure is only logged at Debug level; the row is still added with
                        // "?".
                        try { driverProviderName = driver["DriverProviderName"].ToString(); } catch (Exception ex) { logger.Debug(ex, "Failed to get DriverProviderName for device, using default value"); }
                        // The device name and version are inserted even when they are null.
                        drivers.Add(String.Format("{0} ({1} v{2})", driver["DeviceName"],
                           driverProviderName,
                           driver["DriverVersion"]));
                    }
                    catch (Exception ioe)
                    {
                        // The full exception text, stack trace included, goes into the page.
                        drivers.Add(ioe.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the whole query becomes a single list entry.
                drivers.Add(ex.ToString());
            }
            // Marker that replaces the values skipped in fast mode: SmartCardManager, the HPRO
            // card and the auto-PIN state.
            string fastModeStr = "[zrýchlený mód]";
            // Drivers are joined on one line, or shown as "nenájdené" when the list is empty.
            string driversStr = drivers.Count > 0 ? String.Join(", ", drivers) : "nenájdené";

            // Misc info
            string smartCardManager = fastMode ? fastModeStr :
              SysTrayApp.diagImpl.GetSmartCardInfo();
            // Version of the crypto controller component, shown in its own row.
            string ccVersion = ValdaTro.Utils.getCryptocontrollerVersion();
            // Defaults to "neznáme" if the elevation check throws.
            string osZmeny = "neznáme"; try { osZmeny = ValdaTro.Utils.IsProcessElevated() ? "áno" : "nie"; } catch { }
            // This check has no try, so an exception here fails the whole protocol build.
            string jeAdmin = ValdaTro.Utils.IsAdministrator() ? "áno" : "nie";
            // Shown as is, unlike the header badge, which only distinguishes PROD from other
            // names.
            string envName = SysTrayApp.cmdOptions.EnvironmentName;
            // Reports the OS bitness, not the bitness of this process.
            string bits = Environment.Is64BitOperatingSystem ? "64" : "32";
            // Reads the OS caption through WMI. Any failure leaves osName null.
            object osName = null; try { using var osSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"); using var osFound = osSearcher.Get(); osName = osFound.Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault(); } catch { }
            // A null caption becomes "neznáme".
            osName = osName != null ? osName.ToString() : "neznáme";

            // Combined with the WMI caption in the user row.
            OperatingSystem osInfo = Environment.OSVersion;

            // Health Pro card (in safe manner)
            string hproInfo = fastModeStr + "<br/>";
            // Without fast mode, the card read is timed. For example, the text "ID (42ms)" has the
            // elapsed time appended. When hproId is passed in, there is no card read and the time
            // shown is close to zero.
            if (!fastMode)
            {
                // The stopwatch covers the card read and the null check.
                Stopwatch sw = Stopwatch.StartNew();
                // Reads the card only when the caller did not supply an ID.
                if (hproId == null)
                    hproId = SysTrayApp.cryptoImpl.SafeGetHealthProfessionalIdentifier();
                // A null ID means the card is missing or not responding, and that is shown in red.
                hproInfo = hproId == null ? "<span class='warn'>karta nie je zasunutá alebo nekomunikuje</span>" : hproId;
                // Stops before the remote identity call, so the time reported is for the card read
                // alone.
                sw.Stop();
                // The elapsed milliseconds are appended in brackets after the ID or the warning.
                hproInfo = hproInfo + String.Format(" ({0}ms)", sw.ElapsedMilliseconds);

                // The return value is not used here. The next line reads the owner info
                // separately, and only when a card ID was found.
                if (hproId != null)
                    await SysTrayApp.GetIdentityAsync(hproId);
                // Returns null when no public owner data is available.
                string remoteLekarInfo = SysTrayApp.getRemoteLekarInfo();
                // A fixed Slovak note replaces the missing owner info.
                if (remoteLekarInfo == null)
                    remoteLekarInfo = "verejné údaje o vlastníkovi karty nezistené";
                // Separated from the ID by " ... " and ends with a line break, because the row
                // template adds none after hproInfo.
                hproInfo += " ... " + remoteLekarInfo + "<br/>";
            }

            // Reads the per-user Run entry named after this assembly. A missing key or value gives
            // "nie"; otherwise the stored command is shown.
            string autorun;
            // The key is opened read-only.
            using (var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
              @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false
            ))
                autorun = runKey?.GetValue(Assembly.GetExecutingAssembly().GetName().Name, "nie").ToString() ?? "nie";

            // Stays "nie" when unpinning is disabled, in which case the row below is also left
            // out.
            string autoUnpin = "nie";
            // Only then is the auto-PIN row added.
            if (SysTrayApp.enableUnpin)
            {
                // Fast mode does not query the crypto implementation.
                if (fastMode) { autoUnpin = "neznámy " + fastModeStr; }
                else
                {
                    // Only whether a PIN is known is reported; its value is never placed into the
                    // page.
                    object o = SysTrayApp.cryptoImpl.getKnownPin();
                    // A known PIN shows as "áno", otherwise "neznámy".
                    autoUnpin = (o == null) ? "neznámy" : "áno";
                }
            }

            // IP addresses
            List<string> ips = new List<string>();
            // The host name is the first entry, followed by its IPv4 addresses.
            ips.Add(Dns.GetHostName());
            // Resolves the local host name through DNS. A failure here is not caught and fails the
            // build.
            IPAddress[] allips = await Dns.GetHostAddressesAsync(Dns.GetHostName());
            // The list keeps the order returned by the resolver.
            foreach (var ip in allips)
            {
                // IPv6 addresses are skipped.
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    // Each IPv4 address is added as text.
                    ips.Add(ip.ToString());
                }
            }
            // Entries are joined with commas.
            string ipsStr = ips.Count > 0 ? String.Join(", ", ips) : "žiadne";
            
            // The public IP is fetched through the shared helper. A failure is written into the
            // row instead of aborting the page.
            try
            {
                // Needs outbound network access; if it fails, the catch below shows the exception
                // message.
                string externalIp = await Helpers.GetExternalIpAsync();
                // Appended to the same cell on its own line.
                ipsStr += "<br><b>Verejná IP</b>: " + externalIp;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, not the stack trace.
                ipsStr += "<br><b>Verejná IP</b>: chyba " + ex.Message;
            }

            // The protocol carries its own compact stylesheet.
            string html = "<html><head>"
                + "<style>html,body{font-family:\"Segoe UI\",\"Tahoma\",\"Arial\",sans-serif;font-size:10pt;line-height:1.55;color:#1F2328;background:#FFFFFF;}"
                + "code{font-family:\"Cascadia Mono\",\"Consolas\",\"Courier New\",monospace;font-size:9pt;background:#F4F6F4;padding:1px 5px;color:#2A3530;}"
                + ".warn{color:red;}</style>"
                + "</head><body>"
                + prependHtml
                + "<b>Čas protokolu:</b> " + DateTime.Now.ToString(new CultureInfo("sk-SK")) + "<br>"
                + "<b>Produkt:</b> " + this.AssemblyTitle + "<br>"
                + "<b>Verzia:</b> " + this.AssemblyVersion + "<br>"
                + "<b>Verzia NZIS CryptoControllera:</b> " + ccVersion + "<br>"
                + "<b>Prostredie:</b> " + envName + "<br/>"
                + "<b>GRPC:</b> " + System.Configuration.ConfigurationManager.AppSettings["serverPort"] + "<br>"
                + "<b>HTTP REST:</b> " + SysTrayApp.DefaultHttpPort + "<br>"
                + "<b>HTTPS REST:</b> " + BuildHttpsInfoHtml() + "<br>"
                + FirewallStatusRowHtml(SysTrayApp.FirewallMonitor?.LastResult)
                + "<b>Užívateľ:</b> " + Environment.UserName + "@" + Environment.MachineName + " / " + osName + " (" + osInfo + "), " + bits + "bit, .NET " + Environment.Version + "<br>"
                + "<b>IP adresy:</b> " + ipsStr + "<br>"
                + "<b>Je admin:</b> " + jeAdmin + "<br>"
                + "<b>Má povolené zmeny OS:</b> " + osZmeny + "<br>"
                + "<b>Log súbor:</b> " + logFile + "<br>"
                + "<b>Autoštart:</b> " + autorun + "<br>"
                + "<b>Diagnostika:</b> " + (TalvatixDiagManager.Instance.IsRegistered ? "registrovaná" : "neregistrovaná")
                + ", kľúč: <code>" + (TalvatixDiagManager.Instance.PublicKey ?? "N/A") + "</code><br>"
                + "<b>Talvatix Server:</b> " + GetTalvatixMdStatusHtml() + "<br>"
                + "<b>HPRO karta:</b> " + hproInfo
                + (SysTrayApp.enableUnpin ? "<b>Automatický PIN:</b> " + autoUnpin + "<br>" : "")
                + "<b>SmartCardManager:</b> " + eZdravieServer.Ui.WarnTextHighlighter.ToHtml(smartCardManager) + "<br>"
                + "<b>Zariadenia:</b> " + devicesStr + "<br>"
                + "<b>Ovládače:</b> " + driversStr + "<br><br/>"
                + "<b>Certifikáty:</b><br/><code>" + certInfo + "</code><br/><br/>"
                + "<b>Konfigurácia:</b><br/><code>" + configInfo + "</code><br/><br/>"
                + "<b>Talvatix Server servery v sieti:</b><br/>" + GetDiscoveredServersHtml()
                + "</body></html>";
            // Returns a complete document. Callers write it to a file, a dialog or the browser
            // without wrapping it.
            return html;
        }

        /// Build the HTTPS status snippet for the protokol.
        /// Line 1: status (bound / inactive). Then cert status and optional cert identity.
        private string BuildHttpsInfoHtml()
        {
            // The info object is disposed when the method returns. The snippet has a headline
            // (running, failed or unavailable), a certificate status item and, when a certificate
            // exists, its SAN hostnames.
            using (HttpsCertInfo info = CertificateStorage.GetHttpsCertInfo())
            {
                if (info.Status == HttpsCertStatus.NoServers)
                {
                    return "<span style='color:#b58900'>⚠ neaktívne — žiadny Talvatix server nie je prihlásený</span>"
                        + " &nbsp;·&nbsp; <a href=\"ezs://md-login\">Prihlásiť sa do Talvatix servera</a>";
                }

                // A port above zero means the HTTPS listener is advertised. A missing discovery
                // service gives 0.
                int httpsPort = SysTrayApp._bonjourService?.AdvertisedRestPortHttps ?? 0;
                // Last recorded bind failure, used only when no port is advertised.
                HttpsBindFailure lastFailure = SysTrayApp.LastHttpsBindFailure;
                // Filled by exactly one of the three branches below.
                string headline;
                // A running listener wins. For example, port 8443 plus a stored failure still
                // reads "beží na porte 8443".
                if (httpsPort > 0)
                {
                    // Listener is up and serving, regardless of a recorded bind failure.
                    headline = $"beží na porte {httpsPort}";
                }
                else if (lastFailure != null)
                {
                    // The failure detail is HTML-encoded; null becomes empty text.
                    string detailEsc = System.Net.WebUtility.HtmlEncode(lastFailure.Detail ?? "");
                    // The link text comes from a resource, encoded as well.
                    string fixPhrase = System.Net.WebUtility.HtmlEncode(Resources.Strings.Health_FixAction);
                    headline = "<span style='color:#dc322f'>✗ nedostupné — " + detailEsc + "</span>"
                        + " &nbsp;·&nbsp; <a href=\"ezs://fw-fix\">" + fixPhrase + "</a>";
                }
                else
                {
                    // No port and no recorded failure gives a plain "nedostupné".
                    headline = "nedostupné";
                }

                // Slovak text for each known certificate status.
                string certLine;
                // Statuses not listed here print their enum name.
                switch (info.Status)
                {
                    case HttpsCertStatus.Ready:                certLine = "platný"; break;
                    case HttpsCertStatus.Degraded:             certLine = "platný (s varovaniami)"; break;
                    case HttpsCertStatus.Expired:              certLine = "expirovaný"; break;
                    case HttpsCertStatus.Unloadable:           certLine = "nenačítateľný"; break;
                    case HttpsCertStatus.NoCert:               certLine = "chýba"; break;
                    case HttpsCertStatus.ListenerBindFailed:   certLine = "OK, ale listener zlyhal"; break;
                    default:                                   certLine = info.Status.ToString(); break;
                }

                // The headline comes first, then a list of certificate details.
                var sb = new System.Text.StringBuilder();
                sb.Append(headline);
                sb.Append("<ul style='margin:2px 0 0 20px'>");
                // The status item stays open so the optional detail can be appended.
                sb.Append("<li>Certifikát: " + certLine);
                // Adds an encoded detail in brackets only when there is one.
                if (!string.IsNullOrEmpty(info.Detail))
                    sb.Append(" (" + System.Net.WebUtility.HtmlEncode(info.Detail) + ")");
                sb.Append("</li>");

                // The SAN list is shown only when a certificate object was loaded.
                if (info.Certificate != null)
                {
                    // Validation is only used here to read the certificate's host names.
                    CertificateValidationResult vr = CertificateStorage.ValidateCertificate(info.Certificate);
                    // An empty host list adds no item.
                    if (vr.CertificateHostnames.Count > 0)
                    {
                        // Each host name is encoded before joining with commas.
                        string hostList = string.Join(", ",
                            vr.CertificateHostnames.Select(h => System.Net.WebUtility.HtmlEncode(h)));
                        // Shown as a separate list item.
                        sb.Append("<li>SAN hostnames: " + hostList + "</li>");
                    }
                }

                // Closes the list on every path past the early return.
                sb.Append("</ul>");
                // Returned HTML is inserted raw into a key/value row or the protocol.
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lists servers found by the discovery service, one bullet line each. Callers insert the
        /// result as raw HTML.
        /// </summary>
        private string GetDiscoveredServersHtml()
        {
            // A null discovery service behaves like an empty list.
            var servers = SysTrayApp._bonjourService?.DiscoveredMdServers;
            // Returns the "none found" text with its own line break, so callers need not add one.
            if (servers == null || servers.Count == 0) return "žiadne nájdené<br/>";

            // Lines are joined with no separator, because each already ends in <br/>.
            return string.Join("", servers.Select(s =>
            {
                // Name and URL are encoded. The discovery time is printed as HH:mm:ss without a
                // date.
                return $"&bull; {WebUtility.HtmlEncode(s.Name)} - {WebUtility.HtmlEncode(s.Url)} (od {s.DiscoveredAt:HH:mm:ss})<br/>";
            }));
        }

        // Show the MD login dialog.
        public void ShowMdLoginDialog(string mdUrl = null, bool pinningMode = false)
        {
            // The dialog is modal and disposed when it closes. The md-login link handler
            // re-renders only after that.
            using (var dlg = new MdLoginDialog(mdUrl, pinningMode))
            {
                // Owned by this form so it stays on top of it.
                dlg.ShowDialog(this);
            }
        }

        // Status string for the MD connection, with per-connection details.
        private static string GetTalvatixMdStatusHtml()
        {
            // Gray "nepripojené" with no connections. Otherwise an HTTPS state line and a list of
            // connections, where every name takes its colour from that single HTTPS state rather
            // than from the connection itself.
            var conns = TalvatixMdAuthManager.Instance.Connections;
            // An empty list returns before the certificate info is loaded.
            if (conns.Count == 0)
                return "<span style='color:gray'>nepripojené</span>";

            // The same certificate info source as BuildHttpsInfoHtml, disposed when done.
            using (HttpsCertInfo info = CertificateStorage.GetHttpsCertInfo())
            {
                // Green or red line, chosen once for all connections.
                string httpsLine;
                // IsServable decides the line colour and every name colour below.
                if (info.IsServable)
                    httpsLine = "<span style='color:green'>HTTPS OK</span>";
                else
                {
                    // Uses the info detail, or a fixed text when it is null, encoded.
                    string detail = System.Net.WebUtility.HtmlEncode(
                        info.Detail ?? "HTTPS nedostupné");
                    // The red line asks the user to disconnect and log in again, with the detail
                    // in small print.
                    httpsLine = "<span style='color:red'>HTTPS neplatné — odpojte primárny talvatix a prihláste sa znova</span> <small>" + detail + "</small>";
                }

                // Collects the HTTPS line and the connection list.
                var sb = new System.Text.StringBuilder();
                sb.Append(httpsLine);
                sb.Append("<ul style='margin:4px 0 0 16px;padding:0'>");
                // One list item per connection, in the manager's order.
                foreach (var conn in conns)
                {
                    // The connection name is encoded.
                    string safeName = System.Net.WebUtility.HtmlEncode(conn.Name);
                    // Any mode other than Pinned is labelled "issued".
                    string mode = conn.Mode == MdMode.Pinned ? "pinned" : "issued";
                    string color = info.IsServable ? "green" : "red";
                    string tail = mode;
                    // Only pinned connections with a stored fingerprint show it.
                    if (conn.Mode == MdMode.Pinned
                        && !string.IsNullOrEmpty(conn.PinnedCertFingerprint))
                    {
                        // The fingerprint is shortened for display only.
                        string fp = conn.PinnedCertFingerprint;
                        // A value longer than 23 characters is cut to its first 23 plus "…"; a
                        // shorter one is kept whole.
                        string trimmed = fp.Length > 23 ? fp.Substring(0, 23) + "…" : fp;
                        // The mode and the shortened fingerprint are shown together, the
                        // fingerprint encoded.
                        tail = mode + ", " + System.Net.WebUtility.HtmlEncode(trimmed);
                    }
                    // The name's colour follows the HTTPS state computed above.
                    sb.Append("<li><span style='color:" + color + "'>" + safeName + "</span>"
                        + " <small>(" + tail + ")</small></li>");
                }

                // Closes the connection list.
                sb.Append("</ul>");
                return sb.ToString();
            }
        }

        #region Assembly Attribute Accessors

        /// <summary>
        /// Title attribute of the running assembly, or the file name when the attribute is missing
        /// or empty.
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                // Reads only attributes declared on the assembly itself (inherit is false).
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // With no attribute, control falls through to the file name.
                if (attributes.Length > 0)
                {
                    // Only the first attribute is used.
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // An empty title also falls back to the file name.
                    if (titleAttribute.Title != "")
                    {
                        // The non-empty title is returned as declared.
                        return titleAttribute.Title;
                    }
                }
                // CodeBase is a file URI, but the last segment still gives the name. For example,
                // ".../eZdravieServer.exe" gives "eZdravieServer".
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        /// <summary>
        /// The full four-part assembly version. The header label instead uses the first three parts
        /// of the file version.
        /// </summary>
        public string AssemblyVersion
        {
            // Returns the assembly version as "major.minor.build.revision".
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// This and the next three accessors return an empty string when the attribute is absent.
        /// </summary>
        public string AssemblyDescription
        {
            get
            {
                // Same lookup as the title accessor, for the description attribute.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                // No description attribute gives an empty string.
                if (attributes.Length == 0)
                {
                    return "";
                }
                // The first attribute's text is returned as declared.
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        /// <summary>
        /// Product attribute, or an empty string.
        /// </summary>
        public string AssemblyProduct
        {
            get
            {
                // Same lookup, for the product attribute.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // No product attribute gives an empty string.
                if (attributes.Length == 0)
                {
                    return "";
                }
                // The first attribute's text is returned.
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                // The first attribute's text is returned.
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        /// <summary>
        /// Company attribute, or an empty string.
        /// </summary>
        public string AssemblyCompany
        {
            get
            {
                // Same lookup, for the company attribute.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                // No company attribute gives an empty string.
                if (attributes.Length == 0)
                {
                    return "";
                }
                // The first attribute's text is returned.
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
        #endregion

        /// <summary>
        /// Closes the form, which runs Dispose and removes the monitor handlers.
        /// </summary>
        private void btClose_Click(object sender, EventArgs e) { this.Close(); }

        /// <summary>
        /// Prompts for the update server URL. An empty setting is shown as a suggestion prefixed
        /// with "?". Cancelling, or confirming any text that still starts with "?", leaves the
        /// setting unchanged.
        /// </summary>
        private void _askForUpdateServer()
        {
            // Reads the current setting so it can pre-fill the prompt.
            string current = SysTrayApp.GetUpdateServer();
            // The leading "?" marks the pre-filled text as a suggestion, which the check below
            // refuses to save.
            if (current.Length == 0) current = "? https://updates.example/ezs-dev/update.json";
            // The prompt label says "0" turns updates off. The entered text is passed on
            // unchanged.
            var update_url = Prompt.ShowDialog("URL aktualizácie (0 - vypne)", "Aktualizácia", current);
            // A null result means the prompt was cancelled.
            if (update_url == null || update_url.StartsWith("?"))
                return;
            // Saves the entered URL, or "0", as typed.
            SysTrayApp.SetUpdateServer(update_url);
        }

        /// <summary>
        /// Ctrl+Shift+click opens the update server prompt. A plain click asks for an RČ and either
        /// starts a lookup or clears back to the current section.
        /// </summary>
        private void btPacient_Click(object sender, EventArgs e)
        {
            // CTRL-SHIFT + BUTTON is advanced configuration shortcut
            bool alt = System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Control)
                    && System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Shift);
            // Both modifiers are required; Ctrl or Shift alone falls through to the RČ prompt.
            if (alt)
            {
                // Only the update server prompt is shown, and it returns.
                _askForUpdateServer();
                // Skips the RČ prompt.
                return;
            }
            // Pre-filled with the previous RČ or the constructor argument. Null means the prompt
            // was cancelled.
            var ezRc_input = Prompt.ShowDialog("RČ pacienta:", "eZdravie Pacient", _ezRc);
            // Cancelling keeps the previous _ezRc.
            if (ezRc_input == null)
                return;
            // The typed text also becomes the worker's mode. Typing one of the special mode
            // strings would select that branch instead of an RČ lookup.
            _ezRc = ezRc_input;
            // Non-empty text starts a lookup. Empty text clears the mode, and the page is
            // re-rendered.
            if (_ezRc != null && _ezRc.Length > 0)
            {
                // A busy worker makes the click do nothing visible. The new RČ is still stored.
                if (!backgroundWorker.IsBusy)
                {
                    // Disabled until RunWorkerCompleted enables it again.
                    btnPatient.Enabled = false;
                    // The placeholder stays until the worker's result replaces it.
                    SetHtmlResult("<h3>získavam údaje o pacientovi " + _ezRc + ", môže to chvíľu trvať...</h3>");
                    // The argument is only read in the basic-info branch, so it does not affect an
                    // RČ lookup.
                    backgroundWorker.RunWorkerAsync(true);
                }
            } else
            {
                // Re-renders the selected section, replacing any earlier patient page.
                ReloadInfo(); // reload info + clear
            }
        }

        /// <summary>
        /// Reads the JRUZ ID from the patient's eID card on the UI context, stores it, switches the
        /// worker into "sumarEid" mode and starts it. The worker then builds the summary page.
        /// </summary>
        private async void menuEidSumar_Click(object sender, EventArgs e)
        {
            // Ignored while another worker run is in progress.
            if (backgroundWorker.IsBusy) return;

            // The outer catch covers failures outside the card read, such as starting the worker.
            try
            {
                // Status text shown while the card is being read.
                SetHtmlResult("<h3>čítam údaje z eID karty pacienta pre pacientsky sumár...</h3>");
                // Disabled here; the finally block decides when it comes back.
                btnPatient.Enabled = false;

                // Read JRUZ ID directly from eID card
                ValdaTro.DataPacientaResponse patientResult;
                // Card read failures show their own message and stop here.
                try
                {
                    // Awaited without blocking the UI thread; the handler resumes on it.
                    patientResult = await SysTrayApp.cryptoImpl.GetPatientData(new ValdaTro.Empty(), null);
                    // A card that returns no JRUZ ID stops the flow before any remote call.
                    if (string.IsNullOrEmpty(patientResult.IdJruz))
                    {
                        // The user sees the reason in red on the page.
                        SetHtmlResult("<h3 style='color: red;'>Nepodarilo sa získať JRUZ ID pacienta z eID karty</h3>");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Logged as a warning, because a missing or unreadable card is an expected
                    // case.
                    logger.Warn(ex, "Nepodarilo sa prečítať údaje z eID karty pre sumár");
                    SetHtmlResult("<h3 style='color: red;'>Nepodarilo sa prečítať údaje z eID karty pacienta</h3><p>" + ex.Message + "</p>");
                    return;
                }

                // Read by the worker's summary branch.
                _patientJruzId = patientResult.IdJruz;
                // Used for the summary data and the output folder name.
                _patientRc = patientResult.Rc;
                // Selects the summary branch in the worker.
                _ezRc = "sumarEid"; // Signal to background worker

                // Placeholder until the worker result arrives.
                SetHtmlResult("<h3>načítavam pacientsky sumár z NCZI...</h3>");
                // The argument is unused in the summary branch.
                backgroundWorker.RunWorkerAsync(true);
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged and shown in red.
                logger.Error(ex, "Chyba v menuEidSumar_Click");
                SetHtmlResult("<h3 style='color: red;'>Chyba: " + ex.Message + "</h3>");
            }
            finally
            {
                // Enables the button again only when no worker run started. A started run enables
                // it in RunWorkerCompleted instead.
                if (!backgroundWorker.IsBusy && !btnPatient.IsDisposed) btnPatient.Enabled = true;
            }
        }

        /// <summary>
        /// Sets "z eID" mode and starts the worker, which reads the patient card and the insurer
        /// itself. Clicks while the worker is busy are ignored.
        /// </summary>
        private void menuEidZistitUdaje_Click(object sender, EventArgs e)
        {
            // Nothing happens while the worker is busy.
            if (!backgroundWorker.IsBusy)
            {
                // Selects the eID branch in the worker.
                _ezRc = "z eID";
                // Enabled again by RunWorkerCompleted.
                btnPatient.Enabled = false;
                // Placeholder until the worker finishes.
                SetHtmlResult("<h3>získavam údaje z eID karty pacienta, môže to chvíľu trvať...</h3>");
                // The argument is unused in this branch.
                backgroundWorker.RunWorkerAsync(true);
            }
        }

        /// <summary>
        /// Reads the RČ and JRUZ ID from the eID card, opens SuhlasForm, and starts the consent
        /// write when the user confirms at least one access type. Any other outcome runs a
        /// basic-info reload without tests.
        /// </summary>
        private async void menuEidSuhlasPatient_Click(object sender, EventArgs e)
        {
            // Ignored while another worker run is in progress.
            if (backgroundWorker.IsBusy) return;

            // The outer catch covers the dialog and the worker start.
            try
            {
                // Status text shown while the card is read.
                SetHtmlResult("<h3>čítam údaje z eID karty pacienta...</h3>");
                // The finally block enables it again.
                btnPatient.Enabled = false;

                // Read actual RC and JRUZ ID from eID card
                string patientRc = null;
                // Both IDs stay null if the card read fails, but that path returns before using
                // them.
                string patientJruzId = null;

                // Card read failures show their own message and stop the flow.
                try
                {
                    // Awaited on the UI context, so the handler resumes on the UI thread before
                    // showing the dialog.
                    var patientResult = await SysTrayApp.cryptoImpl.GetPatientData(new ValdaTro.Empty(), null);
                    // Values are passed on as read, even if empty.
                    patientRc = patientResult.Rc;
                    patientJruzId = patientResult.IdJruz;
                }
                catch (Exception ex)
                {
                    // Logged as a warning and shown to the user.
                    logger.Warn(ex, "Nepodarilo sa prečítať údaje z eID karty");
                    SetHtmlResult("<h3 style='color: red;'>Nepodarilo sa prečítať údaje z eID karty pacienta</h3><p>" + ex.Message + "</p>");
                    return;
                }

                // The form is modal and disposed after use.
                using (var suhlasForm = new SuhlasForm(patientRc, patientJruzId))
                {
                    // Blocks until the user closes the consent form.
                    var dialogResult = suhlasForm.ShowDialog(this);
                    // Needs OK and a non-empty selection. OK with nothing selected goes to the
                    // cancel path.
                    if (dialogResult == DialogResult.OK && suhlasForm.SelectedPristupy.Count > 0)
                    {
                        // The worker writes one access element per entry.
                        _suhlasTypy = suhlasForm.SelectedPristupy;
                        // The patient the consent is written for.
                        _patientJruzId = patientJruzId;
                        // Selects the consent branch in the worker.
                        _ezRc = "zapisSuhlas"; // Signal to background worker
                        SetHtmlResult("<h3>zapisujem súhlas pacienta...</h3>");
                        // The argument is unused in the consent branch.
                        backgroundWorker.RunWorkerAsync(true);
                    }
                    else
                    {
                        // User cancelled - reload normal info
                        _ezRc = null;
                        // Clearing the mode selects the basic-info branch, and that branch
                        // replaces the page with the full protocol.
                        SetHtmlResult(loadingBasicData);
                        // False skips RunTestsAsync, so only RefreshDataAsync runs.
                        backgroundWorker.RunWorkerAsync(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged and shown in red.
                logger.Error(ex, "Chyba v menuEidSuhlasPatient_Click");
                SetHtmlResult("<h3 style='color: red;'>Chyba: " + ex.Message + "</h3>");
            }
            finally
            {
                // Enabled again on every exit, including after a worker run has started.
                if (!btnPatient.IsDisposed) btnPatient.Enabled = true;
            }
        }

        #region Reload Info Methods

        /// <summary>
        /// Re-render the active section. Public entry point for callers outside the form.
        /// </summary>
        public void ReloadInfo()
        {
            // Calls after the form is disposed are ignored.
            if (this.IsDisposed) return;
            // Monitor events and task continuations may arrive on other threads, so the call is
            // posted back to the UI thread.
            if (this.InvokeRequired)
            {
                // Posted asynchronously; the caller does not wait for the render.
                this.BeginInvoke(new Action(ReloadInfo));
                // The reposted call does the actual work.
                return;
            }
            // The task is discarded; RenderCurrentSectionAsync catches its own errors and writes
            // an error page.
            _ = RenderCurrentSectionAsync();
        }

        private void SetHtmlResult(string html = null)
        {
            // A disposed form is left alone.
            if (this.IsDisposed) return;
            // Resets the browser to a blank page first. A null argument leaves just that blank
            // page.
            htmlInfo.Navigate("about:blank");
            if (html != null)
            {
                // The document is cleared when one exists, before new content is assigned.
                if (htmlInfo.Document != null)
                    htmlInfo.Document.Write(string.Empty);
                // Assigning DocumentText loads the new HTML; the load finishes asynchronously
                // inside the control.
                htmlInfo.DocumentText = html;
            }
        }

        #endregion

        /// <summary>
        /// Re-renders whichever section is selected, not only the ones showing firewall state.
        /// </summary>
        private void OnFirewallResultChanged(object sender, GalsaNia.Firewall.TransitionEventArgs e)
        {
            // Re-render so the Firewall row reflects the new state.
            ReloadInfo();
        }

        /// <summary>
        /// Health results only redraw the page while the health-check section is selected; other
        /// sections are left alone.
        /// </summary>
        private void OnHealthResultsChanged(object sender, EventArgs e)
        {
            // Index 0 is the health-check section in the fixed sidebar order.
            if (_currentSidebarIdx == 0)
                ReloadInfo();
        }

        private async void RunFirewallFix()
        {
            // Stops a second run while the first is still awaiting.
            if (_fwFixRunning) return;
            // Without a firewall monitor there is nothing to fix.
            var monitor = SysTrayApp.FirewallMonitor;
            // Returns before the flag or the cursor change.
            if (monitor == null) return;

            // Cleared in the finally block on every path.
            _fwFixRunning = true;
            // The wait cursor stays on for the whole fix, including the listener restart.
            this.UseWaitCursor = true;

            // Any exception is reported in a message box and does not escape the async void
            // method.
            try
            {
                // May raise a UAC prompt, so it can take as long as the user does.
                GalsaNia.Firewall.SetupOutcome result = await monitor.ApplyFixAsync(CancellationToken.None);
                // A declined UAC prompt gets a warning only; the finally block still re-renders.
                if (result.UserCancelledUac)
                {
                    // A disposed form shows no message box.
                    if (!IsDisposed)
                        MessageBox.Show(this, eZdravieServer.Resources.Strings.FwFix_UacCancelled,
                            eZdravieServer.Resources.Strings.FwFix_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The listener restart and the refresh are skipped.
                    return;
                }
                // Any reason other than Ok is shown with the reason value in the message.
                if (result.Reason != GalsaNia.Firewall.SetupReason.Ok)
                {
                    // Shows the reason formatted into the failure text.
                    if (!IsDisposed)
                        MessageBox.Show(this, string.Format(eZdravieServer.Resources.Strings.FwFix_Failed_Format, result.Reason),
                            eZdravieServer.Resources.Strings.FwFix_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Does not restart the listener after a failed fix.
                    return;
                }

                // Restart the HTTPS listener, refresh the firewall state and offer
                // an app restart if the HTTP REST listener is not running.
                await Task.Run(() => SysTrayApp.RestartHttpsListener());
                // Refreshes the firewall state after the listener restart, so the page shows the
                // result of both.
                await monitor.RefreshAsync(CancellationToken.None);
                // The HTTP REST port is tested through SysTrayApp with the argument 200. A form
                // closed in the meantime skips the question.
                if (!IsDisposed && !SysTrayApp.IsLocalPortListening(SysTrayApp.DefaultHttpPort, 200))
                {
                    // HTTP REST listener down → offer restart so the rest-server picks up the new firewall state.
                    DialogResult restart = MessageBox.Show(this,
                        string.Format(eZdravieServer.Resources.Strings.FwFix_RestartPrompt, SysTrayApp.DefaultHttpPort),
                        eZdravieServer.Resources.Strings.FwFix_Title,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Only an explicit Yes restarts the whole application.
                    if (restart == DialogResult.Yes)
                        Application.Restart();
                }
            }
            catch (Exception ex)
            {
                // Logged with the stack trace, then shown in short form.
                logger.Error(ex, "fw-fix action failed");
                // A disposed form shows no message box.
                if (!IsDisposed)
                    MessageBox.Show(this, string.Format(eZdravieServer.Resources.Strings.FwFix_Failed_Format, ex.Message),
                        eZdravieServer.Resources.Strings.FwFix_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Allows the next fix.
                _fwFixRunning = false;
                // The cursor is restored only on a live form.
                if (!IsDisposed)
                    this.UseWaitCursor = false;
                // Re-renders so the firewall and HTTPS rows reflect the new state.
                if (!IsDisposed) ReloadInfo();
            }
        }

        private void htmlInfo_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // ezs://firewall-diag — open the firewall diagnostic dialog.
            // ezs://fw-fix        — run firewall fix + ensure HTTPS bound.
            if (e.Url == null) return;
            // Schemes other than ezs continue with normal navigation.
            if (!e.Url.Scheme.Equals("ezs", StringComparison.OrdinalIgnoreCase)) return;
            // Cancelled before dispatch, so even an unknown host does not navigate.
            e.Cancel = true;

            // Host names are compared without regard to case.
            if (e.Url.Host.Equals("firewall-diag", StringComparison.OrdinalIgnoreCase))
            {
                // Without a monitor, the link does nothing.
                var monitor = SysTrayApp.FirewallMonitor;
                if (monitor != null)
                {
                    // Reuses an open diagnostic dialog if there is one.
                    GalsaNia.FirewallDiagDialog.ShowOrActivate(this, monitor);
                }
                // Each branch returns so only one action runs.
                return;
            }
            // Disconnects one MD connection after a confirmation.
            if (e.Url.Host.Equals("md-logout", StringComparison.OrdinalIgnoreCase))
            {
                // Parse id from query string: "ezs://md-logout?id=<guid>".
                string query = e.Url.Query ?? "";
                // ParseQueryString undoes the UrlEncode applied when the link was built in
                // RenderTalvatixServersSection.
                string idParam = System.Web.HttpUtility.ParseQueryString(query)["id"];
                // A link without an id does nothing, but navigation stays cancelled.
                if (!string.IsNullOrEmpty(idParam))
                {
                    // The confirmation shows the connection name, or the raw id if it is no longer
                    // listed.
                    var label = TalvatixMdAuthManager.Instance.Connections
                        .FirstOrDefault(c => c.Id == idParam)?.Name ?? idParam;
                    // Defaults to No, so pressing Enter does not disconnect.
                    var r = MessageBox.Show(this,
                        "Naozaj chcete odpojiť " + label + "? Po odpojení nebude môcť pristupovať k eZdravieServeru.",
                        "Odpojiť Talvatix server",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    // Only Yes starts the logout.
                    if (r == DialogResult.Yes)
                    {
                        // The continuation runs on the thread pool, so the reload is posted to the
                        // UI thread with BeginInvoke.
                        TalvatixMdAuthManager.Instance.LogoutAsync(idParam).ContinueWith(t =>
                        {
                            // A failed logout is only logged; the page still reloads.
                            if (t.IsFaulted)
                                logger.Error(t.Exception, "MD logout failed");
                            // No reload is posted for a form that has closed.
                            if (!IsDisposed) BeginInvoke(new Action(() => ReloadInfo()));
                        }, TaskScheduler.Default);
                    }
                }
                // The id branch ends here whatever the outcome.
                return;
            }
            // Starts the firewall fix without awaiting it.
            if (e.Url.Host.Equals("fw-fix", StringComparison.OrdinalIgnoreCase))
            {
                // Runs as async void; its own guard blocks a second start.
                RunFirewallFix();
                return;
            }
            // Opens the login dialog, then refreshes.
            if (e.Url.Host.Equals("md-login", StringComparison.OrdinalIgnoreCase))
            {
                // Modal; the reload below waits until it closes.
                ShowMdLoginDialog();
                // Re-renders so a new connection shows up at once.
                if (!IsDisposed) ReloadInfo();
                return;
            }
            // Disconnects every MD connection after a confirmation.
            if (e.Url.Host.Equals("md-logout-all", StringComparison.OrdinalIgnoreCase))
            {
                // Defaults to No.
                var r = MessageBox.Show(this,
                    "Naozaj chcete odpojiť všetky Talvatix servery?",
                    "Odpojiť všetky", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                // Only Yes starts the logout.
                if (r == DialogResult.Yes)
                {
                    // Same continuation pattern as the single logout, posting the reload back to
                    // the UI thread.
                    TalvatixMdAuthManager.Instance.LogoutAllAsync().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            logger.Error(t.Exception, "MD logout-all failed");
                        // No reload is posted for a form that has closed.
                        if (!IsDisposed) BeginInvoke(new Action(() => ReloadInfo()));
                    }, TaskScheduler.Default);
                }
                // Ends the last known host branch.
                return;
            }
        }

        // Format a single DiagnosticsResult into the "Firewall: ..." row used in the protocol.
        // Clickable details for all degraded state.
        private static string FirewallStatusRowHtml(ValdaTro.Firewall.DiagnosticsResult r)
        {
            // The shared formatter turns the diagnostics result into a text and a severity, so the
            // row matches other firewall displays.
            var d = eZdravieServer.Ui.FirewallStatusFormatter.Format(r);
            // Colour chosen from the severity.
            string color = SeverityCssColor(d.Severity);
            // Glyph chosen from the severity.
            string glyph = SeverityGlyph(d.Severity);
            // The formatter's text is encoded before it goes into the link.
            string safe = WebUtility.HtmlEncode(d.Text);
            return "<b>Firewall:</b> <a href=\"ezs://firewall-diag\" style=\"color:" + color
                + "\">" + glyph + " " + safe + "</a><br>";
        }

        /// <summary>
        /// Maps a severity to a CSS colour; any value not listed is gray.
        /// </summary>
        private static string SeverityCssColor(HealthCheck.HealthCheckSeverity s)
        {
            switch (s)
            {
                case HealthCheck.HealthCheckSeverity.Ok:   return "#1F883D";
                case HealthCheck.HealthCheckSeverity.Info: return "#0969DA";
                case HealthCheck.HealthCheckSeverity.Warn: return "#9A6700";
                case HealthCheck.HealthCheckSeverity.Error:return "#CF222E";
                default: return "#57606A";
            }
        }

        /// <summary>
        /// Maps a severity to a glyph. Ok and Info share the dot and differ only by colour; unknown
        /// values show a dash.
        /// </summary>
        private static string SeverityGlyph(HealthCheck.HealthCheckSeverity s)
        {
            switch (s)
            {
                case HealthCheck.HealthCheckSeverity.Ok:   return "●";
                case HealthCheck.HealthCheckSeverity.Info: return "●";
                case HealthCheck.HealthCheckSeverity.Warn: return "⚠";
                case HealthCheck.HealthCheckSeverity.Error:return "✕";
                default: return "—";
            }
        }

        #region Background Worker

        /// <summary>
        /// Runs on a pool thread and blocks it until the async work ends. Any exception is logged
        /// and rethrown so RunWorkerCompleted receives it in e.Error.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Errors are logged here before the worker reports them.
            try
            {
                // GetResult rethrows the original exception rather than an AggregateException, so
                // e.Error carries the real message.
                backgroundWorker_DoWorkAsync(e).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Logs before the rethrow hands the error to RunWorkerCompleted.
                logger.Error(ex, "Error in backgroundWorker_DoWork");
                throw; // RunWorkerCompleted ukáže chybu v e.Error
            }
        }

        /// <summary>
        /// Chooses a branch from _ezRc: eID data, consent write, summary, RČ lookup, or basic info
        /// when it is empty. The chosen branch's HTML goes into e.Result. Patient-branch failures
        /// become an error table instead of an exception, so only basic-info failures reach
        /// e.Error.
        /// </summary>
        private async Task backgroundWorker_DoWorkAsync(DoWorkEventArgs e)
        {
            // Background thread
            string prependHtml = "";
            // Any non-empty value takes the patient path; the inner checks below pick the branch.
            if (_ezRc != null && _ezRc.Length > 0)
            {
                // načítaj detailné údaje o konkrétnom RČ - z interneta
                try
                {
                    // The signing identity is fetched once and reused by every patient branch.
                    Identity myIdentity = await SysTrayApp.GetIdentityAsync();

                    // eID branch: reads the patient card and asks the insurer service for the JRUZ
                    // ID it returns.
                    if (_ezRc == "z eID")
                    {
                        // Načítaj údaje priamo z eID karty pacienta
                        var patientResult = await SysTrayApp.cryptoImpl.GetPatientData(new ValdaTro.Empty(), null);
                        // The insurer is looked up by the JRUZ ID read from the card.
                        string zp = await SysTrayApp.exchangeImpl._DajZP_PrZS_GW_v2(myIdentity, patientResult.IdJruz);
                        // The card values go into the table unencoded.
                        prependHtml = @"
                            <h3>Údaje z eID karty pacienta</h3>
                            <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                                <tr><td><b>JRUZ ID</b></td><td>" + patientResult.IdJruz + @"</td></tr>
                                <tr><td><b>Rodné číslo</b></td><td>" + patientResult.Rc + @"</td></tr>
                                <tr><td><b>PČO</b></td><td>" + patientResult.Pco + @"</td></tr>
                                <tr><td><b>BIFO</b></td><td>" + patientResult.IdMeaningless + @"</td></tr>
                                <tr><td><b>Zdravotná poisťovňa</b></td><td>" + zp + @"</td></tr>
                            </table>
                            <p style='font-size: 11px; color: #666;'>Údaje prečítané z eID karty pacienta + ZP z NCZI</p>";
                    }
                    else if (_ezRc == "zapisSuhlas")
                    {
                        // Zapis suhlasu pacienta
                        var schvalTypy = new System.Text.StringBuilder();
                        // The consent request is built as XML text. The bracketed tokens and fixed
                        // values are sent exactly as written here.
                        schvalTypy.Append("<ZapisSuhlasu xmlns=\"http://eHealth.gov.sk/SpravaSuhlasov/v1\">");
                        // Fixed sensitivity value, sent as written.
                        schvalTypy.Append("<Citlivost>5</Citlivost>");
                        // Bracketed token passed through literally in the content.
                        schvalTypy.Append("<PlatnyOd>[[NOW!]]</PlatnyOd>");
                        // Fixed note text included in every consent.
                        schvalTypy.Append("<Poznamka>Súhlas udelený cez eZdravieServer</Poznamka>");
                        // Always sent as false from this path.
                        schvalTypy.Append("<PodpisanaDohoda>false</PodpisanaDohoda>");
                        // Fixed consent type value.
                        schvalTypy.Append("<TypSuhlasu>O</TypSuhlasu>");
                        // One PovolenyPristup element per selected type, in the order SuhlasForm
                        // returned them.
                        foreach (string ts in _suhlasTypy)
                        {
                            // Each type code is inserted into the XML as is.
                            schvalTypy.Append("<PovolenyPristup><TypStrankyEZK>" + ts + "</TypStrankyEZK></PovolenyPristup>");
                        }
                        // Another literal token, left unchanged.
                        schvalTypy.Append("<SeidPacienta>[[ESID]]</SeidPacienta>");
                        schvalTypy.Append("<Subjekt>");
                        // Token for the subject ID, also left unchanged.
                        schvalTypy.Append("<SeidSubjektu>[[IDZPr]]</SeidSubjektu>");
                        // Fixed OID string, sent as written.
                        schvalTypy.Append("<TypOidSubjektu>1.3.158.00165387.100.40.90</TypOidSubjektu>");
                        // Closes the subject element.
                        schvalTypy.Append("</Subjekt>");
                        // Closes the root element.
                        schvalTypy.Append("</ZapisSuhlasu>");

                        // Each request gets a new random GUID as its message ID, so a resend
                        // counts as a new message.
                        var schvalResult = await SysTrayApp.exchangeImpl.Send(new SendRequest
                        {
                            Identity = myIdentity,
                            IdPatient = _patientJruzId,
                            Content = schvalTypy.ToString(),
                            Service = "ZapisSuhlasOsobyPrePZS",
                            IdMsg = System.Guid.NewGuid().ToString("D")
                        }, null);

                        // An empty Code means success. Anything else is shown as an error with the
                        // returned content.
                        if (string.IsNullOrEmpty(schvalResult.Code))
                        {
                            // The success table shows the number of access types and their
                            // comma-joined codes.
                            prependHtml = string.Format(@"
                                <h3 style='color: green;'>Súhlas pacienta bol úspešne zapísaný</h3>
                                <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                                    <tr><td><b>Počet typov prístupov</b></td><td>{0}</td></tr>
                                    <tr><td><b>Typy prístupov</b></td><td>{1}</td></tr>
                                </table>
                                <p style='font-size: 11px; color: #666;'>Súhlas bol zapísaný do eZdravia</p>", _suhlasTypy.Count, string.Join(", ", _suhlasTypy));
                        }
                        else
                        {
                            // The error table shows the returned code and content.
                            prependHtml = @"
                                <h3 style='color: red;'>Chyba pri zapisovaní súhlasu</h3>
                                <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                                    <tr><td><b>Kód chyby</b></td><td>" + schvalResult.Code + @"</td></tr>
                                    <tr><td><b>Popis</b></td><td>" + schvalResult.Content + @"</td></tr>
                                </table>";
                        }
                    }
                    else if (_ezRc == "sumarEid" || _ezRc == "sumarRc")
                    {
                        // === PACIENTSKY SUMÁR ===
                        // JRUZ ID already set by the click handler; the summary fills the whole page.
                        prependHtml = await LoadPatientSummaryAsync(myIdentity, _patientJruzId);
                    }
                    else
                    {
                        // Overenie pacienta v eZdravie
                        ValdaTro.ResultResponse result = await SysTrayApp.exchangeImpl.getJruzId(new JruzRequest
                        {
                            Identity = myIdentity,
                            Search = _ezRc,
                            SearchType = JruzRequest.Types.JruzCodeType.RodneCislo
                        }, null);
                        // A non-empty Code means the lookup failed. On success, Content holds the
                        // JRUZ ID.
                        if (result.Code != "")
                        {
                            prependHtml = @"
                                <h3 style='color: red;'>Chyba pri vyhľadávaní pacienta</h3>
                                <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                                    <tr><td><b>Zadané RČ</b></td><td>" + _ezRc + @"</td></tr>
                                    <tr><td><b>Kód chyby</b></td><td>" + result.Code + @"</td></tr>
                                    <tr><td><b>Popis</b></td><td>" + result.Content + @"</td></tr>
                                </table>";
                        }
                        else
                        {
                            // Extract values from result for local use
                            string jruzId = result.Content;

                            // Call the 2 _implementation functions
                            string rcOverenie = await SysTrayApp.exchangeImpl._DajRodneCisloPrZS_GW_v2(myIdentity, jruzId);
                            // The insurer is fetched for the same JRUZ ID as the RČ check.
                            string zp = await SysTrayApp.exchangeImpl._DajZP_PrZS_GW_v2(myIdentity, jruzId);

                            // Normalize RČ for comparison
                            string normalizedOverenie = rcOverenie?.Replace("/", "").Replace(" ", "").Trim() ?? "";
                            // Both RČ values drop slashes and spaces before comparing.
                            string normalizedZadane = _ezRc?.Replace("/", "").Replace(" ", "").Trim() ?? "";
                            // For example, "850101/1234" typed and "8501011234" returned both give
                            // "8501011234", so the row shows ✓; any difference shows ⚠.
                            string rcMatch = (normalizedOverenie == normalizedZadane) ? "✓" : "⚠";

                            // Store JRUZ for later use with "Načítať sumár" button
                            _patientJruzId = jruzId;
                            // Stores the typed RČ with the JRUZ ID for a later summary.
                            _patientRc = _ezRc;

                            // The button calls window.external.LoadSumar, which reaches the
                            // constructor's scripting object and through it LoadSumarForPatient
                            // with this JRUZ ID.
                            prependHtml = @"
                                <h3>Údaje o pacientovi z eZdravia</h3>
                                <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                                    <tr><td><b>Zadané RČ</b></td><td>" + _ezRc + @"</td></tr>
                                    <tr><td><b>JRUZ ID</b></td><td>" + jruzId + @"</td></tr>
                                    <tr><td><b>RČ (overenie)</b></td><td>" + rcOverenie + " " + rcMatch + @"</td></tr>
                                    <tr><td><b>Zdravotná poisťovňa</b></td><td>" + zp + @"</td></tr>
                                </table>
                                <p style='font-size: 11px; color: #666;'>Údaje získané volaním na NCZI (bez karty pacienta)</p>
                                <br/>
                                <button onclick=""window.external.LoadSumar('" + jruzId + @"')"" style='padding: 10px 20px; font-size: 14px; cursor: pointer; background-color: #3498db; color: white; border: none; border-radius: 5px;'>
                                    Načítať pacientsky sumár
                                </button>";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged with the stack trace.
                    logger.Error(ex, "Chyba pri získavaní údajov o pacientovi");
                    // The error table shows the input mode or RČ and the exception message.
                    prependHtml = @"
                        <h3 style='color: red;'>Chyba pri získavaní údajov</h3>
                        <table border='1' cellpadding='5' style='border-collapse: collapse;'>
                            <tr><td><b>Vstup</b></td><td>" + _ezRc + @"</td></tr>
                            <tr><td><b>Chyba</b></td><td>" + ex.Message + @"</td></tr>
                        </table>";
                }
            }
            else
            {
                // načítaj základné info
                bool runDiagnostics = Convert.ToBoolean(e.Argument);
                // A true argument runs the test suite and prepends its report. Its errors are
                // shown in a warn block and a rule separates it from the protocol.
                if (runDiagnostics)
                {
                    // A failure here is not caught and reaches RunWorkerCompleted as e.Error.
                    TestResult tr = await SysTrayApp.RunTestsAsync();
                    // The test report's HTML is inserted as is.
                    prependHtml = "<b>Diagnostika:</b><br/>" + tr.html;
                    // Errors are listed only when there are any.
                    if (tr.errors.Count > 0)
                    {
                        // Errors are joined one per line inside the warn block.
                        prependHtml += "<br/><div class='warn'>" + string.Join("<br/>", tr.errors) + "</div>";
                    }
                    // Separates the test report from the protocol.
                    prependHtml += "<hr/>";
                }
                // Full protocol page with the test report, if any, at the top.
                prependHtml = await RefreshDataAsync(prependHtml);
            }

            // Every branch ends here, so e.Result is the page HTML string.
            e.Result = prependHtml;
        }

        /// <summary>
        /// Runs on the UI thread, because the worker is started from UI handlers. Checks are made
        /// in order: error, cancelled, result, then empty result.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Set when the async work threw and DoWork rethrew.
                if (e.Error != null)
                {
                    logger.Error(e.Error, "Background worker completed with error");
                    // Only the message is shown; the stack trace is in the log.
                    SetHtmlResult("<h3 style='color: red;'>Chyba: " + e.Error.Message + "</h3>");
                }
                else if (e.Cancelled)
                {
                    // A cancelled run shows a fixed message.
                    logger.Warn("Background worker was cancelled");
                    SetHtmlResult("<h3>Operácia bola zrušená</h3>");
                }
                else if (e.Result != null)
                {
                    // The worker's HTML replaces the whole page.
                    SetHtmlResult(e.Result.ToString());
                }
                else
                {
                    // Reached only if a branch produced no HTML.
                    logger.Warn("Background worker completed with null result");
                    SetHtmlResult("<h3>Operácia bola dokončená, ale bez výsledku</h3>");
                }
            }
            catch (Exception ex)
            {
                // Guards against failures in SetHtmlResult itself.
                logger.Error(ex, "Error in backgroundWorker_RunWorkerCompleted");
                // A fallback message is still attempted.
                SetHtmlResult("<h3 style='color: red;'>Neočakávaná chyba: " + ex.Message + "</h3>");
            }
            finally
            {
                // Re-enables the Patient button whatever the outcome.
                if (!btnPatient.IsDisposed) btnPatient.Enabled = true;
            }
        }

        #endregion

        /// <summary>
        /// Opens the card explorer modally and disposes it when closed.
        /// </summary>
        private void ShowCardExplorer()
        {
            // A new form is created for each click.
            using (CardExplorerForm cardForm = new CardExplorerForm())
            {
                // Owned by this form.
                cardForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens the log viewer with the current page HTML and logs the elapsed milliseconds at
        /// each step up to the dialog closing.
        /// </summary>
        private void ShowLogViewer()
        {
            // One stopwatch times every trace line below.
            var sw = Stopwatch.StartNew();
            // Marks the start of the trace.
            logger.Info($"LogViewer-trace: ShowLogViewer entered");
            // Passes the raw HTML, not the visible text; null becomes empty.
            string html = htmlInfo.DocumentText ?? "";
            // Logs the HTML length and how long reading it took.
            logger.Info($"LogViewer-trace: htmlInfo.DocumentText read t={sw.ElapsedMilliseconds}ms len={html.Length}");
            // The viewer is disposed after its dialog closes.
            using (LogViewerForm form = new LogViewerForm(html))
            {
                // Time spent constructing the viewer.
                logger.Info($"LogViewer-trace: LogViewerForm ctor returned t={sw.ElapsedMilliseconds}ms");
                // Logs when the viewer first appears.
                form.Shown += (s, e) => logger.Info($"LogViewer-trace: LogViewerForm.Shown event t={sw.ElapsedMilliseconds}ms — window visible to user now");
                // Logs only the change to visible.
                form.VisibleChanged += (s, e) => { if (form.Visible) logger.Info($"LogViewer-trace: LogViewerForm.VisibleChanged=true t={sw.ElapsedMilliseconds}ms"); };
                // Time right before the dialog opens.
                logger.Info($"LogViewer-trace: calling ShowDialog t={sw.ElapsedMilliseconds}ms");
                // Modal; control returns when the user closes it.
                form.ShowDialog(this);
                // Time until the dialog was closed.
                logger.Info($"LogViewer-trace: ShowDialog returned t={sw.ElapsedMilliseconds}ms (dialog closed by user)");
            }
        }

        /// <summary>
        /// Načíta pacientsky sumár z NCZI a zobrazí ho pekne.
        /// </summary>
        private async Task<string> LoadPatientSummaryAsync(ValdaTro.Identity identity, string jruzId)
        {
            // Three remote calls run in sequence and each one fills part of summaryData. A failure
            // adds a note to Chyby and the others still run, so the builder gets whatever
            // succeeded. The raw XML and the HTML are then saved to disk.
            var summaryData = new ValdaTro.PatientSummaryData
            {
                JruzId = jruzId,
                RodneCislo = _patientRc,
                DatumNacitania = DateTime.Now
            };

            // Vytvor cestu pre multi-part dáta: calls/YYYY-MM/DD/sumar_HHmmss_RC/
            string cleanRc = (_patientRc ?? jruzId).Replace("/", "").Replace(" ", "");
            // For example, RČ "850101/1234" at 14:03:07 gives "sumar_140307_8501011234". A null RČ
            // uses the JRUZ ID instead.
            string callId = $"sumar_{DateTime.Now:HHmmss}_{cleanRc}";
            // Only the path is computed here; folders are created in SaveSumarData.
            string callsPath = GetSumarCallsPath(callId);

            // Stays null if its call fails, so SaveSumarData skips that file.
            string kontaktneXml = null;
            // Stays null on failure.
            string edsXml = null;
            // Stays null on failure.
            string sumarXml = null;

            // 1. Kontaktné údaje pacienta
            try
            {
                // Step one: contact data.
                logger.Info("Načítavam kontaktné údaje pacienta...");
                // Raw XML is kept for saving.
                kontaktneXml = await SysTrayApp.exchangeImpl.DajPacientskySumarKontaktneUdaje(identity, jruzId);
                // The parser writes into the shared summaryData.
                ValdaTro.PatientSummaryParser.ParseKontaktneUdaje(summaryData, kontaktneXml);
            }
            catch (Exception ex)
            {
                // Failure is logged and noted; the next step still runs.
                logger.Warn(ex, "Chyba pri načítavaní kontaktných údajov");
                // Noted so the page can show what is missing.
                summaryData.Chyby.Add("Kontaktné údaje: " + ex.Message);
            }

            // 2. Emergentné dáta
            try
            {
                // Step two: EDS data.
                logger.Info("Načítavam emergentné dáta (EDS)...");
                // Raw XML is kept for saving.
                edsXml = await SysTrayApp.exchangeImpl.DajPacientskySumarEDS(identity, jruzId);
                // Parsed into the same summaryData.
                ValdaTro.PatientSummaryParser.ParseEDS(summaryData, edsXml);
            }
            catch (Exception ex)
            {
                // Failure is logged and noted; the next step still runs.
                logger.Warn(ex, "Chyba pri načítavaní EDS");
                // Noted so the page can show what is missing.
                summaryData.Chyby.Add("Emergentné dáta: " + ex.Message);
            }

            // 3. Zdravotný sumár
            try
            {
                // Step three: the health summary itself.
                logger.Info("Načítavam zdravotný sumár...");
                // Raw XML is kept for saving.
                sumarXml = await SysTrayApp.exchangeImpl.DajPacientskySumar(identity, jruzId);
                // Parsed into the same summaryData.
                ValdaTro.PatientSummaryParser.ParseSumar(summaryData, sumarXml);
            }
            catch (Exception ex)
            {
                // Failure is logged and noted.
                logger.Warn(ex, "Chyba pri načítavaní zdravotného sumára");
                // Noted so the page can show what is missing.
                summaryData.Chyby.Add("Zdravotný sumár: " + ex.Message);
            }

            // 4. Vygeneruj HTML
            string html = PatientSummaryHtmlBuilder.BuildHtml(summaryData);

            // 5. Ulož dáta do multi-part dočasného adresára
            SaveSumarData(callsPath, kontaktneXml, edsXml, sumarXml, html);

            // The built HTML becomes the worker's page.
            return html;
        }

        /// <summary>
        /// Vráti cestu pre dočasné súbory pacientskeho sumára.
        /// </summary>
        private string GetSumarCallsPath(string callId)
        {
            // Gives <ApplicationData>\TalvatixEZdravie\calls\<yyyy-MM>\<dd>\<callId> for the
            // current user.
            DateTime now = DateTime.Now;
            // The month folder and day folder come from the same DateTime.Now reading.
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie", "calls", now.ToString("yyyy-MM"), now.ToString("dd"), callId
            );
        }

        /// <summary>
        /// Uloží surové dáta pacientskeho sumára do multi-part adresára.
        /// </summary>
        private void SaveSumarData(string basePath, string kontaktneXml, string edsXml, string sumarXml, string html)
        {
            // Best effort: any failure is logged as a warning and the summary still displays.
            try
            {
                // Creates every missing folder in the path.
                System.IO.Directory.CreateDirectory(basePath);

                // Null or empty parts are not written.
                if (!string.IsNullOrEmpty(kontaktneXml))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(basePath, "kontaktne_udaje.xml"), kontaktneXml);
                // Written only when the EDS call returned data.
                if (!string.IsNullOrEmpty(edsXml))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(basePath, "eds.xml"), edsXml);
                // Written only when the summary call returned data.
                if (!string.IsNullOrEmpty(sumarXml))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(basePath, "sumar.xml"), sumarXml);
                // The HTML is saved alongside the raw XML.
                if (!string.IsNullOrEmpty(html))
                    System.IO.File.WriteAllText(System.IO.Path.Combine(basePath, "sumar.html"), html);

                // Logs the folder so the files can be found.
                logger.Info("Pacientsky sumár uložený do: " + basePath);
            }
            catch (Exception ex)
            {
                // The exception is not passed to the caller.
                logger.Warn(ex, "Chyba pri ukladaní pacientskeho sumára");
            }
        }

        /// <summary>
        /// Načíta sumár pre konkrétneho pacienta (volané z JavaScript tlačidla).
        /// </summary>
        public void LoadSumarForPatient(string jruzId)
        {
            // Reached from the page button. A busy worker gets a message box instead of queueing
            // the request.
            if (backgroundWorker.IsBusy)
            {
                // Informs the user and leaves the current page unchanged.
                MessageBox.Show("Prebieha iná operácia, počkajte prosím.", "Pacientsky sumár", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Nothing is changed while another operation runs.
                return;
            }

            // The JRUZ ID comes from the page button, and through it from the earlier RČ lookup.
            _patientJruzId = jruzId;
            // Selects the summary branch. _patientRc keeps the value stored by that lookup.
            _ezRc = "sumarRc";
            // Enabled again by RunWorkerCompleted.
            btnPatient.Enabled = false;
            // Placeholder until the summary arrives.
            SetHtmlResult("<h3>načítavam pacientsky sumár z NCZI...</h3>");
            // The argument is unused in the summary branch.
            backgroundWorker.RunWorkerAsync(true);
        }

        // ---------------------------------------------------------------
        // Sectioned page — render helpers
        // ---------------------------------------------------------------

        /// <summary>Begin a key/value table and reset the per-render row counter.</summary>
        private static string KvBegin()
        {
            // Restarts zebra striping, so the first KvRow of every table is unstriped.
            _kvRowIdx = 0;
            // Two column groups that the shared CSS can size.
            return "<table class='kv'><colgroup><col class='kv-k'/><col class='kv-v'/></colgroup>";
        }

        /// <summary>
        /// Closes a table opened by KvBegin.
        /// </summary>
        private static string KvEnd() => "</table>";

        /// <summary>
        /// The label is encoded; ddHtml is inserted as given, so callers encode plain text
        /// themselves, as KvText does.
        /// </summary>
        private static string KvRow(string dt, string ddHtml)
        {
            // The counter is incremented first, so rows 2, 4, 6 get class alt and rows 1, 3, 5 do
            // not.
            string cls = (++_kvRowIdx % 2 == 0) ? " class='alt'" : "";
            return "<tr" + cls + "><th>" + WebUtility.HtmlEncode(dt) + "</th><td>" + ddHtml + "</td></tr>";
        }

        /// <summary>
        /// For plain-text values: null becomes empty and the text is encoded.
        /// </summary>
        private static string KvText(string dt, string text)
            => KvRow(dt, WebUtility.HtmlEncode(text ?? ""));

        /// <summary>Render the section corresponding to <see cref="_currentSidebarIdx"/>, then write the page.</summary>
        private async Task RenderCurrentSectionAsync()
        {
            // A disposed form does not render.
            if (IsDisposed) return;
            // The index is read once, so the chosen section and the error log refer to the same
            // one.
            int idx = _currentSidebarIdx;
            // Two-letter UI culture code for the html lang attribute, such as "sk".
            string lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

            // Any section failure becomes an error page with the full exception.
            try
            {
                // HTML fragment for the selected section.
                string body;
                // Case numbers follow the sidebar item order set in the constructor.
                switch (idx)
                {
                    // Health checks; loading text until the monitor has results.
                    case 0: body = await RenderOverviewSectionAsync(); break;
                    // Ports, HTTPS, IPs and firewall.
                    case 1: body = await RenderConnectivitySectionAsync(); break;
                    // Reads the card and queries WMI.
                    case 2: body = await RenderCardIdentitySectionAsync(); break;
                    // Synchronous: system facts and app settings.
                    case 3: body = RenderConfigurationSection(); break;
                    // Synchronous certificate listing.
                    case 4: body = RenderCertificatesSection(); break;
                    // Synchronous; it starts a new discovery query first.
                    case 5: body = RenderDiscoveredServersSection(); break;
                    // Synchronous list of MD connections.
                    case 6: body = RenderTalvatixServersSection(); break;
                    // Indexes outside 0 to 6 show a dash.
                    default: body = "<section><p>—</p></section>"; break;
                }

                // Every section re-render refreshes the header HPRO label.
                try { UpdateHpro(SysTrayApp.cryptoImpl?.SafeGetHealthProfessionalIdentifier()); }
                catch { /* header remains on previous value */ }

                // The section body is wrapped with the shared CSS and the lang attribute, then
                // written into the browser.
                SetHtmlResult(WrapHtmlDoc(body, lang));
            }
            catch (Exception ex)
            {
                // Logs the index that failed.
                logger.Error(ex, "RenderCurrentSectionAsync failed for idx={0}", idx);
                // The encoded exception text is shown in a pre block.
                string err = "<section><h2>Error</h2><pre>" + WebUtility.HtmlEncode(ex.ToString()) + "</pre></section>";
                // The error page uses the same wrapper.
                SetHtmlResult(WrapHtmlDoc(err, lang));
            }
        }

        private async Task<string> RenderConnectivitySectionAsync()
        {
            // The environment name is shown as is.
            string envName = SysTrayApp.cmdOptions.EnvironmentName;

            // IPs (local + external if reachable)
            var ips = new List<string> { Dns.GetHostName() };
            // A DNS failure keeps only the host name.
            try
            {
                // Only IPv4 addresses are added after the host name.
                foreach (var ip in await Dns.GetHostAddressesAsync(Dns.GetHostName()))
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        ips.Add(ip.ToString());
            }
            catch { /* DNS unavailable; list keeps the hostname entry */ }
            // Host name first, then addresses, separated by commas.
            string ipsStr = string.Join(", ", ips);

            // Either the address or "chyba: message".
            string externalIp;
            // The fetch error is shown in the row.
            try { externalIp = await Helpers.GetExternalIpAsync(); }
            catch (Exception ex) { externalIp = "chyba: " + ex.Message; }

            // Firewall row uses the same formatter as the tray-menu header.
            var fwDisplay = eZdravieServer.Ui.FirewallStatusFormatter.Format(SysTrayApp.FirewallMonitor?.LastResult);
            // Same colour mapping as the protocol's firewall row.
            string fwColor = SeverityCssColor(fwDisplay.Severity);
            // Same glyph mapping.
            string fwGlyph = SeverityGlyph(fwDisplay.Severity);
            // Encoded formatter text.
            string fwSafe = WebUtility.HtmlEncode(fwDisplay.Text);
            string fwHtml = "<span style='color:" + fwColor + ";font-weight:600'>"
                          + fwGlyph + " " + fwSafe + "</span>"
                          + " &nbsp;·&nbsp; <a href=\"ezs://firewall-diag\">"
                          + WebUtility.HtmlEncode(Resources.Strings.Firewall_Action_Diagnose) + "</a>";

            // Builds one section with a key/value table.
            var sb = new System.Text.StringBuilder();
            // Heading taken from the same resource as the sidebar item.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_Connectivity) + "</h2>");
            // Restarts the row striping.
            sb.Append(KvBegin());
            // The firewall value is prebuilt HTML, so it uses KvRow.
            sb.Append(KvRow("Firewall", fwHtml));
            // Plain text, encoded by KvText.
            sb.Append(KvText("Prostredie", envName));
            // A missing serverPort setting shows "?".
            sb.Append(KvText("GRPC port", System.Configuration.ConfigurationManager.AppSettings["serverPort"] ?? "?"));
            // Port number as text.
            sb.Append(KvText("HTTP REST", SysTrayApp.DefaultHttpPort.ToString()));
            // HTTPS snippet with its own links and list.
            sb.Append(KvRow("HTTPS REST", BuildHttpsInfoHtml()));
            // Encoded list of host and addresses.
            sb.Append(KvText("IP adresy", ipsStr));
            // Encoded public IP or error text.
            sb.Append(KvText("Verejná IP", externalIp));
            // Closes the table and the section.
            sb.Append(KvEnd() + "</section>");
            return sb.ToString();
        }

        private async Task<string> RenderCardIdentitySectionAsync()
        {
            // Unlike the protocol, failures in the calls below are caught one by one, so one
            // failing probe does not hide the rest.
            string ccVersion = ValdaTro.Utils.getCryptocontrollerVersion();

            // HPRO probe
            string hproDisplay;
            // Null means no card or an unresponsive one.
            string hproId = null;
            // A throwing card read counts the same as no card.
            try { hproId = SysTrayApp.cryptoImpl.SafeGetHealthProfessionalIdentifier(); }
            catch { /* hpro unknown */ }

            // The ID is encoded; a missing card shows a red note.
            hproDisplay = hproId == null
                ? "<span class='warn'>karta nie je zasunutá alebo nekomunikuje</span>"
                : WebUtility.HtmlEncode(hproId);

            // Stays null without a card or on failure, and then the row is left out.
            string remoteLekarInfo = null;
            // Remote owner data is fetched only when a card was read.
            if (hproId != null)
            {
                // The identity call's result is not used; any failure is ignored.
                try { await SysTrayApp.GetIdentityAsync(hproId); } catch { }
                // Any failure leaves the value null.
                try { remoteLekarInfo = SysTrayApp.getRemoteLekarInfo(); } catch { }
            }

            // Smart-card devices (WMI)
            var devices = new List<string>();
            // Same class-GUID filter as the protocol; a failure is only logged.
            try
            {
                using ManagementObjectSearcher mos = new ManagementObjectSearcher(
                    new SelectQuery("Win32_PnPEntity")
                    {
                        Condition = "ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'"
                    });
                using ManagementObjectCollection found = mos.Get();
                // Each device becomes "Caption (Status)".
                foreach (ManagementObject d in found)
                    devices.Add($"{d["Caption"]} ({d["Status"]})");
            }
            catch (Exception ex) { logger.Debug(ex, "Failed to query smart card devices"); }
            // Empty list shows "nenájdené".
            string devicesStr = devices.Count > 0 ? string.Join(", ", devices) : "nenájdené";

            // Smart-card drivers
            var drivers = new List<string>();
            // Driver query; errors are added as messages only, not full exceptions.
            try
            {
                using ManagementObjectSearcher mos = new ManagementObjectSearcher(
                    new SelectQuery("Win32_PnPSignedDriver")
                    {
                        Condition = "ClassGuid = '{50DD5230-BA8A-11D1-BF5D-0000F805F530}'"
                    });
                using ManagementObjectCollection found = mos.Get();
                // One entry per driver.
                foreach (ManagementObject d in found)
                {
                    // A per-driver failure adds its message and continues.
                    try
                    {
                        // "?" when the provider is missing.
                        string provider = "?";
                        // Provider lookup failure is silent.
                        try { provider = d["DriverProviderName"].ToString(); } catch { }
                        // Device, provider and version on one line.
                        drivers.Add($"{d["DeviceName"]} ({provider} v{d["DriverVersion"]})");
                    }
                    catch (Exception ex) { drivers.Add(ex.Message); }
                }
            }
            catch (Exception ex) { drivers.Add(ex.Message); }
            // Empty list shows "nenájdené".
            string driversStr = drivers.Count > 0 ? string.Join(", ", drivers) : "nenájdené";

            // Smart-card manager
            string smartCardManager;
            // A failure becomes "chyba: message" in the row.
            try { smartCardManager = SysTrayApp.diagImpl.GetSmartCardInfo(); }
            catch (Exception ex) { smartCardManager = "chyba: " + ex.Message; }

            // Not shown unless unpinning is enabled.
            string autoUnpin = "—";
            // Only reports whether a PIN is known, never its value.
            if (SysTrayApp.enableUnpin)
            {
                // Errors become "chyba: message".
                try { autoUnpin = SysTrayApp.cryptoImpl.getKnownPin() == null ? "neznámy" : "áno"; }
                catch (Exception ex) { autoUnpin = "chyba: " + ex.Message; }
            }

            // Builds the section table.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_CardIdentity) + "</h2>");
            // Restarts the striping.
            sb.Append(KvBegin());
            // Encoded text row.
            sb.Append(KvText("NZIS CryptoController", ccVersion));
            // Prebuilt HTML, either encoded ID or red note.
            sb.Append(KvRow("HPRO karta", hproDisplay));
            // The owner info row is added only when non-empty and is inserted without encoding.
            if (!string.IsNullOrEmpty(remoteLekarInfo))
                sb.Append(KvRow("Verejné údaje", remoteLekarInfo));
            // Row present only with unpinning enabled.
            if (SysTrayApp.enableUnpin)
                sb.Append(KvText("Automatický PIN", autoUnpin));
            // Highlighter output inside a code element.
            sb.Append(KvRow("SmartCardManager", "<code>" + eZdravieServer.Ui.WarnTextHighlighter.ToHtml(smartCardManager) + "</code>"));
            // Encoded device list.
            sb.Append(KvText("Zariadenia", devicesStr));
            // Encoded driver list.
            sb.Append(KvText("Ovládače", driversStr));
            // Closes the table and section.
            sb.Append(KvEnd() + "</section>");
            return sb.ToString();
        }

        private string RenderConfigurationSection()
        {
            // Defaults to "neznáme" if the elevation check throws.
            string osZmeny = "neznáme"; try { osZmeny = ValdaTro.Utils.IsProcessElevated() ? "áno" : "nie"; } catch { }
            // Not guarded; a throw here becomes the error page.
            string jeAdmin = ValdaTro.Utils.IsAdministrator() ? "áno" : "nie";
            // OS bitness.
            string bits = Environment.Is64BitOperatingSystem ? "64" : "32";
            // Kept when the WMI query fails or returns nothing.
            string osName = "neznáme";
            // WMI failures leave the default.
            try
            {
                // Queries only the caption.
                using var osSearcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
                // The collection is disposed with the searcher.
                using var osFound = osSearcher.Get();
                // First caption, or "neznáme" when none.
                osName = osFound.Cast<ManagementObject>()
                    .Select(x => x.GetPropertyValue("Caption"))
                    .FirstOrDefault()?.ToString() ?? "neznáme";
            }
            catch { }

            // Null path becomes a red warning span that is already HTML.
            string logFile = SysTrayApp.getLogFilePath() ?? "<span class='warn'>nie je nakonfigurované</span>";
            // Filled by the registry read or the catch.
            string autorun;
            // A missing Run key throws on GetValue and is shown as "chyba: message".
            try
            {
                // Opened read-only.
                using (var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false
                ))
                    autorun = runKey.GetValue(Assembly.GetExecutingAssembly().GetName().Name, "nie").ToString();
            }
            catch (Exception ex) { autorun = "chyba: " + ex.Message; }

            // Registration state as Slovak text.
            string diagReg = TalvatixDiagManager.Instance.IsRegistered ? "registrovaná" : "neregistrovaná";
            // "N/A" when no public key exists.
            string diagKey = TalvatixDiagManager.Instance.PublicKey ?? "N/A";

            // Same settings as the protocol, but encoded here.
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            // Sorted by key; both key and value are encoded, and a null value becomes empty.
            var configLines = appSettings.AllKeys.OrderBy(k => k)
                .Select(k => WebUtility.HtmlEncode(k) + " = " + WebUtility.HtmlEncode(appSettings[k] ?? ""));
            // One setting per line inside the pre block.
            string configInfo = string.Join("<br>", configLines);

            // Builds the section.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_Configuration) + "</h2>");
            // Restarts the striping.
            sb.Append(KvBegin());
            // Title attribute or file name.
            sb.Append(KvText("Produkt", AssemblyTitle));
            // Four-part assembly version.
            sb.Append(KvText("Verzia", AssemblyVersion));
            // user@machine.
            sb.Append(KvText("Užívateľ", Environment.UserName + "@" + Environment.MachineName));
            // Caption, version and bitness in one row.
            sb.Append(KvText("OS", $"{osName} ({Environment.OSVersion}), {bits}-bit"));
            // Runtime version.
            sb.Append(KvText(".NET", Environment.Version.ToString()));
            // Administrator check result.
            sb.Append(KvText("Je admin", jeAdmin));
            // Elevation check result.
            sb.Append(KvText("OS zmeny povolené", osZmeny));
            // Text starting with "<" is the warning span and passes through. A real path is
            // encoded inside a code element.
            sb.Append(KvRow("Log súbor", logFile.StartsWith("<") ? logFile : "<code>" + WebUtility.HtmlEncode(logFile) + "</code>"));
            // Encoded Run entry, "nie", or error.
            sb.Append(KvText("Autoštart", autorun));
            // Registration state.
            sb.Append(KvText("Diagnostika", diagReg));
            // Encoded key in a code element.
            sb.Append(KvRow("Diagnostický kľúč", "<code>" + WebUtility.HtmlEncode(diagKey) + "</code>"));
            // Closes the table before the settings block.
            sb.Append(KvEnd());
            // Second heading for the raw settings.
            sb.Append("<h2 style='margin-top:16px'>App.config</h2>");
            // Settings lines are already encoded.
            sb.Append("<pre>" + configInfo + "</pre>");
            // Closes the section.
            sb.Append("</section>");
            return sb.ToString();
        }

        private string RenderCertificatesSection()
        {
            // The listing is joined with line breaks and inserted as given; only an error message
            // is encoded.
            string certInfo;
            // One line per certificate entry.
            try { certInfo = string.Join("<br/>", ValdaTro.Utils.ListAllCertificates()); }
            catch (Exception ex) { certInfo = "chyba: " + WebUtility.HtmlEncode(ex.Message); }

            // Builds the section.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_Certificates) + "</h2>");
            // Shown in a pre block.
            sb.Append("<pre>" + certInfo + "</pre>");
            // Closes the section.
            sb.Append("</section>");
            return sb.ToString();
        }

        private string RenderTalvatixServersSection()
        {
            // With no connections there is a login prompt; otherwise a table of connections with a
            // per-row logout link and a logout-all link.
            var conns = TalvatixMdAuthManager.Instance.Connections;
            // Builds the section.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_TalvatixServers) + "</h2>");

            if (conns.Count == 0)
            {
                // Fixed warning text.
                sb.Append("<p style='color:#b58900'>⚠ Žiadny Talvatix server nie je prihlásený.</p>");
                // Caught by htmlInfo_Navigating to open the login dialog.
                sb.Append("<p><a href=\"ezs://md-login\">Prihlásiť sa do Talvatix servera</a></p>");
                // Closes the section early.
                sb.Append("</section>");
                // Returns without building the table.
                return sb.ToString();
            }

            // Inline-styled table, independent of the kv classes.
            sb.Append("<table style='width:100%;border-collapse:collapse;margin-top:8px'>");
            // Header row.
            sb.Append("<tr style='text-align:left;border-bottom:1px solid #ccc'>");
            // Name column.
            sb.Append("<th style='padding:4px 8px'>Názov</th>");
            // Mode column.
            sb.Append("<th style='padding:4px 8px'>Režim</th>");
            // Source address column.
            sb.Append("<th style='padding:4px 8px'>Pripojené z</th>");
            // Last-seen column.
            sb.Append("<th style='padding:4px 8px'>Posledné volanie</th>");
            // Call-count column.
            sb.Append("<th style='padding:4px 8px'>Počet volaní</th>");
            // Empty header for the logout links.
            sb.Append("<th style='padding:4px 8px'></th>");
            // Ends the header row.
            sb.Append("</tr>");
            // One row per connection, in the manager's order.
            foreach (var c in conns)
            {
                // Display name falls back to the URL, then to the id.
                string safeName = WebUtility.HtmlEncode(c.Name ?? c.Url ?? c.Id);
                // Any mode other than Pinned is labelled "issued".
                string mode = c.Mode == MdMode.Pinned ? "pinned" : "issued";
                // A missing source address shows a dash.
                string addr = WebUtility.HtmlEncode(c.SourceAddress ?? "—");
                // Relative time, or gray "nikdy" when never seen.
                string lastSeen = FormatRelativeAgo(c.LastSeenUtc);
                // The last IP, when known, is appended in small gray text.
                string lastIpHint = string.IsNullOrEmpty(c.LastSeenIp) ? "" : " <small style='color:#666'>(" + WebUtility.HtmlEncode(c.LastSeenIp) + ")</small>";
                // Count shown as a plain number.
                string callCount = c.CallCount.ToString();
                // The id is URL-encoded so it survives as a query value; htmlInfo_Navigating
                // decodes it with ParseQueryString.
                string idEsc = WebUtility.UrlEncode(c.Id);
                // Starts the row.
                sb.Append("<tr style='border-bottom:1px solid #eee'>");
                // Encoded display name.
                sb.Append("<td style='padding:6px 8px'>" + safeName + "</td>");
                // Mode label.
                sb.Append("<td style='padding:6px 8px'>" + mode + "</td>");
                // Encoded address.
                sb.Append("<td style='padding:6px 8px'>" + addr + "</td>");
                // Relative time plus the optional IP hint.
                sb.Append("<td style='padding:6px 8px'>" + lastSeen + lastIpHint + "</td>");
                // Right-aligned count.
                sb.Append("<td style='padding:6px 8px;text-align:right'>" + callCount + "</td>");
                // The logout link carries the encoded id.
                sb.Append("<td style='padding:6px 8px'><a href=\"ezs://md-logout?id=" + idEsc + "\" style='color:#a00'>Odhlásiť</a></td>");
                // Ends the row.
                sb.Append("</tr>");
            }
            // Closes the table.
            sb.Append("</table>");
            // Logout-all link, confirmed in htmlInfo_Navigating.
            sb.Append("<p style='margin-top:12px'><a href=\"ezs://md-logout-all\" style='color:#a00'>Odhlásiť všetky Talvatix servery</a></p>");
            // Fixed note about how the audit values are kept.
            sb.Append("<p style='color:#666;font-size:90%;margin-top:16px'>Audit (posledné volanie, počet volaní) sa aktualizuje pre REST API volania. Dáta sa ukladajú s 30-sekundovým oneskorením.</p>");
            // Closes the section.
            sb.Append("</section>");
            // Returns the finished section.
            return sb.ToString();
        }

        private static string FormatRelativeAgo(DateTime? utcOrNull)
        {
            // A missing timestamp shows gray "nikdy".
            if (!utcOrNull.HasValue) return "<span style='color:#999'>nikdy</span>";
            // The age is measured against the current UTC time.
            TimeSpan age = DateTime.UtcNow - utcOrNull.Value;
            // Future timestamps are clamped to zero and read "pred chvíľou".
            if (age.TotalSeconds < 0) age = TimeSpan.Zero;
            // Chosen by the first threshold that matches.
            string text;
            // Examples: 45 s gives "pred chvíľou", 90 min gives "pred 1 h", 47 h gives "pred 47
            // h", 50 h gives "pred 2 dňami". Values are truncated, not rounded.
            if (age.TotalSeconds < 60) text = "pred chvíľou";
            else if (age.TotalMinutes < 60) text = $"pred {(int)age.TotalMinutes} min";
            else if (age.TotalHours < 48) text = $"pred {(int)age.TotalHours} h";
            else text = $"pred {(int)age.TotalDays} dňami";
            // Encoded text; the "nikdy" case returns raw HTML instead.
            return WebUtility.HtmlEncode(text);
        }

        private string RenderDiscoveredServersSection()
        {
            // Starts a new discovery query and ignores failures. The list below shows what has
            // arrived so far.
            try { SysTrayApp._bonjourService?.QueryMdServers(); } catch { }

            // Builds the section.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_DiscoveredServers) + "</h2>");
            // Restarts the striping.
            sb.Append(KvBegin());
            // MD status HTML with the HTTPS state and connection list.
            sb.Append(KvRow("Talvatix Server", GetTalvatixMdStatusHtml()));
            // Closes the table.
            sb.Append(KvEnd());
            // Heading for the discovered list.
            sb.Append("<h2 style='margin-top:16px'>Servery v sieti</h2>");
            // The bullet list from GetDiscoveredServersHtml.
            sb.Append("<div>" + GetDiscoveredServersHtml() + "</div>");
            // Closes the section.
            sb.Append("</section>");
            // Returns the finished section.
            return sb.ToString();
        }

        private Task<string> RenderOverviewSectionAsync()
        {
            // Async signature kept for parity with the other render methods; the body
            // is fully synchronous.
            var monitor = SysTrayApp.HealthCheckMonitor;
            // Null when there is no monitor or it has not posted results yet.
            var results = monitor?.LastResults;

            // No cached results yet: trigger a refresh; ResultsChanged re-renders later.
            if (results == null && monitor != null)
            {
                // Not awaited; OnHealthResultsChanged re-renders this section when the results
                // arrive.
                _ = monitor.RefreshNowAsync();
            }

            // Without results, the section shows loading text and the header pill is left
            // unchanged.
            if (results == null)
            {
                // Builds the loading placeholder.
                var loadingSb = new System.Text.StringBuilder();
                loadingSb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_HealthChecks) + "</h2>");
                loadingSb.Append("<p style='color:#57606a'>" + WebUtility.HtmlEncode(Resources.Strings.Info_Action_Loading) + "</p>");
                loadingSb.Append("</section>");
                // Returned as a completed task.
                return Task.FromResult(loadingSb.ToString());
            }

            // The worst severity among the results drives the header pill.
            HealthCheck.HealthCheckSeverity worst = HealthCheck.HealthCheckResult.Worst(results);
            // Also sets the tooltip listing warning and error rows.
            UpdateHeaderStatusPill(worst, results);

            // Reorder: non-informational rows first, then informational rows.
            // Per-level relative order is preserved.
            var ordered = new System.Collections.Generic.List<HealthCheck.HealthCheckResult>();
            // First pass keeps non-Info rows in their order.
            foreach (var r in results)
                if (r.Severity != HealthCheck.HealthCheckSeverity.Info)
                    ordered.Add(r);
            // Second pass appends Info rows. For example, [Info A, Warn B, Ok C, Info D] becomes
            // [Warn B, Ok C, Info A, Info D].
            foreach (var r in results)
                if (r.Severity == HealthCheck.HealthCheckSeverity.Info)
                    ordered.Add(r);

            // Builds the section.
            var sb = new System.Text.StringBuilder();
            // Heading from the sidebar resource.
            sb.Append("<section><h2>" + WebUtility.HtmlEncode(Resources.Strings.Info_Section_HealthChecks) + "</h2>");
            // The shared renderer draws the reordered rows.
            sb.Append(HealthCheck.HealthCheckHtmlRenderer.Render(ordered));
            sb.Append("</section>");
            // Returned as a completed task.
            return Task.FromResult(sb.ToString());
        }

        /// <summary>Update the header status pill text and ForeColor for the given severity.</summary>
        private void UpdateHeaderStatusPill(HealthCheck.HealthCheckSeverity severity, System.Collections.Generic.IEnumerable<HealthCheck.HealthCheckResult> results = null)
        {
            // Calls from other threads are posted to the UI thread.
            if (InvokeRequired)
            {
                // The results are copied before posting, so the posted call works on a snapshot.
                var captured = results == null ? null : new List<HealthCheck.HealthCheckResult>(results);
                // Re-enters with the snapshot on the UI thread.
                BeginInvoke(new Action(() => UpdateHeaderStatusPill(severity, captured)));
                // The posted call does the update.
                return;
            }

            // Warn and Error get their own text and colour; Ok, Info and any other value show the
            // OK state.
            switch (severity)
            {
                // Warning text and colour.
                case HealthCheck.HealthCheckSeverity.Warn:
                    lblStatusPill.Text = eZdravieServer.Resources.Strings.Info_Status_Warn;
                    lblStatusPill.ForeColor = Ui.UiTheme.StatusWarn;
                    break;
                // Error text and colour.
                case HealthCheck.HealthCheckSeverity.Error:
                    lblStatusPill.Text = eZdravieServer.Resources.Strings.Info_Status_Error;
                    lblStatusPill.ForeColor = Ui.UiTheme.StatusError;
                    break;
                // Everything else counts as OK.
                default:
                    lblStatusPill.Text = eZdravieServer.Resources.Strings.Info_Status_Ok;
                    lblStatusPill.ForeColor = Ui.UiTheme.StatusOk;
                    break;
            }

            // Hover tooltip with the failing rows so the user
            // doesn't have to open the Health rule sidebar section to see
            // why the app reports a non-OK badge.
            string tooltip = null;
            // A tooltip is built only for Warn or Error with results available.
            if (results != null && (severity == HealthCheck.HealthCheckSeverity.Warn
                                 || severity == HealthCheck.HealthCheckSeverity.Error))
            {
                // One line per failing row.
                var lines = new System.Collections.Generic.List<string>();
                // Walks all results in their given order.
                foreach (var r in results)
                {
                    // Only Warn and Error rows are listed.
                    if (r.Severity == HealthCheck.HealthCheckSeverity.Warn
                     || r.Severity == HealthCheck.HealthCheckSeverity.Error)
                    {
                        // ✕ for errors, ⚠ for warnings.
                        string prefix = r.Severity == HealthCheck.HealthCheckSeverity.Error ? "✕" : "⚠";
                        // The detail is appended after a dash when present.
                        string tail = string.IsNullOrEmpty(r.Detail) ? "" : "  —  " + r.Detail;
                        // Glyph, label and optional detail.
                        lines.Add(prefix + "  " + r.Label + tail);
                    }
                }
                // Leaves the tooltip null when nothing qualified.
                if (lines.Count > 0)
                    tooltip = string.Join("\n", lines);
            }
            // An empty string clears any previous tooltip.
            toolTip.SetToolTip(lblStatusPill, tooltip ?? string.Empty);

            // The pill text width may have changed, so the labels are realigned.
            PanelHeader_Resize(panelHeader, EventArgs.Empty);
        }

        private void UpdateHpro(string hproId)
        {
            // Posted to the UI thread when needed.
            if (InvokeRequired)
            {
                // Re-enters on the UI thread.
                BeginInvoke(new Action(() => UpdateHpro(hproId)));
                // The posted call does the update.
                return;
            }
            // A null or empty ID shows the resource's "none" text; otherwise the ID is formatted
            // into the label.
            lblHpro.Text = string.IsNullOrEmpty(hproId) ? eZdravieServer.Resources.Strings.Menu_Hpro_None
                                                        : string.Format(eZdravieServer.Resources.Strings.Menu_Hpro_Format, hproId);
            // Realigns, because the label width follows its text.
            PanelHeader_Resize(panelHeader, EventArgs.Empty);
        }

        /// <summary>Right-edge alignment for header labels.</summary>
        private void PanelHeader_Resize(object sender, EventArgs e)
        {
            // Right margin in pixels, matching the panel's right padding.
            const int rightPad = 12;
            // Right edge the labels align to.
            int right = panelHeader.ClientSize.Width - rightPad;
            // For example, width 900 and label width 120 give right 888 and Left 768.
            lblHpro.Left = right - lblHpro.Width;
            // The pill sits 16 px left of the HPRO label. With pill width 60, that gives Left 692.
            lblStatusPill.Left = lblHpro.Left - lblStatusPill.Width - 16;

            // Vertical centering for both labels.
            int vCenter = (panelHeader.ClientSize.Height - lblStatusPill.Height) / 2;
            // HPRO label centred the same way.
            int vCenterH = (panelHeader.ClientSize.Height - lblHpro.Height) / 2;
            // Applies the pill's vertical position.
            lblStatusPill.Top = vCenter;
            // Applies the HPRO label's vertical position.
            lblHpro.Top = vCenterH;
        }

        /// <summary>Sidebar selection → render the newly selected section.</summary>
        private async void ListSidebar_SelectedIndexChanged(object sender, EventArgs e)
        {
            // -1 while nothing is selected.
            int idx = listSidebar.SelectedIndex;
            // Clearing the selection does not render.
            if (idx < 0) return;
            // Set before the render so RenderCurrentSectionAsync reads the new index.
            _currentSidebarIdx = idx;

            // The overlay title is the sidebar text, or empty when the index is out of range.
            string title = idx < listSidebar.Items.Count ? listSidebar.Items[idx].ToString() : "";
            // Covers the browser while the section builds.
            ShowOverlay(title);

            // Saved so it can be restored afterwards.
            Cursor oldCursor = this.Cursor;
            // Wait cursor during the render.
            this.Cursor = Cursors.WaitCursor;
            // Render errors are handled inside; the finally block always restores the UI.
            try { await RenderCurrentSectionAsync(); }
            finally
            {
                // No cursor change on a disposed form.
                if (!this.IsDisposed) this.Cursor = oldCursor;
                // Hidden even if the render threw.
                HideOverlay();
            }
        }

        /// <summary>Initial render — HealthChecks section, awaited.</summary>
        private async void InfoForm_Shown(object sender, EventArgs e)
        {
            // Form starts at idx=0; show the overlay during the first render.
            string initialTitle = (listSidebar.SelectedIndex >= 0
                                   && listSidebar.SelectedIndex < listSidebar.Items.Count)
                ? listSidebar.Items[listSidebar.SelectedIndex].ToString()
                : Resources.Strings.Info_Section_HealthChecks;
            // The title follows the current selection, or the health-check title when the index is
            // invalid.
            ShowOverlay(initialTitle);
            // The first render waits for this form to be shown, and the overlay is hidden
            // afterwards.
            try { await RenderCurrentSectionAsync(); }
            finally { HideOverlay(); }
        }

        /// <summary>Show the loading overlay covering htmlInfo. Marshals to UI thread.</summary>
        private void ShowOverlay(string sectionTitle)
        {
            // Does nothing before the overlay exists or after disposal.
            if (IsDisposed || pnlOverlay == null) return;
            // Calls from other threads are posted to the UI thread.
            if (InvokeRequired)
            {
                // The title is passed as the BeginInvoke argument.
                BeginInvoke(new Action<string>(ShowOverlay), sectionTitle);
                // The posted call does the work.
                return;
            }
            // A null title becomes empty.
            lblOverlayTitle.Text = sectionTitle ?? "";
            // Loading text from resources.
            lblOverlayHint.Text = Resources.Strings.Info_Action_Loading;
            // Shows the panel.
            pnlOverlay.Visible = true;
            // Brings the panel in front of the WebBrowser sibling, so it covers the native browser
            // window.
            pnlOverlay.BringToFront();
            // Refresh paints at once, before the render's synchronous work can hold up the UI
            // thread.
            pnlOverlay.Refresh();
        }

        /// <summary>Hide the loading overlay. Marshals to UI thread.</summary>
        private void HideOverlay()
        {
            // Safe to call after disposal.
            if (IsDisposed || pnlOverlay == null) return;
            // Calls from other threads are posted to the UI thread.
            if (InvokeRequired)
            {
                // Re-enters on the UI thread.
                BeginInvoke(new Action(HideOverlay));
                // The posted call does the work.
                return;
            }
            // Reveals the rendered page.
            pnlOverlay.Visible = false;
        }

        /// <summary>
        /// Copies the currently rendered InfoForm page content to the clipboard
        /// as plain text. Tries the rendered DOM text first; if that's empty,
        /// falls back to the raw DocumentText with a tag stripper.
        /// </summary>
        private void CopyDisplayedDataToClipboard()
        {
            // Any failure is only logged; the user gets no message.
            try
            {
                // The rendered text as the browser lays it out, if the DOM is available.
                string text = htmlInfo?.Document?.Body?.InnerText;
                // The fallback strips tags from the raw HTML.
                if (string.IsNullOrEmpty(text))
                {
                    // Null document text becomes empty.
                    string htmlText = htmlInfo?.DocumentText ?? string.Empty;
                    // Each tag becomes a space. For example, "<b>A</b> = 1<br>" gives " A  = 1 ".
                    text = System.Text.RegularExpressions.Regex.Replace(htmlText, @"<[^>]+>", " ");
                    // Entities like &nbsp; become their characters.
                    text = System.Net.WebUtility.HtmlDecode(text);
                    // Runs of spaces and tabs collapse to one.
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]+", " ");
                    // Two or more blank-separated lines collapse to a single empty line, and the
                    // ends are trimmed.
                    text = System.Text.RegularExpressions.Regex.Replace(text, @"(\s*\r?\n\s*){2,}", "\r\n\r\n").Trim();
                }
                // Nothing is copied when the page has no text.
                if (string.IsNullOrEmpty(text)) return;
                // The copy stays available after exit, with 5 retries 100 ms apart if the
                // clipboard is busy.
                Clipboard.SetDataObject(text, true, 5, 100);
                // Confirms the copy in a message box.
                MessageBox.Show(this, Resources.Strings.Info_Action_CopiedToast,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Logged only; no message is shown.
                logger.Error(ex, "CopyDisplayedDataToClipboard failed");
            }
        }

        private void BuildActionsMenu()
        {
            // Rebuilt from scratch each time, so the items never pile up.
            ctxActions.Items.Clear();

            // Diagnostika group
            ctxActions.Items.Add(Resources.Strings.Info_Action_PreviewBundle, null, async (s, e) => await ShowDiagnosticBundlePreviewAsync());
            // Copies the visible page text.
            ctxActions.Items.Add(Resources.Strings.Info_Action_CopyToClipboard, null, (s, e) => CopyDisplayedDataToClipboard());
            // Opens the log viewer with a trace log line first.
            ctxActions.Items.Add(Resources.Strings.Info_Action_Logs, null, (s, e) => {
                // Trace line marking the click.
                logger.Info("LogViewer-trace: menu item 'Logy…' clicked");
                // Modal viewer with the current page HTML.
                ShowLogViewer();
            });
            // Opens or activates the firewall dialog. Failures are logged, not shown.
            ctxActions.Items.Add(Resources.Strings.Firewall_Action_Diagnose, null, (s, e) => {
                // Passes the current monitor, which may be null.
                try { GalsaNia.FirewallDiagDialog.ShowOrActivate(this, SysTrayApp.FirewallMonitor); }
                catch (Exception ex) { logger.Error(ex, "FirewallDiagDialog open"); }
            });
            // Login dialog, without a reload afterwards.
            ctxActions.Items.Add(Resources.Strings.Info_Action_TalvatixLogin, null, (s, e) => ShowMdLoginDialog());

            // Ends the diagnostic group.
            ctxActions.Items.Add(new ToolStripSeparator());

            // Patient group
            ctxActions.Items.Add(Resources.Strings.Info_Action_PatientConsentEid, null, (s, e) => menuEidSuhlasPatient_Click(s, e));
            // Despite its caption key, this item calls menuEidZistitUdaje_Click, which reads
            // patient data from the eID card.
            ctxActions.Items.Add(Resources.Strings.Info_Action_PatientConsentRc,  null, (s, e) => menuEidZistitUdaje_Click(s, e));
            // Patient summary from the eID card.
            ctxActions.Items.Add(Resources.Strings.Info_Action_PatientSummary,    null, (s, e) => menuEidSumar_Click(s, e));

            // PIN group — only show "forget" when something is actually persisted.
            string hproForForget = TryGetHproId();
            // The PIN items appear only when a card ID is readable and the registry holds a value
            // under that ID. The card is read each time the menu is built.
            if (!string.IsNullOrEmpty(hproForForget) && IsPinPersistedInRegistry(hproForForget))
            {
                // Separates the PIN group.
                ctxActions.Items.Add(new ToolStripSeparator());
                // The reveal item asks for the card ID before showing the PIN.
                var showPinItem = new ToolStripMenuItem("Zobraz uložený PIN");
                // The ID is captured when the menu is built.
                showPinItem.Click += (s, e) => ShowPersistedPin(hproForForget);
                // Adds the reveal item.
                ctxActions.Items.Add(showPinItem);
                // The forget item clears the stored PIN.
                var forgetItem = new ToolStripMenuItem("Zabudnúť uložený PIN");
                // Awaited inside the handler, so its own errors are shown there.
                forgetItem.Click += async (s, e) => await ForgetPersistedPinAsync(hproForForget);
                // Adds the forget item.
                ctxActions.Items.Add(forgetItem);
            }

            // App group
            ctxActions.Items.Add(new ToolStripSeparator());
            // Restarts the whole process.
            ctxActions.Items.Add(Resources.Strings.Info_Action_RestartApp, null, (s, e) => Application.Restart());
            // Exits the application, not only this form.
            ctxActions.Items.Add(Resources.Strings.Menu_Quit, null, (s, e) => Application.Exit());
        }

        private static string TryGetHproId()
        {
            // A missing crypto implementation or any exception gives null.
            try { return SysTrayApp.cryptoImpl?.SafeGetHealthProfessionalIdentifier(); }
            catch { return null; }
        }

        private static bool IsPinPersistedInRegistry(string hproId)
        {
            // No ID means nothing is stored.
            if (string.IsNullOrEmpty(hproId)) return false;
            // Registry errors count as not stored.
            try
            {
                // The user key is opened read-only at the SysTrayApp path.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    SysTrayApp.registryPathSc, false))
                    return k != null && k.GetValue(hproId) != null;
            }
            catch (Exception ex)
            {
                // Logs the path that failed.
                logger.Warn(ex, "IsPinPersistedInRegistry: failed to read {0}", SysTrayApp.registryPathSc);
                // Treated as not stored.
                return false;
            }
        }

        // Decrypts the persisted PIN via PinProtection.
        // Returns null on registry miss or decrypt fail.
        private static string ReadPersistedPin(string hproId)
        {
            // No ID gives no PIN.
            if (string.IsNullOrEmpty(hproId)) return null;
            // Any failure, including decryption, gives null.
            try
            {
                // The same key IsPinPersistedInRegistry checks.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    SysTrayApp.registryPathSc, false))
                {
                    // A missing key gives null.
                    if (k == null) return null;
                    // The value is stored under the card ID as its name.
                    var enc = k.GetValue(hproId)?.ToString();
                    // A missing value gives null.
                    if (enc == null) return null;
                    // Decrypts the stored text.
                    return PinProtection.Unprotect(enc);
                }
            }
            catch (Exception ex)
            {
                // Logs the ID only, not the PIN.
                logger.Warn(ex, "ReadPersistedPin: failed for {0}", hproId);
                // Callers treat null as "could not read".
                return null;
            }
        }

        private async Task ShowPinEntryDialogAsync()
        {
            // Reached with Ctrl+Shift+click on Actions.
            string hproId = TryGetHproId();
            // Without a card ID there is nothing to attach a PIN to.
            if (string.IsNullOrEmpty(hproId))
            {
                // Tells the user no card is inserted.
                MessageBox.Show(this, "Nie je vložená HPRO karta.", "PIN",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // No dialog is shown.
                return;
            }

            // Tells the dialog whether a stored PIN already exists.
            bool alreadyStored = IsPinPersistedInRegistry(hproId);
            // Disposed when the flow ends.
            using (var dlg = new Ui.PinEntryDialog(hproId, alreadyStored))
            {
                // Cancelling changes nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Both steps share one error message.
                try
                {
                    // Push the new PIN into the live cryptoImpl, then persist it
                    // (or clear the persisted one) depending on the user's choice.
                    SysTrayApp.cryptoImpl.rememberPin(dlg.Pin, hproId);
                    // An empty string when the user does not want to persist, which clears any
                    // stored entry, as the forget flow relies on.
                    await SysTrayApp.RememberPinInAppAsync(
                        dlg.PersistPermanently ? dlg.Pin : "", hproId);
                }
                catch (Exception ex)
                {
                    // Logged and shown to the user.
                    logger.Error(ex, "PIN entry save failed");
                    // Shows the exception message.
                    MessageBox.Show(this, "Uloženie PINu zlyhalo: " + ex.Message, "PIN",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private async Task ForgetPersistedPinAsync(string hproId)
        {
            // Success and failure each end with a message box.
            try
            {
                // Forget = blank PIN via the normal flow, which removes the persisted entry.
                await SysTrayApp.RememberPinInAppAsync("", hproId);
                // Confirms the deletion.
                MessageBox.Show(this, "Trvalo uložený PIN bol zmazaný.", "PIN",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Logged with the exception.
                logger.Error(ex, "Forget stored PIN failed");
                // Shows the exception message.
                MessageBox.Show(this, "Nepodarilo sa zmazať PIN: " + ex.Message, "PIN",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Modal flow: prompt for HPRO ID, verify match, decrypt persisted
        // PIN, show in plaintext.
        private void ShowPersistedPin(string hproId)
        {
            // Filled only when the user confirms the prompt.
            string entered;
            // The prompt gets the expected card ID.
            using (var dlg = new Ui.CardIdPromptDialog(hproId))
            {
                // Cancelling reveals nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Taken before the dialog is disposed.
                entered = dlg.EnteredText;
            }
            // Case is ignored and the stored ID is trimmed, but the entered text is compared as
            // typed.
            if (!string.Equals(entered, hproId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // A mismatch shows a warning and stops.
                MessageBox.Show(this, "Nesprávne heslo.", "PIN",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Nothing is read from the registry.
                return;
            }
            // Null on a registry miss or a decrypt failure.
            var pin = ReadPersistedPin(hproId);
            // Both cases show the same error.
            if (pin == null)
            {
                // Generic failure text.
                MessageBox.Show(this, "Nepodarilo sa načítať uložený PIN.", "PIN",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Stops before showing anything.
                return;
            }
            // Shows the decrypted PIN in plain text.
            MessageBox.Show(this, "Uložený PIN: " + pin, "PIN",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Yes means run the remote test suite before building the protocol.
        /// </summary>
        private bool AskRunNcziDiagnostics()
        {
            // The NCZI round-trip is opt-in: ask the user before running it.
            return MessageBox.Show(this,
                Resources.Strings.Info_Diag_RunNczi_Prompt,
                Resources.Strings.Info_Diag_RunNczi_Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes;
        }

        /// <summary>Build the prepend block: empty when the user declined the
        /// NCZI dialog, otherwise a full <see cref="SysTrayApp.RunTestsAsync"/>
        /// report with warnings/errors highlighted.</summary>
        private async Task<string> BuildDiagnosticPrependAsync(bool runDiag)
        {
            // Empty when the user declined.
            if (!runDiag) return "";
            // Unlike the worker's test path, a failure here becomes a warning line rather than an
            // exception.
            try
            {
                // Runs the full test suite.
                TestResult diag = await SysTrayApp.RunTestsAsync();
                // Builds the prepend block.
                var sb = new System.Text.StringBuilder();
                // Label followed by the report HTML.
                sb.Append("<b>Diagnostika:</b><br/>").Append(diag.html);
                // Errors are listed only when there are any.
                if (diag.errors.Count > 0)
                {
                    // Errors joined one per line inside the warn block.
                    sb.Append("<br/><div class='warn'>")
                      .Append(string.Join("<br/>", diag.errors))
                      .Append("</div>");
                }
                // Rule separating the block from the protocol.
                sb.Append("<hr/>");
                // Returned ready to prepend.
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Logged with the stack trace.
                logger.Error(ex, "RunTestsAsync failed while building diagnostic protocol");
                // The encoded message appears in the protocol.
                return "<b>Diagnostika:</b> <span class='warn'>NCZI diagnostika zlyhala: "
                     + System.Net.WebUtility.HtmlEncode(ex.Message) + "</span><hr/>";
            }
        }

        // Opens the diagnostic preview dialog and fills it once the protocol is built.
        private System.Threading.Tasks.Task ShowDiagnosticBundlePreviewAsync()
        {
            // Asked before the dialog opens, so the question never appears behind it.
            bool runDiag = AskRunNcziDiagnostics();
            // No explicit Owner.
            var dlg = new DiagnosticPreviewDialog();
            // Build HTML off the UI thread so the dialog's first paint isn't blocked.
            Task.Run(async () =>
            {
                // Runs on the thread pool, with the optional tests first.
                string prepend = await BuildDiagnosticPrependAsync(runDiag);
                // The full protocol with the prepend at the top.
                return await RefreshDataAsync(prepend);
            }).ContinueWith(t =>
            {
                // A fault shows its base exception message in the dialog.
                if (t.IsFaulted)
                {
                    // Unwraps the AggregateException.
                    var ex = t.Exception?.GetBaseException();
                    // Logs the unwrapped exception.
                    logger.Error(ex, "ShowDiagnosticBundlePreviewAsync: build failed");
                    // Falls back to "unknown error" when there is no message.
                    dlg.SetError(ex?.Message ?? "unknown error");
                }
                else
                {
                    // The finished protocol goes into the dialog.
                    dlg.SetHtml(t.Result);
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

            // The modal loop keeps pumping messages, so the continuation can fill the dialog while
            // it is open. The method returns only after the dialog closes.
            using (dlg) dlg.ShowDialog(this);
            // Already completed, since the work above was not awaited.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void BtnActions_Click(object sender, EventArgs e)
        {
            // Ctrl+Shift+click opens the PIN entry instead of the menu.
            if (System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Control)
             && System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Shift))
            {
                // Not awaited; the dialog is modal on its own.
                _ = ShowPinEntryDialogAsync();
                // Skips the menu.
                return;
            }
            // Refreshes the PIN items for the card inserted now.
            BuildActionsMenu();
            // Open upward so the popup doesn't run off the bottom of the Info window.
            ctxActions.Show(btnActions, new Point(0, -ctxActions.PreferredSize.Height));
        }

        private async void BtnSendBundle_Click(object sender, EventArgs e)
        {
            // Stops unless the user accepts the consent prompt for a protocol-only bundle.
            if (!Ui.SendBundleConsent.Confirm(this, Ui.SendBundleConsent.BundleKind.InfoProtocolOnly))
                return;

            // Asked after consent and before the button changes state.
            bool runDiag = AskRunNcziDiagnostics();

            // Restored in the finally block.
            string originalText = btnSendBundle.Text;
            // Blocks repeated uploads while this one runs.
            btnSendBundle.Enabled = false;
            // Shows the working caption.
            btnSendBundle.Text = Resources.Strings.Info_Btn_SendBundle_Working;

            // Stays null if the build fails, so the finally block deletes nothing.
            string tempFile = null;
            // Build, write and upload failures all lead to the failure caption.
            try
            {
                // The tests run on the thread pool; the protocol build below resumes on the UI
                // context.
                string prepend = await Task.Run(() => BuildDiagnosticPrependAsync(runDiag));
                // Full protocol, without fast mode.
                string html = await RefreshDataAsync(prepend);

                // Temporary file named by local time. For example, a save at 14:03:07 ends in
                // "-140307.html".
                tempFile = Path.Combine(Path.GetTempPath(),
                    "ezdravie-protocol-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html");
                // Written as UTF-8 to match the page's encoding.
                File.WriteAllText(tempFile, html, System.Text.Encoding.UTF8);

                // May be null; then the title has no bracketed label.
                string identityLabel = ValdaTro.Metrics.GetLastIdentityLabel();
                // Uploads the file under a title built from the label.
                string url = await SupportUploader.UploadAsync(
                    identityLabel != null ? $"eZdravieServer protokol [{identityLabel}]" : "eZdravieServer protokol",
                    tempFile, "protocol", identityLabel);

                // A null URL means the upload failed without throwing.
                if (url != null)
                {
                    // Shows the returned URL on the button.
                    btnSendBundle.Text = string.Format(Resources.Strings.Info_Btn_SendBundle_Done_Format, url);
                    // Keeps the result visible for 5 s while the button stays disabled.
                    await Task.Delay(5000);
                }
                else
                {
                    // Failure caption.
                    btnSendBundle.Text = Resources.Strings.Info_Btn_SendBundle_Failed;
                    // Shown for 3 s.
                    await Task.Delay(3000);
                }
            }
            catch (Exception ex)
            {
                // Logged with the stack trace.
                logger.Error(ex, "SupportUploader.UploadAsync failed");
                // Same failure caption as a null URL.
                btnSendBundle.Text = Resources.Strings.Info_Btn_SendBundle_Failed;
                // Shown for 3 s.
                await Task.Delay(3000);
            }
            finally
            {
                // The temporary file is removed on every path; a delete failure is ignored.
                if (tempFile != null) { try { File.Delete(tempFile); } catch { /* ignore */ } }
                // A closed form is not touched.
                if (!IsDisposed)
                {
                    // Restores the original caption.
                    btnSendBundle.Text = originalText;
                    // Re-enables the button.
                    btnSendBundle.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Opens the card explorer modally.
        /// </summary>
        private void BtnCard_Click(object sender, EventArgs e)
        {
            // Card button opens the standalone Card Explorer (eID PIN unlock + read).
            ShowCardExplorer();
        }

        /// <summary>
        /// One static logger shared by all instances, including the static helpers above.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
