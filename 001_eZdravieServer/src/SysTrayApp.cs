/*
 * Runs the tray-resident front end of a local server process: it builds the tray icon and its
 * context menu, starts background workers when the form loads, and handles the menu commands. The
 * constructor reads settings and command-line options, builds the menu and starts a 5-second
 * header refresh; OnLoad then hides the form and starts the auto-updater, the unpin thread, the
 * gRPC server and a named-pipe listener. Log-level changes go through EnabledMinLevelForAllRules,
 * which updates the NLog rules, the saved setting and the menu check marks together. The Run
 * registry key, user settings and a per-user registry path hold state that lasts across runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using AutoUpdaterDotNET;
using ValdaTro;
using Newtonsoft.Json;
using Grpc.Core;
using Timer = System.Windows.Forms.Timer;
using eZdravieServer.Properties;
using System.Text.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Ookii.Dialogs.WinForms;
using eZdravieServer.Resources;

namespace eZdravieServer
{
    public partial class SysTrayApp : Form
    {
        private static void FixSmartCard()
        {
            // The scheduled task is imported from the XML file next to the executable only when it
            // is missing, so later calls just run the existing task.
            if (!Utils.WinTaskExists("OtvoreneEzdravieFixSmardCard"))
            {
                Utils.WinTaskImport("OtvoreneEzdravieFixSmardCard", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OtvoreneEzdravieFixSmardCard.xml"));
            }
            Utils.WinTaskRun("OtvoreneEzdravieFixSmardCard");
        }

        /// <summary>
        /// enable or disable app autorun at Windows startup
        /// </summary>
        /// <param name="enable">enable autorun</param>
        /// <returns>true if autorun is enabled</returns>
        public static bool HandleAutorun(bool enable)
        {
            // The assembly name is used as the value name under the Run key, both when writing and
            // when deleting it, so the two branches always touch the same entry.
            var executingAssembly = Assembly.GetExecutingAssembly();
            // CreateSubKey opens the key, or creates it if absent, with write access, which both
            // SetValue and DeleteValue need.
            var registryKey =
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            if (enable)
            {
                var argumentsList = new List<string>();
                // skipNext is 0 before the first argument, which is the executable path; it is 1
                // for a normal argument and 2 for the value that follows -a/--autorun.
                var skipNext = 0;
                foreach (var argument in Environment.GetCommandLineArgs())
                {
                    if (skipNext == 0)
                    {
                        // Only the executable path is quoted, so a path with spaces stays one
                        // token; later arguments are copied without quotes.
                        argumentsList.Add("\"" + argument + "\"");
                        skipNext = 1;
                        continue;
                    }
                    else if (skipNext == 2)
                    {
                        skipNext = 1;
                        continue;
                    }
                    // The autorun switch and the argument after it are dropped so the stored
                    // command does not carry them. For example, app.exe -a 1 --foo is stored as
                    // "app.exe" --foo.
                    if (argument == "-a" || argument == "--autorun")
                    {
                        skipNext = 2;
                        continue;
                    }
                    argumentsList.Add(argument);
                }

                string arguments = String.Join(" ", argumentsList);

                logger.Info("setting autorun to: {0}", arguments);
                registryKey.SetValue(executingAssembly.GetName().Name, arguments);
            }
            else
            {
                logger.Info("removing autorun key");
                try
                {
                    // DeleteValue throws ArgumentException when the value does not exist; that
                    // case is only logged, so turning autorun off twice is harmless.
                    registryKey.DeleteValue(executingAssembly.GetName().Name);
                }
                catch (ArgumentException ex)
                {
                    logger.Debug(ex, "Autorun registry value '{0}' was not found (already removed)", executingAssembly.GetName().Name);
                }
            }
            registryKey.Close();
            // The result is the requested state, not one read back from the registry; OnAutoStart
            // uses it to set the menu check mark.
            return enable;
        }

        public static void EnabledMinLevelForAllRules(LogLevel minLevel, bool persist = true)
        {
            // Each rule is set to log from minLevel up to Fatal. The rule whose logger name
            // pattern is WebView2 is changed only while its menu item is checked, so switching the
            // global level does not silently enable it.
            foreach (var loggingRule in LogManager.Configuration.LoggingRules)
            {
                if (loggingRule.LoggerNamePattern == "WebView2" && _menuWebView2Log?.Checked != true) continue; // interné logovanie len zapnuté v menu
                loggingRule.SetLoggingLevels(minLevel, LogLevel.Fatal);
            }
            // ReconfigExistingLoggers is needed so loggers that already exist pick up the new
            // levels; without it only newly created loggers would see the change.
            LogManager.ReconfigExistingLoggers();
            // persist is false when the level comes from the saved setting at startup, which
            // avoids writing back the value just read.
            if (persist)
            {
                Properties.Settings.Default.LogLevel = minLevel.Name;
                Properties.Settings.Default.Save();
            }
            // _currentLogLevel is the level OnToggleWebView2Logging applies when that rule is
            // turned on, so it must be updated here along with the rules.
            _currentLogLevel = minLevel;
            UpdateLogLevelMenuChecks();
            logger.Info("Log level changed to {0}", minLevel.Name);
        }

        private static void UpdateLogLevelMenuChecks()
        {
            // The menu reference is null until the constructor builds the log-level submenu, so
            // calls made before then only change state.
            if (_menuLogLevelRef == null) return;
            foreach (var item in _menuLogLevelRef.DropDownItems.OfType<ToolStripMenuItem>())
            {
                // A check mark is set by comparing each item's text with the level name, which
                // works because the level items are labelled with the exact NLog names Trace
                // through Off.
                item.Checked = item.Text == _currentLogLevel.Name;
            }
        }

        public static LogLevel GetCurrentLogLevel()
        {
            return _currentLogLevel;
        }

        private static void LoadSavedLogLevel()
        {
            try
            {
                string saved = Properties.Settings.Default.LogLevel;
                // Mono ukladá nezmenenú predvolenú hodnotu ako prázdnu: platí predvolená (Info)
                if (string.IsNullOrEmpty(saved)) saved = (string)Properties.Settings.Default.Properties["LogLevel"].DefaultValue;
                if (!string.IsNullOrEmpty(saved))
                {
                    // LogLevel.FromString throws on an unknown name; the catch below then falls
                    // back to Info, but only for the tracked level and the check marks, not for
                    // the NLog rules.
                    EnabledMinLevelForAllRules(LogLevel.FromString(saved), persist: false);
                    logger.Info("Loaded saved log level: {0}", saved);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to load saved log level, using default Info");
                _currentLogLevel = LogLevel.Info;
                UpdateLogLevelMenuChecks();
            }
        }

        private void OnToggleWebView2Logging(object sender, EventArgs e)
        {
            // The new state is the inverse of the current check mark, and the mark is flipped
            // before the rule is changed, so EnabledMinLevelForAllRules sees the new state on
            // later level changes.
            bool enable = !_menuWebView2Log.Checked;
            _menuWebView2Log.Checked = enable;

            var rule = LogManager.Configuration.LoggingRules
                .FirstOrDefault(r => r.LoggerNamePattern == "WebView2");
            if (rule != null)
            {
                if (enable)
                {
                    // When enabled, the rule gets the same range as every other rule, from the
                    // current global level up to Fatal.
                    rule.SetLoggingLevels(_currentLogLevel, LogLevel.Fatal);
                }
                else
                {
                    // Disabling clears every level from Trace through Fatal, which turns the rule
                    // fully off regardless of the global level.
                    rule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
                }
                LogManager.ReconfigExistingLoggers();
                logger.Info("WebView2 logging {0}", enable ? "enabled" : "disabled");
            }
        }

        /// <summary>
        /// Returns the current log file path from NLog configuration, or null if not available.
        /// </summary>
        public static string getLogFilePath()
        {
            // Only a target registered under the name logfile is considered; any other
            // configuration yields null.
            var target = LogManager.Configuration.FindTargetByName("logfile");
            if (target == null) return null;

            // Handle direct FileTarget or AsyncTargetWrapper wrapping a FileTarget
            FileTarget fileTarget = target as FileTarget;
            if (fileTarget == null && target is AsyncTargetWrapper atw)
                fileTarget = atw.WrappedTarget as FileTarget;

            if (fileTarget == null) return null;

            // Render the FileName layout with a fresh LogEventInfo
            var logEvent = new LogEventInfo { TimeStamp = DateTime.Now };
            // The FileName layout is rendered with an event stamped now, so a date-based file name
            // resolves to today's file. Path.GetFullPath resolves a relative result against the
            // process's current directory.
            string rendered = fileTarget.FileName.Render(logEvent);
            return rendered != null ? Path.GetFullPath(rendered) : null;
        }

        /// <summary>
        /// Four slots, one per language menu entry.
        /// </summary>
        private ToolStripMenuItem[] menuLanguageItems = new ToolStripMenuItem[4];
        private bool keepUnpinRunning = true;

        /// <summary>
        /// The HTTPS port starts at the default and is guarded by _httpsLock, so reads and changes
        /// from different threads go through that lock.
        /// </summary>
        private int _httpsPort = DefaultHttpsPort;
        private readonly object _httpsLock = new object();

        /// <summary>
        /// Port for the gRPC server, initialised to the default gRPC port.
        /// </summary>
        private int serverPort = DefaultGrpcPort;

        public string lastHealthProfessionalIdentifier
        {
            get
            {
                // Opening with CreateSubKey makes sure the key exists, so both the write and the
                // fallback read succeed on first use.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    // When the crypto layer can supply an identifier it is stored under the value
                    // last, so a later call without a card or session still returns the most
                    // recent one.
                    string hpro = cryptoImpl?.SafeGetHealthProfessionalIdentifier();
                    if (hpro != null)
                    {
                        key.SetValue("last", hpro);
                        return hpro;
                    }
                    // With neither a live identifier nor a stored one, the getter returns an empty
                    // string, never null.
                    return key.GetValue("last", "").ToString();
                }
            }
        }

        private string autoUpdateUrlWithInfo
        {
            get
            {
                UriBuilder builder = new UriBuilder(autoUpdateUrl);
                string qs = ((builder.Query.Length > 0) ? "&" : "")
                            + "ezdravie=" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string hpro = lastHealthProfessionalIdentifier;
                // Because the getter never returns null, the identifier parameter is always
                // appended, with an empty value when nothing is known.
                if (hpro != null) qs += "&x-talvatix-infos=" + hpro;

                // UriBuilder.Query includes the leading '?', so it is trimmed before the new
                // parameters are appended and the query is assigned back.
                builder.Query = builder.Query.TrimStart('?') + qs;
                return builder.Uri.ToString();
            }
        }

        public SysTrayApp()
        {
            // The static TrayInstance is set first so other code can reach the tray form while the
            // rest of the constructor runs.
            TrayInstance = this;
            ShowInTaskbar = false;

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = versionInfo.FileVersion;

            // Inicializácia global noOverlay aby UpdateMenuHeaders mohol používať
            noOverlay = Properties.Settings.Default.NoOverlay;
            // A command-line request to skip the overlay overrides the saved setting for this run
            // only; the setting itself is not changed.
            if (cmdOptions.NoOverlay)
                noOverlay = true;

            connectivityType = "ssl";

            // The autoUpdater option decides the update source. A value of 0 disables updates, a
            // value starting with http replaces the URL, any other non-empty value is appended to
            // the default URL as a path segment, and an empty value defers to GetUpdateServer.
            if (cmdOptions.autoUpdater.Equals("0"))
            {
                useAutoUpdater = false;
            }
            else
            {
                // Development mode disables updates unless the option turned them off already.
                useAutoUpdater = !IsInDevelopmentMode;

                if (!cmdOptions.autoUpdater.Equals(""))
                {
                    if (cmdOptions.autoUpdater.StartsWith("http"))
                    {
                        autoUpdateUrl = cmdOptions.autoUpdater;
                    }
                    else
                    {
                        autoUpdateUrl = autoUpdateUrl + "/" + cmdOptions.autoUpdater;
                    }
                }
                else
                {
                    string updateServer = GetUpdateServer();
                    if (!string.IsNullOrEmpty(updateServer))
                    {
                        // A configured update server of 0 disables updates, the same way the
                        // command-line value does.
                        if (updateServer.Equals("0"))
                        {
                            useAutoUpdater = false;
                        }
                        else {
                            autoUpdateUrl = updateServer;
                        }
                    }

                }
            }


            // This sets TLS 1.2 as the only protocol for every HttpWebRequest-based connection in
            // the process, including update downloads.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            trayMenu = new ContextMenuStrip();

            // Aplikuj navrhovaý systém na kontextové menu tray ikony.
            trayMenu.Renderer = new ToolStripProfessionalRenderer(new TrayMenuColors())
            {
                RoundedEdges = false,
            };
            trayMenu.Font = eZdravieServer.Ui.UiTheme.Body;

            // Header položky (zobrazujú aktuálny stav)
            menuStatusHeader = new ToolStripLabel(Strings.Menu_Status_Initializing)
            {
                Enabled = false,
                Font = eZdravieServer.Ui.UiTheme.BodyBold
            };
            menuHproHeader = new ToolStripLabel(Strings.Menu_Hpro_None)
            {
                Enabled = false,
                Font = eZdravieServer.Ui.UiTheme.Body,
                ForeColor = eZdravieServer.Ui.UiTheme.TextSecondary
            };
            trayMenu.Items.Add(menuStatusHeader);
            trayMenu.Items.Add(menuHproHeader);
            trayMenu.Items.Add(new ToolStripSeparator());

            // Diagnostics submenu (registrácia / verejný kľúč handshake)
            menuDiagnostics = new ToolStripMenuItem(Strings.Menu_Diagnostics);
            // The status text shows a placeholder until UpdateDiagnosticsMenuAsync replaces it.
            menuDiagStatus = new ToolStripMenuItem(string.Format(Strings.Menu_Diag_State_Format, "…")) { Enabled = false };
            menuDiagCopyKey = new ToolStripMenuItem(Strings.Menu_Diag_CopyKey, null, OnCopyDiagPublicKey);

            var menuDiagRegister = new ToolStripMenuItem(Strings.Menu_Diag_Register, null, OnDiagRegister);

            // Menu subitems for firewall/logs/cards
            menuDiagFirewall = new ToolStripMenuItem(Strings.Menu_Diag_Firewall, null, OnFirewallDiagFromTray);
            menuDiagLogs = new ToolStripMenuItem(Strings.Menu_Diag_Logs, null, OnLogsFromTray);
            menuDiagCards = new ToolStripMenuItem(Strings.Menu_Diag_Cards, null, OnCardsFromTray);

            menuDiagnostics.DropDownItems.AddRange(new ToolStripItem[]
            {
                menuDiagStatus,
                menuDiagCopyKey,
                menuDiagRegister,
                new ToolStripSeparator(),
                menuDiagFirewall,
                menuDiagLogs,
                menuDiagCards
            });
            trayMenu.Items.Add(menuDiagnostics);

            // Start diagnostics check (non-blocking)
            _ = UpdateDiagnosticsMenuAsync();

            menuMdConnection = new ToolStripMenuItem(Strings.Menu_TalvatixServer);
            trayMenu.Items.Add(menuMdConnection);
            RebuildMdConnectionMenu();

            // The connection event may be raised off the UI thread, so the rebuild is marshalled
            // with BeginInvoke when needed, because menu items must only be touched on the UI
            // thread.
            TalvatixMdAuthManager.Instance.ConnectionChanged += (s, e) =>
            {
                if (InvokeRequired) BeginInvoke((Action)RebuildMdConnectionMenu);
                else RebuildMdConnectionMenu();
            };

            menuPatient = new ToolStripMenuItem(Strings.Menu_PatientConsent);
            menuPatient.DropDownItems.Add(Strings.Menu_PatientConsent_Ppp, null, (o, args) => setPatientConfirmation(0));
            menuPatient.DropDownItems.Add(Strings.Menu_PatientConsent_Eid, null, (o, args) => setPatientConfirmation(1));
            // The handler receives the clicked item as the sender so
            // SetPatientConfirmationWithoutPin can toggle its check mark; its initial state comes
            // from the saved setting.
            var tsMenuWithouPin = new ToolStripMenuItem(Strings.Menu_PatientConsent_NoPin, null, (o, args) => SetPatientConfirmationWithoutPin((ToolStripMenuItem) o))
            {
                Checked = Properties.Settings.Default.PatientConfirmationWithouPIN
            };
            menuPatient.DropDownItems.Add(tsMenuWithouPin);
            trayMenu.Items.Add(menuPatient);
            setPatientConfirmation(100); // default confirmation type - PIN from card
            trayMenu.Items.Add(new ToolStripSeparator());

            menuSettings = new ToolStripMenuItem(Strings.Menu_Settings);

            // The key is opened read-only only to find out whether autorun is registered; the item
            // starts checked when the value under the assembly name exists.
            using var runKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false);
            menuAutoStart = new ToolStripMenuItem(Strings.Menu_Settings_Autostart, null, OnAutoStart)
            {
                Checked = runKey?.GetValue(Assembly.GetExecutingAssembly().GetName().Name) != null
            };

            menuNoOverlay = new ToolStripMenuItem(Strings.Menu_Settings_NoOverlay, null, OnNoOverlay)
            {
                Checked = noOverlay
            };

            menuLogLevel = new ToolStripMenuItem(Strings.Menu_Settings_LogLevel);
            // Each entry persists its level, because EnabledMinLevelForAllRules is called with the
            // default persist of true.
            menuLogLevel.DropDownItems.Add("Trace", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Trace));
            menuLogLevel.DropDownItems.Add("Debug", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Debug));
            menuLogLevel.DropDownItems.Add("Info", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Info));
            menuLogLevel.DropDownItems.Add("Warn", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Warn));
            menuLogLevel.DropDownItems.Add("Error", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Error));
            menuLogLevel.DropDownItems.Add("Off", null, (o, args) => EnabledMinLevelForAllRules(LogLevel.Off));
            menuLogLevel.DropDownItems.Add(new ToolStripSeparator());
            _menuWebView2Log = new ToolStripMenuItem(Strings.Menu_Settings_LogLevel_Internal, null, OnToggleWebView2Logging)
            {
                Checked = false
            };
            menuLogLevel.DropDownItems.Add(_menuWebView2Log);
            // _menuLogLevelRef must be assigned before LoadSavedLogLevel so the loaded level can
            // set the check marks. The WebView2 item already exists unchecked at that point, so
            // its rule stays off at startup.
            _menuLogLevelRef = menuLogLevel;
            LoadSavedLogLevel();

            menuSettings.DropDownItems.AddRange(new ToolStripItem[] { menuAutoStart, menuNoOverlay, new ToolStripSeparator(), menuLogLevel });
            trayMenu.Items.Add(menuSettings);

            menuLanguage = BuildLanguageMenu();
            trayMenu.Items.Add(menuLanguage);

            trayMenu.Items.Add(new ToolStripSeparator());

            var menuInfoItem = new ToolStripMenuItem(Strings.Menu_Info, null, OnInfo)
            {
                Font = new Font(eZdravieServer.Ui.UiTheme.Body, FontStyle.Bold)
            };
            trayMenu.Items.Add(menuInfoItem);

            // The update item is added only when updates are enabled, which keeps it consistent
            // with OnLoad starting the updater.
            if (useAutoUpdater)
            {
                trayMenu.Items.Add(new ToolStripMenuItem(Strings.Menu_CheckUpdate, null, OnCheckUpdate));
            }

            // Application.Restart raises the normal exit path and then starts a new instance with
            // the same command line.
            trayMenu.Items.Add(new ToolStripMenuItem(Strings.Menu_RestartApp, null, (s, e) => Application.Restart()));

            trayMenu.Items.Add(new ToolStripSeparator());

            trayMenu.Items.Add(new ToolStripMenuItem(Strings.Menu_Quit, null, OnExit));
            

            trayIcon = new NotifyIcon();
            trayIcon.Text = BuildTooltipText();
            trayIcon.Icon = eZdravieServer.Properties.Resources.TrayIcon;
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += OnInfo;
            trayIcon.BalloonTipClicked += OnTrayBalloonTipClicked;

            // A Windows Forms timer ticks on the UI thread, so UpdateMenuHeaders can change menu
            // labels directly every 5 seconds. The direct call below fills the headers right away
            // instead of after the first tick.
            var menuTimer = new Timer { Interval = 5000 };
            menuTimer.Tick += (s, e) => UpdateMenuHeaders();
            menuTimer.Start();
            UpdateMenuHeaders();
        }

        protected void StartAutoupdate()
        {
            logger.Info("starting autoupdater");
            // The handlers are attached before the first Start, so the first check also goes
            // through the custom parsing and prompt. StartAutoupdate is called once from OnLoad,
            // so they are attached once.
            AutoUpdater.RunUpdateAsAdmin = true;
            AutoUpdater.ParseUpdateInfoEvent += AutoUpdaterOnParseUpdateInfoEvent;
            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.Start(autoUpdateUrlWithInfo);

            // repeating autoupdate request
            autoUpdateTimer = new System.Timers.Timer
            {
                Interval = 3 * 60 * 60 * 1000, // 3h
                SynchronizingObject = this
            };
            autoUpdateTimer.Elapsed += (a, b) =>
            {
                logger.Info("starting scheduled autoupdater");
                AutoUpdater.Start(autoUpdateUrlWithInfo);
            };
            autoUpdateTimer.Start();
        }

        private void OnCheckUpdate(object sender, EventArgs e)
        {
            logger.Info("manually started autoupdater");
            AutoUpdater.Start(autoUpdateUrlWithInfo);

        }

        /// <summary>
        /// A null argument means the update information could not be fetched; otherwise the user is
        /// prompted only for optional updates.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args != null)
            {
                if (args.IsUpdateAvailable)
                {
                    DialogResult dialogResult;
                    // A mandatory update skips the prompt and goes straight to the download, as if
                    // the user had agreed.
                    if (args.Mandatory.Value)
                    {
                        dialogResult = DialogResult.Yes;
                    }
                    else
                    {
                        dialogResult = MessageBox.Show($"Je dostupná nová verzia {args.CurrentVersion} aplikácie Talvatix eZdravie Server. Používate verziu {args.InstalledVersion}. Chcete aktualizovať aplikáciu teraz?", @"Aktualizácia dostupná",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                    }

                    if (dialogResult.Equals(DialogResult.Yes))
                    {
                        try
                        {
                            // DownloadUpdate returns true when the installer has been started, and
                            // the app then exits so the installer can replace its files.
                            if (AutoUpdater.DownloadUpdate(args))
                            {
                                Application.Exit();
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.Message, exception.GetType().ToString(), MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                }
            }
            else
            {
                logger.Warn(
                    @"There is a problem reaching update server please check your internet connection and try again later.");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The exit handler is attached here rather than in the constructor, so it runs only
            // for a form that has actually loaded.
            Application.ApplicationExit += OnApplicationExit;
            Visible = false;
            // The deferred Hide runs after loading finishes, so the form stays hidden even where
            // setting Visible in OnLoad has no effect.
            BeginInvoke((Action)Hide); // Mono: Visible = false počas OnLoad okno neskryje

            if (useAutoUpdater)
            {
                StartAutoupdate();
            }

            // C# assembly
            Assembly assembly = Assembly.GetExecutingAssembly();

            // The bundled PIN prompt image is scaled into a 300 by 50 bitmap that is kept in
            // overlayBitmap; the resource stream, the source image and the Graphics are disposed
            // right after drawing.
            int overlayWidth = 300;
            int overlayHeight = 50;

            overlayBitmap = new Bitmap(overlayWidth, overlayHeight);

            using (Stream resStream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources.zadaj_pin.png"))
            using (Bitmap enterPin = new Bitmap(resStream))
            using (Graphics graph = Graphics.FromImage(overlayBitmap))
            {
                graph.DrawImage(enterPin, 0, 0, overlayWidth, overlayHeight);
                
            }
                    

            // keep unpin secure window running
            if (enableUnpin || enableSecWinOnTop)
            {
                // The unpin worker starts when either unpin or the secure-window-on-top option is
                // enabled; enableUnpin tells runUnpin which of the two duties to perform.
                unpinThread = new Thread(() => {
                    runUnpin(enableUnpin);
                });

                // A background thread does not keep the process alive, so the app can exit while
                // runUnpin is still looping.
                unpinThread.IsBackground = true;
                unpinThread.Start(); 
            } 

            // start gRPC server — UI ostáva responzívna, server beží na pozadí
            Task.Run(async () => await ServerRunAsync());
            StartNamedPipeListener();


            if (cmdOptions.ShowInfo)
            {
                // The ezRc value is passed as the sender because OnInfo uses a string sender as
                // the argument for a new InfoForm.
                OnInfo(cmdOptions.ezRc, null);
            }

            // --mdurl: First-run MD login dialog (opened non-modal after tray is ready)
            if (!string.IsNullOrEmpty(cmdOptions.MdUrl))
            {
                // Deferring with BeginInvoke opens the login dialog only after loading has
                // completed and the tray is set up.
                BeginInvoke((Action)(() => ShowMdLoginDialog(cmdOptions.MdUrl, false)));
            }

            logger.Info("initialization finished");

            base.OnLoad(e);
        }

        private void StartNamedPipeListener()
        {
            Task.Run(async () =>
            {
                // A new server stream is created on each pass, and with one allowed instance only
                // one client is served at a time; the loop then waits for the next connection.
                while (true)
                {
                    try
                    {
                        using var server = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous
                        );

                        await server.WaitForConnectionAsync();

                        using var reader = new StreamReader(server, Encoding.UTF8);
                        // ReadToEndAsync finishes when the client closes its end, so each
                        // connection carries exactly one message.
                        string message = await reader.ReadToEndAsync();

                        if (string.IsNullOrWhiteSpace(message))
                            continue;

                        // The message format is an id, a '|' and a URL. With a limit of two parts
                        // the URL may itself contain '|': abc|x|y gives the id abc and the URL
                        // x|y. Messages without '|' are ignored.
                        var parts = message.Split(new[] { '|' }, 2);
                        if (parts.Length < 2)
                            continue;

                        string myId = parts[0];
                        string url = parts[1];

                        // The pipe loop runs on a pool thread, so the dialog is opened through
                        // BeginInvoke on the UI thread.
                        BeginInvoke((Action)(() =>
                        {
                            ShowMdLoginDialog(url, false);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // toleranciu voči vypadnutiu pipe
                        logger.Warn(ex, "Named pipe listener failed");
                        // The short delay keeps a repeating pipe failure from spinning the loop at
                        // full speed.
                        await Task.Delay(200);
                    }
                }
            });
        }

        private static void SendToRunningInstance(string message)
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect waits up to 3000 ms and throws TimeoutException when no running instance is
            // listening.
            client.Connect(3000);

            using var writer = new StreamWriter(client, Encoding.UTF8);
            // Disposing the writer at the end of the method closes the pipe, which is what lets
            // the listener's ReadToEndAsync return.
            writer.Write(message);
            writer.Flush();
        }

        // fix VPN connection to ezdravie test server
        public void ensureVpn()
        {
            // The VPN client's command-line tool is looked up in the 32-bit Program Files folder;
            // when it is missing, only an error is logged.
            String cli = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                         @"\Cisco\Cisco AnyConnect Secure Mobility Client\vpncli.exe";
            if (File.Exists(cli))
            {
                logger.Info("testing VPN status");
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(cli);

                ProcessStartInfo procStartInfo = new ProcessStartInfo
                {
                    FileName = cli,
                    Arguments = "status",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                string result;
                using (Process proc = new Process
                {
                    StartInfo = procStartInfo
                })
                {
                    proc.Start();

                    // Standard output is read to the end before WaitForExit, so a full output
                    // buffer cannot block the child while this thread waits for it.
                    result = proc.StandardOutput.ReadToEnd();

                    // Wait for the process to end
                    proc.WaitForExit();
                }
                // Any status output that lacks the word Connected triggers a connect attempt.
                if (!result.Contains("Connected"))
                {
                    String vpnHost = ConfigurationManager.AppSettings["vpnHost"];
                    logger.Info("connecting VPN to {0}", vpnHost);

                    procStartInfo = new ProcessStartInfo
                    {
                        FileName = cli,
                        Arguments = "connect \"" + (vpnHost ?? "").Replace("\"", "") + "\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = false
                    };

                    using (Process connectProc = new Process
                    {
                        StartInfo = procStartInfo
                    })
                    {
                        connectProc.Start();
                        result = connectProc.StandardOutput.ReadToEnd();


                        // Wait for the process to end
                        connectProc.WaitForExit();
                    }
                }
            }
            else
            {
                logger.Error("not found VPN client: {0}", cli);
            }
        }

        private void OnInfo(object sender, EventArgs e)
        {
            // One info window is reused: a new one is created only when none exists or the
            // previous one was disposed, and an existing one is raised and reloaded instead.
            if (informForm == null || informForm.IsDisposed)
            {
                logger.Info("creating info window");
                // A string sender is passed to the new window as its argument; menu and
                // double-click events pass other senders, which give null.
                informForm = new InfoForm(((sender is string) ? (string) sender
                    : null));
                informForm.Show();
            }
            else
            {
                logger.Info("creactivating info window");

                informForm.BringToFront();
                informForm.ReloadInfo();
            }

            informForm.Activate();
        }

        private void OnAutoStart(object sender, EventArgs e)
        {
            // The menu item's state is flipped and applied to the registry, and the mark takes the
            // value HandleAutorun returns.
            menuAutoStart.Checked = HandleAutorun(!menuAutoStart.Checked);
        }

        private void OnNoOverlay(object sender, EventArgs e)
        {
            if (!menuNoOverlay.Checked)
            {
                Properties.Settings.Default.NoOverlay = true;
                menuNoOverlay.Checked = true;
            }
            else
            {
                Properties.Settings.Default.NoOverlay = false;
                menuNoOverlay.Checked = false;
            }

            // Update static variable and save settings
            noOverlay = Properties.Settings.Default.NoOverlay;
            // Save persists the toggle, so it also overrides the default on the next start unless
            // a command-line option forces no overlay.
            Properties.Settings.Default.Save();
        }

        // --- Diagnostics handshake helpers (invoked from tray submenu) ---
        private async Task UpdateDiagnosticsMenuAsync()
        {
            try
            {
                var dm = TalvatixDiagManager.Instance;
                // Only for a registered client is the daemon started; an exception from either
                // step marks the menu status as error instead of failing the fire-and-forget call.
                if (dm.IsRegistered)
                {
                    var info = dm.GetRegistrationInfo();
                    menuDiagStatus.Text = "Stav: registrovaný";

                    // Ensure daemon is running when client is registered
                    await dm.StartDaemonAsync();
                }
                else
                {
                    menuDiagStatus.Text = "Stav: neregistrovaný";
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to update diagnostics menu");
                menuDiagStatus.Text = "Stav: chyba";
            }
        }

        private void OnCopyDiagPublicKey(object sender, EventArgs e)
        {
            try
            {
                string pk = TalvatixDiagManager.Instance.PublicKey;
                if (string.IsNullOrEmpty(pk))
                {
                    // _lastBalloonKind is set before each balloon so the recorded kind always
                    // matches the balloon currently shown.
                    _lastBalloonKind = BalloonKind.Other;
                    trayIcon.ShowBalloonTip(3000, "Diagnostika", "Nepodarilo sa získať verejný kľúč.", ToolTipIcon.Warning);
                    return;
                }
                // Clipboard.SetText needs an STA thread; this handler runs on the UI thread from a
                // menu click, and any failure is caught below and shown as an error balloon.
                Clipboard.SetText(pk);
                _lastBalloonKind = BalloonKind.Other;
                trayIcon.ShowBalloonTip(3000, "Diagnostika", "Verejný kľúč bol skopírovaný do schránky.", ToolTipIcon.Info);
                logger.Info("Diagnostic public key copied to clipboard: {0}", pk);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to copy diagnostic public key to clipboard");
                _lastBalloonKind = BalloonKind.Other;
                trayIcon.ShowBalloonTip(3000, "Diagnostika", "Chyba pri kopírovaní kľúča.", ToolTipIcon.Error);
            }
        }

    }
}
