using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using NLog;
using ValdaTro;
using eZdravieServer.Resources;

namespace eZdravieServer
{
    /// <summary>
    /// Formulár pre prehliadanie logov a volaní
    /// </summary>
    public partial class LogViewerForm : Form
    {
        /// <summary>
        /// Source of call lists, per-call file metadata and single file contents; constructed in
        /// the constructor and used by every call-related path.
        /// </summary>
        private ICallsDataSource _callsDataSource;
        private LogParser _logParser;
        /// <summary>
        /// Log entries for the day in _logDateFilter; replaced wholesale by LoadLogEntries.
        /// </summary>
        private List<LogEntry> _logEntries = new List<LogEntry>();
        /// <summary>
        /// Every call from the two-year window; filters never remove items, they only flip each
        /// entry's MatchesFilter flag.
        /// </summary>
        private List<CallEntry> _callEntries = new List<CallEntry>();
        /// <summary>
        /// Initial value only; InitializeFilters selects a combo item, whose handler overwrites
        /// this before any data is loaded.
        /// </summary>
        private TimeFilterOption _currentTimeFilter = TimeFilterOption.OneMonth;
        /// <summary>
        /// Minimum severity passed to LogParser.ApplyFilters; set from the severity combo, whose
        /// default index resolves to Info.
        /// </summary>
        private LogSeverity _currentSeverityFilter = LogSeverity.Info;
        /// <summary>
        /// Null means no service restriction; it matches the "all" combo item, whose value is null.
        /// </summary>
        private string _currentServiceFilter;
        private bool _showOnlyErrors;
        /// <summary>
        /// Date part only; the date picker handler strips the time with .Date so it can select a
        /// per-day log.
        /// </summary>
        private DateTime _logDateFilter = DateTime.Today;
        /// <summary>
        /// Optional HTML passed to the constructor; when non-empty it is written into every export
        /// as info-protokol.html.
        /// </summary>
        private string _infoHtml;

        // Cache pre obsah súborov - šetrí sa čítanie z disku
        private Dictionary<string, Dictionary<string, string>> _fileCache = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Id of the call shown in the detail pane; LoadFileFromBrowser needs it to map a section
        /// back to a file and returns early while it is empty.
        /// </summary>
        private string _currentCallId;

        /// <summary>
        /// Chains to the main constructor with null, so exports carry no info-protokol.html entry.
        /// </summary>
        public LogViewerForm() : this(null)
        {
        }

        public LogViewerForm(string infoHtml)
        {
            // The stopwatch is captured by the lifecycle lambdas below, so every trace line
            // reports milliseconds since construction began.
            var sw = Stopwatch.StartNew();
            logger.Info("LogViewer-trace: ctor begin");
            InitializeComponent();
            Helpers.ApplyAppIcon(this);
            logger.Info("LogViewer-trace: InitializeComponent done t={0}ms (designer init: WebBrowser ActiveX, DataGridView, all child controls)", sw.ElapsedMilliseconds);
            Font = eZdravieServer.Ui.UiTheme.Body;
            BackColor = eZdravieServer.Ui.UiTheme.BgPanel;
            // Styling runs after InitializeComponent because the designer would otherwise
            // overwrite font, colours and button looks.
            eZdravieServer.Ui.FlatButtonStyle.ApplyPrimary(btnRefresh);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnExport);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnSendSupport);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnOpenFolder);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnStatistics);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnSelectAll);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnSelectNone);
            eZdravieServer.Ui.FlatButtonStyle.ApplySecondary(btnClose);
            logger.Info("LogViewer-trace: theme/buttons applied t={0}ms", sw.ElapsedMilliseconds);
            // Replaces the Slovak captions set by the designer with resource strings; the select
            // column header stays as the designer left it.
            ApplyLocalizedText();
            logger.Info("LogViewer-trace: ApplyLocalizedText done t={0}ms", sw.ElapsedMilliseconds);

            // Both helpers exist before the form is shown; Load and the filter handlers depend on
            // them.
            _logParser = new LogParser();
            _callsDataSource = new FileSystemCallsDataSource();
            _infoHtml = infoHtml;
            logger.Info("LogViewer-trace: data sources constructed t={0}ms", sw.ElapsedMilliseconds);

            // Registrovať navigáciu pre JS callbacks
            webBrowserDetail.Navigating += WebBrowserDetail_Navigating;

            // Okamžite ukáž loader, aby okno nevyzeralo zamrznuté pri pomalom prvom Navigate
            webBrowserLog.DocumentText = BuildLoadingHtml();
            // A blank document gives the detail browser a valid page before any call is selected.
            webBrowserDetail.DocumentText = "<html><body></body></html>";
            logger.Info("LogViewer-trace: WebBrowser DocumentText assigned (loading placeholder) t={0}ms", sw.ElapsedMilliseconds);

            // Trace lifecycle to see WHERE the hang happens
            HandleCreated += (s, e) => logger.Info("LogViewer-trace: HandleCreated event t={0}ms", sw.ElapsedMilliseconds);
            // Trace-only handlers; they add timing lines and change no state.
            Load += (s, e) => logger.Info("LogViewer-trace: Load event begin t={0}ms", sw.ElapsedMilliseconds);
            Shown += (s, e) => logger.Info("LogViewer-trace: Shown event (form actually visible) t={0}ms", sw.ElapsedMilliseconds);
            Activated += (s, e) => logger.Info("LogViewer-trace: Activated event t={0}ms", sw.ElapsedMilliseconds);
            Paint += (s, e) =>
            {
            };
            // Fires for the placeholder and again whenever DocumentText is reassigned, so later
            // log refreshes also produce this trace line.
            webBrowserLog.DocumentCompleted += (s, e) => logger.Info("LogViewer-trace: webBrowserLog DocumentCompleted t={0}ms (placeholder rendered)", sw.ElapsedMilliseconds);

            logger.Info("LogViewer-trace: ctor end t={0}ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Applies localized strings to all UI controls. Must be called once after InitializeComponent().
        /// </summary>
        private void ApplyLocalizedText()
        {
            Text = Strings.LogViewer_Title;
            lblLogDate.Text = Strings.LogViewer_LblLogDate;
            lblSeverityFilter.Text = Strings.LogViewer_LblSeverityFilter;
            lblTimeFilter.Text = Strings.LogViewer_LblTimeFilter;
            lblServiceFilter.Text = Strings.LogViewer_LblServiceFilter;
            chkOnlyErrors.Text = Strings.LogViewer_ChkOnlyErrors;
            btnRefresh.Text = Strings.LogViewer_BtnRefresh;
            btnClose.Text = Strings.LogViewer_BtnClose;
            btnSendSupport.Text = Strings.LogViewer_BtnSendSupport;
            btnExport.Text = Strings.LogViewer_BtnExport;
            btnOpenFolder.Text = Strings.LogViewer_BtnOpenFolder;
            btnStatistics.Text = Strings.LogViewer_BtnStatistics;
            btnSelectAll.Text = Strings.LogViewer_BtnSelectAll;
            btnSelectNone.Text = Strings.LogViewer_BtnSelectNone;
            colTimestamp.HeaderText = Strings.LogViewer_Col_Timestamp;
            colStatus.HeaderText = Strings.LogViewer_Col_Status;
            colHpro.HeaderText = Strings.LogViewer_Col_Hpro;
            colService.HeaderText = Strings.LogViewer_Col_Service;
            colError.HeaderText = Strings.LogViewer_Col_Error;
        }

        /// <summary>
        /// Encoding the localized text keeps characters such as &lt; or &amp; from being read as
        /// markup inside the placeholder.
        /// </summary>
        private static string BuildLoadingHtml()
        {
            string loading = System.Net.WebUtility.HtmlEncode(Strings.LogViewer_Loading);
            return "<html><body style='font-family:Segoe UI,sans-serif;color:#555;padding:32px;text-align:center'><h3 style='font-weight:400'>" + loading + "</h3></body></html>";
        }

        /// <summary>
        /// Filters are set up synchronously, but loading is queued with BeginInvoke so the window
        /// can show the placeholder first.
        /// </summary>
        private void LogViewerForm_Load(object sender, EventArgs e)
        {
            var sw = Stopwatch.StartNew();
            logger.Info("LogViewer-trace: Load handler begin");
            // Setting combo indexes here raises their SelectedIndexChanged handlers, which write
            // the filter fields and rebuild views over still-empty lists.
            InitializeFilters();
            logger.Info("LogViewer-trace: InitializeFilters done t={0}ms", sw.ElapsedMilliseconds);
            // Heavy work (file load, JSON parse, HTML generate, WebBrowser navigation) deferred to
            // BeginInvoke so the form can first paint with the loading placeholder.
            UseWaitCursor = true;
            // The delegate runs on the UI thread once queued messages are processed, so it can
            // touch controls directly, but the UI stays blocked while it runs.
            BeginInvoke(new Action(() =>
            {
                var swDef = Stopwatch.StartNew();
                logger.Info("LogViewer-trace: deferred LoadData starting (BeginInvoke fired)");
                try
                {
                    // LoadData already renders both views, so the next line reassigns the log HTML
                    // once more.
                    LoadData();
                    logger.Info("LogViewer-trace: LoadData done t={0}ms (since BeginInvoke fired)", swDef.ElapsedMilliseconds);
                    RefreshLogDisplay();
                    logger.Info("LogViewer-trace: RefreshLogDisplay done t={0}ms", swDef.ElapsedMilliseconds);
                }
                finally
                {
                    // In finally so the wait cursor is cleared even when loading throws; LoadData
                    // itself catches and reports its own errors.
                    UseWaitCursor = false;
                    logger.Info("LogViewer-trace: deferred work complete t={0}ms", swDef.ElapsedMilliseconds);
                }
            }));
            logger.Info("LogViewer-trace: Load handler end t={0}ms (LoadData deferred)", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Order matters: each assignment of SelectedIndex triggers the matching handler, so the
        /// items must be added before selecting an index.
        /// </summary>
        private void InitializeFilters()
        {
            // Dátum logu - predvolene dnešok
            dtpLogDate.Value = DateTime.Today;
            // Capping MaxDate at today keeps the user from picking a future day for which no log
            // can exist.
            dtpLogDate.MaxDate = DateTime.Today;
            _logDateFilter = DateTime.Today;

            // Závažnosť logu
            cmbSeverityFilter.Items.Clear();
            cmbSeverityFilter.Items.Add(new ComboBoxItem<LogSeverity>(Strings.LogViewer_Severity_Debug, LogSeverity.Debug));
            cmbSeverityFilter.Items.Add(new ComboBoxItem<LogSeverity>(Strings.LogViewer_Severity_Info, LogSeverity.Info));
            cmbSeverityFilter.Items.Add(new ComboBoxItem<LogSeverity>(Strings.LogViewer_Severity_Warn, LogSeverity.Warn));
            cmbSeverityFilter.Items.Add(new ComboBoxItem<LogSeverity>(Strings.LogViewer_Severity_Error, LogSeverity.Error));
            // Index 1 is the Info item given the order in which the four items are added above.
            cmbSeverityFilter.SelectedIndex = 1; // Info (default)

            // Časové obdobie
            cmbTimeFilter.Items.Clear();
            // Items follow the order returned by Enum.GetValues, so index 1 below is the second
            // value in that order.
            foreach (TimeFilterOption option in Enum.GetValues(typeof(TimeFilterOption)))
            {
                cmbTimeFilter.Items.Add(new ComboBoxItem<TimeFilterOption>(
                    TimeFilterHelper.GetDisplayName(option), option));
            }
            cmbTimeFilter.SelectedIndex = 1; // Jeden mesiac (default)

            // Typ volania
            cmbServiceFilter.Items.Clear();
            // The only entry until data arrives; PopulateServiceFilter later rebuilds the list
            // from the data source.
            cmbServiceFilter.Items.Add(new ComboBoxItem<string>(Strings.LogViewer_Service_All, null));
            cmbServiceFilter.SelectedIndex = 0;

            chkOnlyErrors.Checked = false;
        }

        /// <summary>
        /// Rebuilds the service list while keeping the user's choice when its value still exists;
        /// otherwise it falls back to the "all" item.
        /// </summary>
        private void PopulateServiceFilter()
        {
            // Captured before Clear, since clearing the items also drops the current selection.
            var currentSelection = cmbServiceFilter.SelectedItem as ComboBoxItem<string>;
            cmbServiceFilter.Items.Clear();
            cmbServiceFilter.Items.Add(new ComboBoxItem<string>(Strings.LogViewer_Service_All, null));

            foreach (var serviceName in _callsDataSource.GetServiceNames())
            {
                cmbServiceFilter.Items.Add(new ComboBoxItem<string>(serviceName, serviceName));
            }

            // Obnoviť výber alebo nastaviť na „Všetky“
            if (currentSelection != null)
            {
                for (int i = 0; i < cmbServiceFilter.Items.Count; i++)
                {
                    var item = cmbServiceFilter.Items[i] as ComboBoxItem<string>;
                    // String equality, so a null previous value matches the "all" item at index 0;
                    // a service that has disappeared matches nothing and falls through.
                    if (item?.Value == currentSelection.Value)
                    {
                        // Changing the index from -1 raises SelectedIndexChanged, so the filters
                        // are applied again and the grid is rebuilt after LoadData's own rebuild.
                        cmbServiceFilter.SelectedIndex = i;
                        return;
                    }
                }
            }
            cmbServiceFilter.SelectedIndex = 0;
        }

        /// <summary>
        /// Full reload: log for the chosen day, then calls, then filters, then both views, then the
        /// service list and the archive summary; filters must run before display because the grid
        /// reads MatchesFilter.
        /// </summary>
        private void LoadData()
        {
            var sw = Stopwatch.StartNew();
            logger.Info("LogViewer-trace: LoadData begin");
            // Cursor is used here while the Load path uses UseWaitCursor, so both are reset
            // separately.
            Cursor = Cursors.WaitCursor;

            try
            {
                LoadLogEntries();
                logger.Info("LogViewer-trace:   LoadLogEntries done t={0}ms ({1} entries)", sw.ElapsedMilliseconds, _logEntries.Count);
                LoadCallEntries();
                logger.Info("LogViewer-trace:   LoadCallEntries done t={0}ms ({1} entries)", sw.ElapsedMilliseconds, _callEntries.Count);
                ApplyFilters();
                logger.Info("LogViewer-trace:   ApplyFilters done t={0}ms", sw.ElapsedMilliseconds);
                RefreshDisplay();
                logger.Info("LogViewer-trace:   RefreshDisplay done t={0}ms", sw.ElapsedMilliseconds);
                PopulateServiceFilter();
                logger.Info("LogViewer-trace:   PopulateServiceFilter done t={0}ms", sw.ElapsedMilliseconds);
                UpdateZipInfo();
                logger.Info("LogViewer-trace:   UpdateZipInfo done t={0}ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Any failure in the steps aborts the rest; the message box shows the exception
                // message and the lists keep whatever was assigned before the throw.
                logger.Error(ex, "Chyba pri načítaní dát");
                MessageBox.Show(this,
                    string.Format(Strings.LogViewer_Error_LoadData_Format, ex.Message),
                    Strings.LogViewer_Error_Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void LoadLogEntries()
        {
            // Načítať log pre zvolený dátum
            var mainLogPath = LogParser.GetMainLogPath();
            // Only the selected day is parsed, so changing the date needs a fresh read while
            // filter changes do not.
            _logEntries = _logParser.ParseLogFileForDate(mainLogPath, _logDateFilter);
        }

        /// <summary>
        /// The fetch window is always two years; the time combo narrows it in memory through
        /// MatchesFilter, so switching periods never reloads from disk.
        /// </summary>
        private void LoadCallEntries()
        {
            // Načítať všetky volania za posledné 2 roky
            var since = TimeFilterHelper.GetStartDate(TimeFilterOption.TwoYears);
            var until = DateTime.Now;

            // ToList materializes the sequence once so later filtering and counting do not query
            // the source again.
            _callEntries = _callsDataSource.GetCalls(since, until).ToList();
        }

        /// <summary>
        /// Shared by every handler; both lists are mutated in place and nothing is reassigned, so
        /// views must be refreshed afterwards.
        /// </summary>
        private void ApplyFilters()
        {
            // Filtrovať logy
            LogParser.ApplyFilters(_logEntries, TimeFilterOption.TwoYears, _currentSeverityFilter);

            // Filtrovať volania
            var startDate = TimeFilterHelper.GetStartDate(_currentTimeFilter);

            foreach (var call in _callEntries)
            {
                // Example: if the period resolves to a start of 1 March, a call at 28 February
                // 23:59 fails here even when service and error tests pass.
                bool matchesTime = call.Timestamp >= startDate;
                bool matchesService = _currentServiceFilter == null || call.ServiceName == _currentServiceFilter;
                // When the checkbox is off, every call passes this test regardless of HasError.
                bool matchesError = !_showOnlyErrors || call.HasError;

                // All three conditions must hold; the flag is later read by the grid, the count
                // label and both export paths.
                call.MatchesFilter = matchesTime && matchesService && matchesError;
            }
        }

        /// <summary>
        /// Renders both panes; handlers that affect only one side call the single refresh instead.
        /// </summary>
        private void RefreshDisplay()
        {
            RefreshLogDisplay();
            RefreshCallsGrid();
        }

        private void RefreshLogDisplay()
        {
            // Assigning DocumentText reloads the whole page, so each severity or date change
            // re-renders the full log.
            var html = LogParser.GenerateHtml(_logEntries, true);
            webBrowserLog.DocumentText = html;
        }

        /// <summary>
        /// Rebuilds every row from scratch, so checkbox marks are lost whenever a filter changes or
        /// data is reloaded.
        /// </summary>
        private void RefreshCallsGrid()
        {
            dataGridViewCalls.Rows.Clear();

            foreach (var call in _callEntries.Where(e => e.MatchesFilter))
            {
                // Cell values follow the designer's column order: select, timestamp, status, card,
                // service, error.
                int rowIndex = dataGridViewCalls.Rows.Add(
                    false, // checkbox
                    call.Timestamp.ToString("dd.MM.yyyy HH:mm:ss"),
                    call.GetStatusText(),
                    call.HproCard ?? "?",
                    call.GetShortServiceName(),
                    call.ErrorText ?? ""
                );

                // The Tag links the row to its CallEntry; selection, status colouring and export
                // all read the call back from here.
                dataGridViewCalls.Rows[rowIndex].Tag = call;
            }

            UpdateCallsCount();
        }

        private void UpdateCallsCount()
        {
            // Counts the flag rather than grid rows, so the label stays right even though the grid
            // is cleared first. Example: 12 matching out of 340 loaded gives shown 12, total 340.
            int shown = _callEntries.Count(e => e.MatchesFilter);
            int total = _callEntries.Count;
            lblCallsCount.Text = string.Format(Strings.LogViewer_CallsCount_Format, shown, total);
        }

        #region Event Handlers

        /// <summary>
        /// Date change reloads just the log for that day; calls do not depend on this date, so the
        /// grid is left alone.
        /// </summary>
        private void dtpLogDate_ValueChanged(object sender, EventArgs e)
        {
            _logDateFilter = dtpLogDate.Value.Date;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Pri zmene dátumu znovu načítame len logy (z iného súboru)
                LoadLogEntries();
                // Reapplies both filters so the freshly parsed entries get the current severity.
                ApplyFilters();
                RefreshLogDisplay();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void cmbTimeFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The pattern check skips the event raised when the combo has no selected item.
            if (cmbTimeFilter.SelectedItem is ComboBoxItem<TimeFilterOption> item)
            {
                _currentTimeFilter = item.Value;
                ApplyFilters();
                RefreshCallsGrid();
            }
        }

        private void cmbSeverityFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbSeverityFilter.SelectedItem is ComboBoxItem<LogSeverity> item)
            {
                // Only the log pane depends on severity, so the calls grid is not rebuilt here.
                _currentSeverityFilter = item.Value;
                ApplyFilters();
                RefreshLogDisplay();
            }
        }

        private void cmbServiceFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbServiceFilter.SelectedItem is ComboBoxItem<string> item)
            {
                // A null value from the "all" item clears the service restriction.
                _currentServiceFilter = item.Value;
                ApplyFilters();
                RefreshCallsGrid();
            }
        }

        private void chkOnlyErrors_CheckedChanged(object sender, EventArgs e)
        {
            _showOnlyErrors = chkOnlyErrors.Checked;
            ApplyFilters();
            RefreshCallsGrid();
        }

        /// <summary>
        /// Also rebuilds the service list, so newly seen services appear after a refresh.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            LoadData();
        }

        /// <summary>
        /// Marks every row currently in the grid, which after filtering means only visible calls.
        /// </summary>
        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in dataGridViewCalls.Rows)
            {
                row.Cells[colSelect.Index].Value = true;
            }
        }

        private void btnSelectNone_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in dataGridViewCalls.Rows)
            {
                row.Cells[colSelect.Index].Value = false;
            }
        }

        /// <summary>
        /// With MultiSelect off and full-row selection, SelectedRows holds at most one row;
        /// clearing the grid can raise this with zero rows, which is ignored.
        /// </summary>
        private void dataGridViewCalls_SelectionChanged(object sender, EventArgs e)
        {
            if (dataGridViewCalls.SelectedRows.Count > 0)
            {
                var selectedRow = dataGridViewCalls.SelectedRows[0];
                if (selectedRow.Tag is CallEntry call)
                {
                    ShowCallDetail(call);
                }
            }
        }

        /// <summary>
        /// Colours the status cell and prefixes a symbol; other columns keep their default
        /// formatting.
        /// </summary>
        private void dataGridViewCalls_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Negative indexes are header cells, which have no call behind them.
            if (e.RowIndex < 0) return;

            var row = dataGridViewCalls.Rows[e.RowIndex];
            if (row.Tag is CallEntry call)
            {
                // Farba stĺpca Stav
                if (e.ColumnIndex == colStatus.Index)
                {
                    bool hasError = call.HasError;
                    e.CellStyle.ForeColor = hasError ? eZdravieServer.Ui.UiTheme.StatusError : eZdravieServer.Ui.UiTheme.StatusOk;
                    string symbol = hasError ? "✕" : "●";
                    string text = e.Value?.ToString() ?? "";
                    // The prefix check keeps the symbol from being added twice when the value
                    // already starts with it.
                    if (!text.StartsWith(symbol))
                    {
                        e.Value = symbol + " " + text;
                    }
                    // Tells the grid the value is final, so it does not run its own formatting
                    // over the changed text.
                    e.FormattingApplied = true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Stores the call id first so loadfile requests from the new page resolve against this
        /// call.
        /// </summary>
        private void ShowCallDetail(CallEntry entry)
        {
            _currentCallId = entry.Id;

            // Získať metadata bez načítania obsahu
            var fileInfos = _callsDataSource.GetCallFileInfos(entry.Id);

            // No metadata or no files leaves the pane showing the neutral prompt page instead of
            // an empty accordion.
            if (fileInfos == null || fileInfos.Count == 0)
            {
                webBrowserDetail.DocumentText = GetNoDetailHtml();
                return;
            }

            // Generovať accordion s lazy loading
            var html = GenerateAccordionHtml(entry, fileInfos);
            // DocumentText loads asynchronously, so the page's script functions cannot be invoked
            // yet; error files are filled in from DocumentCompleted below.
            webBrowserDetail.DocumentText = html;

            // Po načítaní dokumentu preloadovať chybové súbory
            var errorFiles = fileInfos.Where(f => f.IsError).ToList();
            if (errorFiles.Count > 0)
            {
                WebBrowserDocumentCompletedEventHandler handler = null;
                // The handler removes itself on its first run, so later reloads of the detail page
                // do not preload this call's files again.
                handler = (s, args) =>
                {
                    webBrowserDetail.DocumentCompleted -= handler;

                    // Chybové sekcie sú už v HTML otvorené, len načítame ich obsah
                    foreach (var fileInfo in errorFiles)
                    {
                        // Same dot-to-hyphen mapping used for the element ids, so setFileContent
                        // finds the matching content div.
                        string safeFileName = fileInfo.FileName.Replace(".", "-");
                        LoadFileFromBrowser(safeFileName);
                    }
                };
                webBrowserDetail.DocumentCompleted += handler;
            }
        }

        private string GenerateAccordionHtml(CallEntry entry, List<CallFileInfo> fileInfos)
        {
            var html = new StringBuilder();
            html.Append(@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
body {
    font-family: 'Segoe UI', sans-serif;
    font-size: 12px;
    margin: 0;
    padding: 10px;
    background-color: #f5f5f5;
}
.header {
    background-color: #4472C4;
    color: white;
    padding: 10px;
    margin: -10px -10px 10px -10px;
}
.header h3 { margin: 0 0 5px 0; }
.header .meta { font-size: 11px; opacity: 0.9; }
.accordion {
    background-color: white;
    border: 1px solid #ddd;
    border-radius: 4px;
    margin-bottom: 8px;
    overflow: hidden;
}
.accordion-header {
    background-color: #e9ecef;
    padding: 10px 12px;
    cursor: pointer;
    border-bottom: 1px solid transparent;
    display: flex;
    align-items: center;
    user-select: none;
}
.accordion-header:hover { background-color: #dee2e6; }
.accordion-header.expanded {
    border-bottom-color: #ddd;
    background-color: #d6dce5;
}
.accordion-header .arrow {
    margin-right: 10px;
    transition: transform 0.2s;
    font-size: 10px;
    color: #666;
}
.accordion-header.expanded .arrow {
    transform: rotate(90deg);
}
.accordion-header .title {
    font-weight: bold;
    flex: 1;
}
.accordion-header .desc {
    color: #666;
    font-size: 11px;
    margin-left: 10px;
}
.accordion-header .size {
    color: #888;
    font-size: 10px;
    margin-left: 10px;
}
.accordion-header.error .title { color: #dc3545; }
.accordion-content {
    display: none;
    padding: 10px;
    max-height: 350px;
    overflow: auto;
    background-color: #fafafa;
}
.accordion-content.visible { display: block; }
.accordion-content.loading {
    display: block;
    text-align: center;
    color: #888;
    padding: 20px;
}
pre {
    margin: 0;
    white-space: pre-wrap;
    word-wrap: break-word;
    font-family: Consolas, monospace;
    font-size: 11px;
    background-color: #f8f9fa;
    padding: 8px;
    border-radius: 4px;
    border: 1px solid #e9ecef;
}
.error-text { color: #dc3545; }
.success { color: #28a745; }
</style>
<script>
var loadedFiles = {};
var lastError = null;

function hasClass(el, cls) {
    return el.className && el.className.indexOf(cls) !== -1;
}

function addClass(el, cls) {
    if (!hasClass(el, cls)) {
        el.className = el.className ? el.className + ' ' + cls : cls;
    }
}

function removeClass(el, cls) {
    if (el.className) {
        el.className = el.className.replace(new RegExp('\\b' + cls + '\\b', 'g'), '').replace(/\s+/g, ' ').replace(/^\s+|\s+$/g, '');
    }
}

function logError(msg, err) {
    var d = new Date();
    var timeStr = d.getFullYear() + '-' + (d.getMonth()+1) + '-' + d.getDate() + ' ' + d.getHours() + ':' + d.getMinutes() + ':' + d.getSeconds();
    lastError = { message: msg, error: err ? err.toString() : null, time: timeStr };
}

function toggleSection(fileName) {
    try {
        var header = document.getElementById('header-' + fileName);
        var content = document.getElementById('content-' + fileName);

        if (!header || !content) {
            logError('Element nenájdený: ' + fileName);
            showError(content || document.body, 'Element nenájdený: ' + fileName);
            return;
        }

        if (hasClass(header, 'expanded')) {
            // Collapse
            removeClass(header, 'expanded');
            removeClass(content, 'visible');
        } else {
            // Expand
            addClass(header, 'expanded');
            if (loadedFiles[fileName]) {
                addClass(content, 'visible');
            } else {
                content.innerHTML = 'Načítavam...';
                addClass(content, 'loading');
                content.innerHTML = 'Načítavam ' + fileName + '...';
                // Použiť navigáciu namiesto window.external (spoľahlivejšie)
                window.location.href = 'loadfile://' + fileName;
            }
        }
    } catch (e) {
        logError('Chyba v toggleSection: ' + fileName, e);
    }
}

function setFileContent(fileName, fileContent, isXml) {
    try {
        var contentDiv = document.getElementById('content-' + fileName);
        if (!contentDiv) {
            logError('Content element nenájdený: ' + fileName);
            return;
        }
        loadedFiles[fileName] = true;
        removeClass(contentDiv, 'loading');
        addClass(contentDiv, 'visible');

        var pre = document.createElement('pre');
        if (fileName.indexOf('2') === 0) {
            pre.className = 'error-text';
        }
        pre.innerText = fileContent;
        contentDiv.innerHTML = '';
        contentDiv.appendChild(pre);
    } catch (e) {
        logError('Chyba v setFileContent: ' + fileName, e);
        showError(contentDiv, 'Chyba pri zobrazení: ' + (e.message || e.description || e));
    }
}

function showError(element, message) {
    if (element) {
        removeClass(element, 'loading');
        addClass(element, 'visible');
        element.innerHTML = ""<div style='color: red; padding: 10px;'>"" + message + ""</div>"";
    }
}

function getLastError() {
    return lastError ? JSON.stringify(lastError) : 'žiadna chyba';
}
</script>
</head>
<body>
");

            // Header
            string statusClass = entry.HasError ? "error-text" : "success";
            // Fixed markers rather than resource strings; they only choose the header colour class
            // and label.
            string statusText = entry.HasError ? "CHYBA" : "OK";

            // Text values that may contain markup characters are HTML-encoded; the timestamp and
            // duration are formatted values.
            html.Append($@"<div class='header'>
<h3>{System.Net.WebUtility.HtmlEncode(entry.ServiceName ?? "Neznáme volanie")}</h3>
<div class='meta'>
    <span class='{statusClass}'><strong>{statusText}</strong></span> |
    {entry.Timestamp:dd.MM.yyyy HH:mm:ss} |
    HPRO: {System.Net.WebUtility.HtmlEncode(entry.HproCard ?? "?")} |
    Trvanie: {entry.DurationMs}ms
</div>
</div>
");

            // Accordion sekcie
            foreach (var fileInfo in fileInfos)
            {
                // Error files start expanded and in the loading state so their content appears
                // without a click once the preload runs.
                string headerClass = fileInfo.IsError ? "accordion-header error expanded" : "accordion-header";
                string contentClass = fileInfo.IsError ? "accordion-content visible loading" : "accordion-content";
                string arrow = fileInfo.IsError ? "▼" : "►";
                // Bezpečné ID (bodky → pomlčky)
                string safeId = fileInfo.FileName.Replace(".", "-");

                // The safe id is used in both element ids and the toggleSection argument, so
                // header, content div and request all share one key.
                html.Append($@"<div class='accordion'>
<div class='{headerClass}' id='header-{safeId}' onclick=""toggleSection('{safeId}')"">
    <span class='arrow'>{arrow}</span>
    <span class='title'>{System.Net.WebUtility.HtmlEncode(fileInfo.DisplayName)}</span>
    <span class='desc'>{System.Net.WebUtility.HtmlEncode(fileInfo.Description)}</span>
    <span class='size'>{fileInfo.GetSizeDisplay()}</span>
</div>
<div class='{contentClass}' id='content-{safeId}'>{(fileInfo.IsError ? "Načítavam..." : "")}</div>
</div>
");
            }

            // Closes the document opened in the fixed head string.
            html.Append("</body></html>");
            return html.ToString();
        }

        private string GetNoDetailHtml()
        {
            return @"<!DOCTYPE html>
<html>
<head><meta charset='utf-8'></head>
<body style='font-family: Segoe UI; color: #666; text-align: center; padding-top: 50px;'>
<p>Vyberte volanie zo zoznamu pre zobrazenie detailu.</p>
</body>
</html>";
        }

        /// <summary>
        /// Pretty-prints with two-space indentation. Example:
        /// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt; becomes three lines with &lt;b&gt; indented by
        /// two spaces. Text that does not parse is returned unchanged after a warning.
        /// </summary>
        private string FormatXml(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the document are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                using (var stringWriter = new StringWriter())
                using (var xmlWriter = new XmlTextWriter(stringWriter))
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.Indentation = 2;
                    doc.WriteTo(xmlWriter);
                    return stringWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Chyba pri formátovaní XML, vraciam pôvodný obsah");
                return xml;
            }
        }

        /// <summary>
        /// Static NLog logger named after this class, shared by all instances of the form.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // Handler pre loadfile:// navigáciu z WebBrowser
        private void WebBrowserDetail_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Other schemes pass through as ordinary navigation; only loadfile is turned into an
            // in-process load.
            if (e.Url.Scheme == "loadfile")
            {
                e.Cancel = true; // Zrušiť skutočnú navigáciu
                // The section id is carried as the host part of the loadfile address.
                string fileName = e.Url.Host; // napr. safeFileName z URL
                logger.Info("WebBrowserDetail_Navigating: zachytená URL loadfile://" + fileName);
                LoadFileFromBrowser(fileName);
            }
        }

        // Dynamické načítanie súboru - volané z JavaScriptu v prehliadači

        public void LoadFileFromBrowser(string safeFileName)
        {
            try
            {
                // Runs from the Navigating handler or the preload after DocumentCompleted, both on
                // the UI thread, so it can read form state and call into the page.
                logger.Debug("LoadFileFromBrowser volaný s: " + safeFileName + ", currentCallId: " + _currentCallId);

                // Covers a request arriving before any call was shown.
                if (string.IsNullOrEmpty(_currentCallId))
                {
                    logger.Warn("LoadFileFromBrowser: _currentCallId je prázdny");
                    return; // Volanie ešte nie je načítané
                }

                // Bezpečné ID späť na názov súboru volania (názov môže obsahovať aj pomlčky)
                string fileName = _callsDataSource.GetCallFileInfos(_currentCallId).Select(f => f.FileName)
                    .FirstOrDefault(n => n.Replace(".", "-") == safeFileName) ?? safeFileName.Replace("-", ".");
                logger.Debug("Konvertovaný názov súboru: " + fileName);

                // Kontrola cache
                if (!_fileCache.ContainsKey(_currentCallId))
                {
                    // Cache is two-level, call id then real file name; entries stay for the form's
                    // lifetime and LoadData does not clear them.
                    _fileCache[_currentCallId] = new Dictionary<string, string>();
                }
                
                string fileContent;
                if (_fileCache[_currentCallId].ContainsKey(fileName))
                {
                    // Cached text is already formatted, so a repeat open skips both disk read and
                    // XML formatting.
                    fileContent = _fileCache[_currentCallId][fileName];
                    logger.Debug($"Obsah načítaný z cache, dĺžka: {fileContent?.Length ?? 0}");
                }
                else
                {
                    // Načítanie konkrétneho súboru z disku
                    fileContent = _callsDataSource.GetSingleCallFile(_currentCallId, fileName);
                    logger.Debug($"Obsah načítaný z disku, dĺžka: {fileContent?.Length ?? 0}, null: {fileContent == null}");

                    if (fileContent == null)
                    {
                        // A missing file is cached as this message too, so later opens show it
                        // without another disk read.
                        fileContent = "(súbor sa nepodarilo načítať)";
                    }

                    // Formátovanie XML
                    if (fileName.EndsWith(".xml"))
                    {
                        logger.Debug("Formátujem XML obsah");
                        // Formatting happens before caching so the stored text is what gets
                        // displayed.
                        fileContent = FormatXml(fileContent);
                    }

                    // Uložiť do cache
                    _fileCache[_currentCallId][fileName] = fileContent;
                }

                bool isXml = fileName.EndsWith(".xml");

                // Bezpečnostne overiť, že document is ready
                if (webBrowserDetail.Document == null)
                {
                    // Null document means the page is not available; the content stays cached and
                    // the section keeps its loading text.
                    logger.Warn("WebBrowser dokument nie je pripravený");
                    return;
                }

                logger.Debug($"Volám setFileContent pre {safeFileName}, content length: {fileContent.Length}");

                // Volanie JavaScript funkcie s parametrami
                webBrowserDetail.Document.InvokeScript("setFileContent", new object[] { safeFileName, fileContent, isXml });

                logger.Debug("setFileContent volanie dokončené");
            }
            catch (Exception ex)
            {
                // Any failure is also pushed into the page as the section text so the section does
                // not stay stuck on its loading message.
                logger.Error(ex, $"Chyba pri načítaní súboru {safeFileName}");
                // Zobraziť chybu v prehliadači
                try
                {
                    // The inner catch keeps a failing script call from escaping the handler.
                    webBrowserDetail.Document?.InvokeScript("setFileContent", new object[] {
                        safeFileName,
                        $"CHYBA: {ex.Message}",
                        false
                    });
                }
                catch (Exception innerEx)
                {
                    logger.Error(innerEx, "Nepodarilo sa zobraziť chybu v prehliadači");
                }
            }
        }

        #region Export

        /// <summary>
        /// Exports checked calls, or every call matching the filters when none is checked; nothing
        /// is written when both are empty.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            var selectedCalls = GetSelectedCalls();

            if (selectedCalls.Count == 0)
            {
                // Exportovať všetky viditeľné
                selectedCalls = _callEntries.Where(c => c.MatchesFilter).ToList();
                if (selectedCalls.Count == 0)
                {
                    MessageBox.Show(this, Strings.LogViewer_Export_NoEntries,
                        Strings.LogViewer_Export_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Dialóg pre uloženie
            saveFileDialog.FileName = $"ezdravie-export-{DateTime.Now:yyyyMMdd-HHmmss}.zip";

            // A cancelled dialog ends the action with no file written.
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs on the UI thread, so the window is unresponsive until the archive is
                // finished.
                ExportToZip(saveFileDialog.FileName, selectedCalls);
                MessageBox.Show(this,
                    string.Format(Strings.LogViewer_Export_Done_Format, selectedCalls.Count),
                    Strings.LogViewer_Export_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri exporte");
                MessageBox.Show(this,
                    string.Format(Strings.LogViewer_Export_Failed_Format, ex.Message),
                    Strings.LogViewer_Error_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Async void event handler: exceptions thrown after the await are caught by the try below,
        /// since the continuation resumes inside it on the UI thread.
        /// </summary>
        private async void btnSendSupport_Click(object sender, EventArgs e)
        {
            var selectedCalls = GetSelectedCalls();

            // With nothing checked, at most the first 50 matching calls in list order are sent.
            if (selectedCalls.Count == 0)
            {
                // Odoslať všetky viditeľné (max 50 pre veľkosť)
                selectedCalls = _callEntries.Where(c => c.MatchesFilter).Take(50).ToList();
            }

            // Explicit consent before upload.
            if (!eZdravieServer.Ui.SendBundleConsent.Confirm(
                    this,
                    eZdravieServer.Ui.SendBundleConsent.BundleKind.FullDiagnosticZip,
                    selectedCalls.Count))
                return;

            // Nothing is built or uploaded unless the consent dialog returns true.
            try
            {
                Cursor = Cursors.WaitCursor;

                // Vytvoriť ZIP do temp
                string tempZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");

                try
                {
                    // The GUID name keeps concurrent or repeated sends from colliding in the temp
                    // folder.
                    ExportToZip(tempZip, selectedCalls);

                    // Identity label attached to the upload and its comment.
                    string upId = Metrics.GetLastIdentityLabel();
                    // With no identity label the comment has no bracketed suffix and null is
                    // passed as the id.
                    string upComment = upId != null
                        ? "eZdravieServer - Log Export [" + upId + "]"
                        : "eZdravieServer - Log Export";

                    // Upload
                    var url = await SupportUploader.UploadAsync(upComment, tempZip, "logs", upId);

                    // A null URL from the uploader is treated as failure; an exception falls to
                    // the outer catch instead.
                    if (url != null)
                    {
                        MessageBox.Show(this,
                            string.Format(Strings.LogViewer_Send_Ok_Format, url),
                            Strings.LogViewer_Send_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(this,
                            Strings.LogViewer_Send_Failed,
                            Strings.LogViewer_Send_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // Vymazať temp
                    File.Delete(tempZip);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri odosielaní podpore");
                MessageBox.Show(this,
                    string.Format(Strings.LogViewer_Send_Failed_Format, ex.Message),
                    Strings.LogViewer_Error_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Reads the checkbox cells in grid order; a cell whose value is not a boolean true, such
        /// as null, counts as unchecked.
        /// </summary>
        private List<CallEntry> GetSelectedCalls()
        {
            var selected = new List<CallEntry>();

            foreach (DataGridViewRow row in dataGridViewCalls.Rows)
            {
                if (row.Cells[colSelect.Index].Value is bool isChecked && isChecked)
                {
                    if (row.Tag is CallEntry call)
                    {
                        selected.Add(call);
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Entries are written in order: optional info protocol, the main log, each call's files
        /// under calls/&lt;id&gt;/, then export-info.txt with the active filters.
        /// </summary>
        private void ExportToZip(string zipPath, List<CallEntry> calls)
        {
            File.Delete(zipPath); // prepísanie súboru potvrdil používateľ v dialógu
            // Create mode builds a new archive, so the path must not exist, which the delete above
            // ensures.
            using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                // 0. Pridať info protokol z povinnej pre-service kontroly
                if (!string.IsNullOrEmpty(_infoHtml))
                {
                    var protocolEntry = zip.CreateEntry("info-protokol.html");
                    // Encoding.UTF8 writes a byte-order mark at the start of this entry.
                    using (var writer = new StreamWriter(protocolEntry.Open(), Encoding.UTF8))
                    {
                        writer.Write(_infoHtml);
                    }
                }

                // 1. Pridať hlavný log
                var mainLogPath = LogParser.GetMainLogPath();
                if (File.Exists(mainLogPath))
                {
                    var logEntry = zip.CreateEntry("log.txt");
                    // FileShare.ReadWrite lets the copy read the log while it is still open for
                    // writing elsewhere.
                    using (var fileStream = new FileStream(mainLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entryStream = logEntry.Open())
                    {
                        fileStream.CopyTo(entryStream);
                    }
                }

                // 2. Pridať vybrané súbory volaní
                foreach (var call in calls)
                {
                    // Calls whose folder no longer exists are skipped silently but still counted
                    // in export-info.txt.
                    if (!Directory.Exists(call.FolderPath))
                        continue;

                    // Pridať všetky súbory z adresára volania
                    var files = Directory.GetFiles(call.FolderPath);
                    string prefix = $"calls/{call.Id}/";

                    foreach (var file in files)
                    {
                        string fileName = Path.GetFileName(file);
                        var entry = zip.CreateEntry(prefix + fileName);
                        using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entryStream = entry.Open())
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                }

                // 3. Pridať export info
                var infoBuilder = new StringBuilder();
                infoBuilder.AppendLine($"Export: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                infoBuilder.AppendLine($"Počet volaní: {calls.Count}");
                // Records the filters active at export time, which may differ from how the calls
                // were picked when rows were checked.
                infoBuilder.AppendLine($"Časový filter: {TimeFilterHelper.GetDisplayName(_currentTimeFilter)}");
                infoBuilder.AppendLine($"Severity filter: {_currentSeverityFilter}");
                if (_currentServiceFilter != null)
                    infoBuilder.AppendLine($"Service filter: {_currentServiceFilter}");
                if (_showOnlyErrors)
                    infoBuilder.AppendLine("Filter: Len neúspešné volania");

                var infoEntry = zip.CreateEntry("export-info.txt");
                // Default StreamWriter encoding is UTF-8 without a byte-order mark, unlike the
                // info protocol entry.
                using (var writer = new StreamWriter(infoEntry.Open()))
                {
                    writer.Write(infoBuilder.ToString());
                }
            }
        }
        #endregion

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnOpenFolder_Click(object sender, EventArgs e)
        {
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie");

            // Opens Explorer on the application-data folder, or warns when it has not been created
            // yet.
            if (Directory.Exists(appDataPath))
            {
                Process.Start("explorer.exe", appDataPath);
            }
            else
            {
                MessageBox.Show(this, Strings.LogViewer_Folder_NotExist,
                    Strings.LogViewer_Folder_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnStatistics_Click(object sender, EventArgs e)
        {
            logger.Info("Statistics button clicked, opening StatsViewerForm");
            try
            {
                // Modal with this form as owner; using disposes the statistics form once it
                // closes.
                using (var statsForm = new StatsViewerForm())
                {
                    statsForm.ShowDialog(this);
                }
                logger.Info("StatsViewerForm closed");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error opening StatsViewerForm");
                MessageBox.Show(this, string.Format(Strings.LogViewer_Stats_Failed_Format, ex.Message),
                    Strings.LogViewer_Error_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Summarizes archived calls: count and total size of ZIP files under the calls folder,
        /// plus the oldest creation date found. Any failure leaves the label empty.
        /// </summary>
        private void UpdateZipInfo()
        {
            try
            {
                var callsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TalvatixEZdravie",
                    "calls");

                if (!Directory.Exists(callsPath))
                {
                    lblZipInfo.Text = "";
                    return;
                }

                // Zisti počet ZIP súborov a celkovú veľkosť
                var zipFiles = Directory.GetFiles(callsPath, "*.zip", SearchOption.AllDirectories);
                long totalSize = 0;
                DateTime? oldestDate = null;

                foreach (var zip in zipFiles)
                {
                    try
                    {
                        var info = new FileInfo(zip);
                        totalSize += info.Length;
                        if (!oldestDate.HasValue || info.CreationTime < oldestDate.Value)
                            oldestDate = info.CreationTime;
                    }
                    catch { }
                }

                // Ak nie sú ZIP-y, skúsiť nájsť najstarší priečinok
                if (!oldestDate.HasValue)
                {
                    // Fallback walks exactly two levels, treating each first-level folder as a
                    // date folder and each second-level folder as a call folder.
                    var dateFolders = Directory.GetDirectories(callsPath);
                    foreach (var df in dateFolders)
                    {
                        var callFolders = Directory.GetDirectories(df);
                        foreach (var cf in callFolders)
                        {
                            try
                            {
                                var info = new DirectoryInfo(cf);
                                if (!oldestDate.HasValue || info.CreationTime < oldestDate.Value)
                                    oldestDate = info.CreationTime;
                            }
                            catch { }
                        }
                    }
                }

                var parts = new List<string>();

                if (zipFiles.Length > 0)
                {
                    // Example: 512000 bytes is under 1 MiB and shows as 500.0 KB; 3145728 bytes
                    // shows as 3.0 MB. The decimal separator follows the current culture.
                    string sizeStr = totalSize < 1024 * 1024
                        ? $"{totalSize / 1024.0:F1} KB"
                        : $"{totalSize / (1024.0 * 1024):F1} MB";
                    parts.Add($"ZIP archívy: {zipFiles.Length} ({sizeStr})");
                }

                if (oldestDate.HasValue)
                {
                    parts.Add($"Logy od: {oldestDate.Value:dd.MM.yyyy}");
                }

                // Parts are joined with " | "; with no archives and no folders the label ends up
                // empty.
                lblZipInfo.Text = string.Join(" | ", parts);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Chyba pri získavaní info o ZIP súboroch");
                lblZipInfo.Text = "";
            }
        }
    }
}
