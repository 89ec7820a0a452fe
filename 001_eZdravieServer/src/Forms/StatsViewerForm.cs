/*
 * Shows parsed call statistics in a dialog as one generated HTML page, with a Chart.js scatter
 * plot and a per-service summary table, hosted in a WebView2 control. On load, the filter combo
 * boxes are filled first, then the WebView2 environment is awaited, and then records are parsed
 * through StatsParser. Any combo change, or the refresh button, leads to ApplyFiltersAndRefresh,
 * which reads the three selections, lets the parser mark matching records and rebuilds the whole
 * page. Filter events can fire before the browser is ready, so RefreshChart keeps the page in
 * _pendingHtml and InitializeWebViewAsync navigates to it once initialization succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using ValdaTro;

namespace eZdravieServer
{
    public partial class StatsViewerForm : Form
    {
        /// <summary>
        /// Full record list from the last LoadData. Filtering never removes entries; RefreshChart
        /// picks out the records whose MatchesFilter flag is set.
        /// </summary>
        private List<StatsRecord> _allRecords = new List<StatsRecord>();
        private StatsParser _parser = new StatsParser();
        /// <summary>
        /// These three fields are overwritten on every ApplyFiltersAndRefresh. Their starting
        /// values equal the fallbacks used there when a combo has no selection.
        /// </summary>
        private StatsTimeFilter _currentTimeFilter = StatsTimeFilter.Last7Days;
        /// <summary>
        /// Null means no service restriction, both for the "all services" item and when nothing is
        /// selected.
        /// </summary>
        private string _currentServiceFilter = null;
        private StatsMetricType _currentMetric = StatsMetricType.Duration;
        /// <summary>
        /// Set only after EnsureCoreWebView2Async succeeds and the events are attached. If
        /// initialization fails it stays false, so every later page only lands in _pendingHtml.
        /// </summary>
        private bool _webViewReady = false;
        /// <summary>
        /// Newest page generated while the browser was not ready. Each refresh overwrites it, so
        /// only the last one is ever shown, and it is cleared after navigation.
        /// </summary>
        private string _pendingHtml = null;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Separately named logger that receives load progress, navigation events and the messages
        /// the page posts through its log() function.
        /// </summary>
        private static readonly NLog.Logger webViewLogger = NLog.LogManager.GetLogger("WebView2");

        public StatsViewerForm()
        {
            InitializeComponent();
            Helpers.ApplyAppIcon(this);
            // Replaces the title text set by InitializeComponent. Theming follows
            // InitializeComponent because the buttons must already exist.
            Text = Resources.Strings.StatsViewer_Title;

            Font = Ui.UiTheme.Body;
            BackColor = Ui.UiTheme.BgPanel;
            Ui.FlatButtonStyle.ApplyPrimary(btnRefresh);
            Ui.FlatButtonStyle.ApplySecondary(btnClose);
        }

        /// <summary>
        /// The handler is async void, so this try/catch is the only place where failures from the
        /// awaited steps are caught. The order matters: filters first, browser second, data last,
        /// so the final page can navigate directly instead of waiting as pending HTML.
        /// </summary>
        private async void StatsViewerForm_Load(object sender, EventArgs e)
        {
            webViewLogger.Info("StatsViewerForm_Load started");

            try
            {
                InitializeFilters();
                webViewLogger.Info("Filters initialized");

                // InitializeWebViewAsync catches its own errors, so LoadData still runs after a
                // failed initialization; the generated page is then only stored as pending.
                await InitializeWebViewAsync();
                webViewLogger.Info("WebView initialized");

                LoadData();
                webViewLogger.Info("Data loaded");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error in StatsViewerForm_Load");
                MessageBox.Show($"Chyba pri načítaní:\n{ex.Message}", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the browser environment, attaches the event handlers and flushes any page queued
        /// while initialization was in progress. Failures are logged, shown in the status label and
        /// reported in a message box instead of being rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            try
            {
                lblStatus.Text = "Inicializujem WebView2...";

                // Initialize WebView2 with user data folder
                var environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    System.IO.Path.Combine(Application.UserAppDataPath, "webview"));

                // CoreWebView2 is null until this completes, so the event subscriptions below must
                // come after it. The null first argument to CreateAsync selects the installed
                // WebView2 Runtime, and the profile goes to a webview folder under
                // Application.UserAppDataPath.
                await webView.EnsureCoreWebView2Async(environment);

                // Subscribe to WebView2 events
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;

                _webViewReady = true;
                webViewLogger.Info("WebView2 initialized successfully");

                // Display pending HTML if any
                if (!string.IsNullOrEmpty(_pendingHtml))
                {
                    // Shows the page that filter events produced during the await, before
                    // _webViewReady became true.
                    webView.NavigateToString(_pendingHtml);
                    _pendingHtml = null;
                }
            }
            catch (Exception ex)
            {
                webViewLogger.Error(ex, "Failed to initialize WebView2");
                lblStatus.Text = "Chyba inicializácie WebView2";

                MessageBox.Show(
                    $"Chyba pri inicializácii WebView2:\n{ex.Message}\n\nSkontrolujte, či je nainštalovaný WebView2 Runtime.",
                    "Chyba",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Receives the strings that the page's log() helper posts through
        /// window.chrome.webview.postMessage and writes them with a [JS] prefix.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var message = e.TryGetWebMessageAsString();
            webViewLogger.Info("[JS] {0}", message);
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            webViewLogger.Info("WebView2 navigation starting: {0}", e.Uri);
        }

        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                webViewLogger.Info("WebView2 navigation completed successfully");
            }
            else
            {
                // The error status is logged both by enum name and as its integer value.
                webViewLogger.Error("WebView2 navigation failed: {0} (status: {1})", e.WebErrorStatus, (int)e.WebErrorStatus);
            }
        }

        /// <summary>
        /// Setting SelectedIndex on each combo raises SelectedIndexChanged, and every handler calls
        /// ApplyFiltersAndRefresh. During these early calls the later combos are still empty, which
        /// is why ApplyFiltersAndRefresh tolerates a null SelectedItem. _allRecords is empty at
        /// this point, so each of these refreshes produces the no-data page.
        /// </summary>
        private void InitializeFilters()
        {
            // Time filter
            cmbTimeFilter.Items.Clear();
            // Enum.GetValues returns the values ordered by their underlying numbers. Each value is
            // wrapped in a FilterItem, so the combo shows the display name and keeps the enum
            // value.
            foreach (StatsTimeFilter filter in Enum.GetValues(typeof(StatsTimeFilter)))
            {
                cmbTimeFilter.Items.Add(new FilterItem<StatsTimeFilter>(filter, StatsTimeFilterHelper.GetDisplayName(filter)));
            }
            // Index 1 is the second value in that order, so reordering or inserting
            // StatsTimeFilter members changes which period is preselected.
            cmbTimeFilter.SelectedIndex = 1; // Days7 by default

            // Service filter
            cmbServiceFilter.Items.Clear();
            // Placeholder only, because LoadData rebuilds this list with the real service names.
            // Its null value maps to no service restriction.
            cmbServiceFilter.Items.Add(new FilterItem<string>(null, "Všetky služby"));
            cmbServiceFilter.SelectedIndex = 0;

            // Metric filter
            cmbMetricFilter.Items.Clear();
            // The metric is carried by each item's Value, not by its index, so the item order here
            // only affects the display order.
            cmbMetricFilter.Items.Add(new FilterItem<StatsMetricType>(StatsMetricType.Duration, "Čas odozvy (ms)"));
            cmbMetricFilter.Items.Add(new FilterItem<StatsMetricType>(StatsMetricType.RequestSize, "Veľkosť request (KB)"));
            cmbMetricFilter.Items.Add(new FilterItem<StatsMetricType>(StatsMetricType.ResponseSize, "Veľkosť response (KB)"));
            cmbMetricFilter.SelectedIndex = 0; // Duration by default
        }

        /// <summary>
        /// Re-reads all records, rebuilds the service list and refreshes the page. It runs from
        /// Load and from the refresh button, and each time it resets the service selection to all
        /// services.
        /// </summary>
        private void LoadData()
        {
            try
            {
                lblStatus.Text = "Načítavam dáta...";
                // Lets the status label repaint before the synchronous parse blocks the UI thread.
                Application.DoEvents();

                // Passes null to ParseStatsFile; the log message below names stats.csv as the
                // source.
                _allRecords = _parser.ParseStatsFile(null);
                logger.Info("Loaded {0} records from stats.csv", _allRecords.Count);

                // Update service filter
                var services = _parser.GetServiceNames(_allRecords).ToList();
                // The service list is rebuilt from the freshly parsed records, so a previously
                // chosen service is dropped from the selection even if it still exists.
                cmbServiceFilter.Items.Clear();
                cmbServiceFilter.Items.Add(new FilterItem<string>(null, "Všetky služby"));
                foreach (var service in services)
                {
                    cmbServiceFilter.Items.Add(new FilterItem<string>(service, service));
                }
                // Moving to index 0 raises SelectedIndexChanged whenever the index actually
                // changes, and that already refreshes the page. The explicit
                // ApplyFiltersAndRefresh below then runs once more with the new records.
                cmbServiceFilter.SelectedIndex = 0;

                ApplyFiltersAndRefresh();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading stats data");
                lblStatus.Text = "Chyba pri načítaní dát";
                MessageBox.Show($"Chyba pri načítaní štatistík:\n{ex.Message}", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the combo selections into the _current fields, has the parser evaluate the time
        /// and service filters over _allRecords, and then rebuilds the page. The metric selection
        /// does not filter anything; it only chooses which field the chart plots.
        /// </summary>
        private void ApplyFiltersAndRefresh()
        {
            // Get time filter
            var timeFilter = cmbTimeFilter.SelectedItem as FilterItem<StatsTimeFilter>;
            // Falls back to Last7Days when no time item is selected yet, as during the early
            // events raised by InitializeFilters.
            _currentTimeFilter = timeFilter?.Value ?? StatsTimeFilter.Last7Days;

            // Get service filter
            var serviceFilter = cmbServiceFilter.SelectedItem as FilterItem<string>;
            _currentServiceFilter = serviceFilter?.Value;

            // Get metric filter
            var metricFilter = cmbMetricFilter.SelectedItem as FilterItem<StatsMetricType>;
            // Duration is the fallback metric, matching the default branches of GetMetricLabel and
            // GetMetricField.
            _currentMetric = metricFilter?.Value ?? StatsMetricType.Duration;

            // Apply filters
            _parser.ApplyFilters(_allRecords, _currentTimeFilter, _currentServiceFilter);

            // Refresh chart
            RefreshChart();
        }

        /// <summary>
        /// The return value of ApplyFilters is not used. This method reads each record's
        /// MatchesFilter flag instead, so it must run after ApplyFilters, or it shows whatever the
        /// previous filter run left.
        /// </summary>
        private void RefreshChart()
        {
            var filteredRecords = _allRecords.Where(r => r.MatchesFilter).ToList();
            // Both statistics calls receive the complete _allRecords list rather than
            // filteredRecords.
            var serviceStats = _parser.CalculateServiceStats(_allRecords);
            var overallStats = _parser.GetOverallStats(_allRecords);

            // For example, with 500 parsed records of which 120 are flagged, the status label
            // reports 120 shown out of 500.
            lblStatus.Text = $"Zobrazených {filteredRecords.Count} záznamov z {_allRecords.Count}";
            webViewLogger.Info("Displaying {0} filtered records, metric: {1}", filteredRecords.Count, _currentMetric);

            string html = GenerateChartHtml(filteredRecords, serviceStats, overallStats);

            // Save HTML for debugging
            try
            {
                // Every generated page is also written to stats-debug.html under the user app data
                // path, overwriting the previous copy. A write failure is only logged, so the
                // chart is still displayed.
                var debugPath = System.IO.Path.Combine(Application.UserAppDataPath, "stats-debug.html");
                System.IO.File.WriteAllText(debugPath, html, Encoding.UTF8);
                webViewLogger.Info("Debug HTML saved to: {0}", debugPath);
            }
            catch (Exception ex)
            {
                webViewLogger.Error(ex, "Failed to save debug HTML");
            }

            // Navigates at once when the browser is initialized; otherwise the page waits in
            // _pendingHtml for InitializeWebViewAsync.
            if (_webViewReady)
            {
                webViewLogger.Info("WebView ready, navigating to HTML ({0} chars)", html.Length);
                webView.NavigateToString(html);
            }
            else
            {
                webViewLogger.Info("WebView not ready, storing pending HTML ({0} chars)", html.Length);
                _pendingHtml = html;
            }
        }

        private string GetMetricLabel()
        {
            switch (_currentMetric)
            {
                case StatsMetricType.RequestSize:
                    return "Veľkosť request (KB)";
                case StatsMetricType.ResponseSize:
                    return "Veľkosť response (KB)";
                default:
                    return "Čas odozvy (ms)";
            }
        }

        /// <summary>
        /// The returned names are inserted into the script as d.&lt;field&gt;, so they must match
        /// the property names written by GenerateChartDataJson exactly. For example, ResponseSize
        /// plots d.responseKb. Duration and any other value fall to totalMs.
        /// </summary>
        private string GetMetricField()
        {
            switch (_currentMetric)
            {
                case StatsMetricType.RequestSize:
                    return "requestKb";
                case StatsMetricType.ResponseSize:
                    return "responseKb";
                default:
                    return "totalMs";
            }
        }

        /// <summary>
        /// Builds the page in this order: a head with the chart scripts and CSS, then either the
        /// chart block or a no-data block, then the statistics table, then the chart script. The
        /// script is emitted only when records exist, because it looks up the mainChart canvas that
        /// only the chart block contains. It comes after the canvas so that getElementById finds
        /// the element while the page is parsed.
        /// </summary>
        private string GenerateChartHtml(List<StatsRecord> records, List<ServiceStats> serviceStats, ServiceStats overallStats)
        {
            var sb = new StringBuilder();

            // Build chart data for JavaScript - scatter plot format
            var chartDataJson = GenerateChartDataJson(records);

            // Generate stats table before the main string builder
            var statsTableHtml = GenerateStatsTableHtml(serviceStats, overallStats);
            var metricField = GetMetricField();
            var metricLabel = GetMetricLabel();

            // The three script tags fetch Chart.js, its date-fns time adapter and the zoom plugin
            // from jsDelivr at pinned versions. The chart can draw only if these loads succeed.
            sb.Append(@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <script src='https://cdn.jsdelivr.net/npm/chart.js@4.4.1/dist/chart.umd.min.js'></script>
    <script src='https://cdn.jsdelivr.net/npm/chartjs-adapter-date-fns@3.0.0/dist/chartjs-adapter-date-fns.bundle.min.js'></script>
    <script src='https://cdn.jsdelivr.net/npm/chartjs-plugin-zoom@2.0.1/dist/chartjs-plugin-zoom.min.js'></script>
    <style>
        * { box-sizing: border-box; }
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            margin: 0;
            padding: 15px;
            background-color: #f8f9fa;
        }
        .chart-container {
            background: white;
            border-radius: 8px;
            padding: 15px;
            margin-bottom: 15px;
            box-shadow: 0 1px 3px rgba(0,0,0,0.1);
        }
        .chart-header {
            display: flex;
            justify-content: space-between;
            align-items: center;
            margin-bottom: 10px;
        }
        .chart-title {
            font-size: 14px;
            font-weight: 600;
            color: #495057;
            margin: 0;
        }
        .chart-controls {
            display: flex;
            gap: 8px;
        }
        .btn {
            padding: 5px 12px;
            background: #6c757d;
            color: white;
            border: none;
            border-radius: 4px;
            cursor: pointer;
            font-size: 11px;
            transition: background 0.2s;
        }
        .btn:hover { background: #5a6268; }
        .chart-wrapper {
            position: relative;
            height: 320px;
        }
        .zoom-hint {
            text-align: center;
            color: #868e96;
            font-size: 11px;
            margin-top: 8px;
        }
        .legend-custom {
            display: flex;
            justify-content: center;
            gap: 20px;
            margin-top: 8px;
            font-size: 12px;
        }
        .legend-item {
            display: flex;
            align-items: center;
            gap: 5px;
        }
        .legend-dot {
            width: 10px;
            height: 10px;
            border-radius: 50%;
        }
        .legend-dot.ok { background: rgba(54, 162, 235, 0.8); }
        .legend-dot.error { background: rgba(220, 53, 69, 0.9); }
        .stats-table {
            width: 100%;
            border-collapse: collapse;
            font-size: 12px;
        }
        .stats-table th, .stats-table td {
            padding: 10px 12px;
            text-align: left;
            border-bottom: 1px solid #e9ecef;
        }
        .stats-table th {
            background-color: #f8f9fa;
            font-weight: 600;
            color: #495057;
            position: sticky;
            top: 0;
        }
        .stats-table tr:hover {
            background-color: #f8f9fa;
        }
        .stats-table tr.total-row {
            background-color: #e9ecef;
            font-weight: 600;
        }
        .error-rate {
            font-weight: 600;
            padding: 2px 6px;
            border-radius: 3px;
        }
        .error-rate.high { background: #f8d7da; color: #721c24; }
        .error-rate.medium { background: #fff3cd; color: #856404; }
        .error-rate.low { background: #d4edda; color: #155724; }
        .no-data {
            text-align: center;
            padding: 40px;
            color: #868e96;
            font-size: 14px;
        }
        .info-box {
            background: #d1ecf1;
            color: #0c5460;
            padding: 8px 12px;
            border-radius: 4px;
            margin-top: 8px;
            font-size: 11px;
        }
    </style>
</head>
<body>
");

            // With no records, only the no-data message and the table are written, and the script
            // block below is skipped as well.
            if (records.Count == 0)
            {
                sb.Append(@"
    <div class='chart-container'>
        <div class='no-data'>
            <p>Žiadne dáta pre zvolené obdobie a filter.</p>
            <p>Skúste zmeniť časové obdobie alebo filter služby.</p>
        </div>
    </div>
");
            }
            else
            {
                // The metric label is HTML-encoded here, while the script encodes the same label
                // with EscapeJs for a JavaScript string. The info box shows how many points were
                // passed to the chart.
                sb.Append($@"
    <div class='chart-container'>
        <div class='chart-header'>
            <h3 class='chart-title'>{EscapeHtml(metricLabel)}</h3>
            <div class='chart-controls'>
                <button class='btn' onclick='resetZoom()'>Reset Zoom</button>
            </div>
        </div>
        <div class='chart-wrapper'>
            <canvas id='mainChart'></canvas>
        </div>
        <div class='legend-custom'>
            <div class='legend-item'><span class='legend-dot ok'></span> Úspešné volania</div>
            <div class='legend-item'><span class='legend-dot error'></span> Chybové volania</div>
        </div>
        <div class='zoom-hint'>
            Tip: Potiahnite myšou pre výber oblasti | Koliesko myši pre zoom | Dvojklik pre reset
        </div>
        <div class='info-box'>Počet bodov: {records.Count}</div>
    </div>
");
            }

            // Stats table
            sb.Append(@"
    <div class='chart-container'>
        <h3 class='chart-title'>Štatistiky podľa služby</h3>
        " + statsTableHtml + @"
    </div>
");

            // JavaScript for chart creation
            if (records.Count > 0)
            {
                // The data array is pasted into the script as literal code and split by hasError
                // into two datasets with their own colours. Each point spreads the whole record
                // (...d), so the tooltip callbacks can read serviceName, totalMs, requestKb and
                // responseKb from context.raw. Wheel, pinch and drag zoom come from the zoom
                // plugin, and both the button and a double-click call resetZoom.
                sb.Append(@"
    <script>
        // Logovanie do C#
        function log(msg) {
            console.log(msg);
            try { window.chrome.webview.postMessage(msg); } catch(e) {}
        }

        log('Initializing chart...');

        const chartData = " + chartDataJson + @";
        log('Data points: ' + chartData.length);

        const okData = chartData.filter(d => !d.hasError).map(d => ({
            x: new Date(d.timestamp),
            y: d." + metricField + @",
            ...d
        }));

        const errorData = chartData.filter(d => d.hasError).map(d => ({
            x: new Date(d.timestamp),
            y: d." + metricField + @",
            ...d
        }));

        log('OK points: ' + okData.length + ', Error points: ' + errorData.length);

        const ctx = document.getElementById('mainChart').getContext('2d');
        const chart = new Chart(ctx, {
            type: 'scatter',
            data: {
                datasets: [{
                    label: 'Úspešné',
                    data: okData,
                    backgroundColor: 'rgba(54, 162, 235, 0.6)',
                    borderColor: 'rgba(54, 162, 235, 1)',
                    pointRadius: 5,
                    pointHoverRadius: 7
                }, {
                    label: 'Chybové',
                    data: errorData,
                    backgroundColor: 'rgba(220, 53, 69, 0.8)',
                    borderColor: 'rgba(220, 53, 69, 1)',
                    pointRadius: 6,
                    pointHoverRadius: 8
                }]
            },
            options: {
                responsive: true,
                maintainAspectRatio: false,
                scales: {
                    x: {
                        type: 'time',
                        time: {
                            displayFormats: {
                                hour: 'dd.MM HH:mm',
                                day: 'dd.MM',
                                week: 'dd.MM'
                            }
                        },
                        title: {
                            display: true,
                            text: 'Čas',
                            font: { size: 12 }
                        },
                        grid: { color: 'rgba(0,0,0,0.05)' }
                    },
                    y: {
                        title: {
                            display: true,
                            text: '" + EscapeJs(metricLabel) + @"',
                            font: { size: 12 }
                        },
                        beginAtZero: true,
                        grid: { color: 'rgba(0,0,0,0.05)' }
                    }
                },
                plugins: {
                    legend: { display: false },
                    tooltip: {
                        backgroundColor: 'rgba(0,0,0,0.8)',
                        titleFont: { size: 12 },
                        bodyFont: { size: 11 },
                        padding: 10,
                        callbacks: {
                            title: function(context) {
                                return context[0].raw.serviceName;
                            },
                            label: function(context) {
                                const d = context.raw;
                                const date = new Date(d.timestamp);
                                return [
                                    'Čas: ' + date.toLocaleString('sk-SK'),
                                    'Trvanie: ' + d.totalMs + ' ms',
                                    'Request: ' + d.requestKb.toFixed(1) + ' KB',
                                    'Response: ' + d.responseKb.toFixed(1) + ' KB',
                                    'Status: ' + (d.hasError ? 'CHYBA' : 'OK')
                                ];
                            }
                        }
                    },
                    zoom: {
                        zoom: {
                            wheel: { enabled: true },
                            pinch: { enabled: true },
                            drag: {
                                enabled: true,
                                backgroundColor: 'rgba(54, 162, 235, 0.15)',
                                borderColor: 'rgba(54, 162, 235, 0.8)',
                                borderWidth: 1
                            },
                            mode: 'xy'
                        },
                        pan: {
                            enabled: true,
                            mode: 'xy'
                        }
                    }
                }
            }
        });

        function resetZoom() {
            chart.resetZoom();
        }

        document.getElementById('mainChart').addEventListener('dblclick', function() {
            chart.resetZoom();
        });

        log('Chart created successfully');
    </script>
");
            }

            // Closes the document that every branch above opened.
            sb.Append(@"
</body>
</html>");

            return sb.ToString();
        }

        /// <summary>
        /// Writes the array by hand. The script evaluates it as a JavaScript literal, not through
        /// JSON.parse, so JavaScript escaping rules apply to serviceName. The timestamp has no
        /// offset, so new Date in the page reads it as local time.
        /// </summary>
        private string GenerateChartDataJson(List<StatsRecord> records)
        {
            var sb = new StringBuilder();
            sb.Append("[");

            bool first = true;
            foreach (var record in records)
            {
                // Writes a comma before every element except the first; an empty list yields "[]".
                if (!first) sb.Append(",");
                first = false;

                // Format: {"timestamp":"2024-01-15T10:30:00","serviceName":"eGen::getVykazPoistenca","hasError":false,"totalMs":50,"requestKb":2.5,"responseKb":3.1}
                var timestamp = record.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss");
                // EscapeJs turns ' into \', which is valid inside a JavaScript string literal, the
                // form in which this text is evaluated.
                var serviceName = EscapeJs(record.ServiceName);
                // Bytes are divided by 1024 and written with two decimals in the invariant
                // culture, so the decimal separator is always a point and cannot split the array
                // literal. For example, a RequestLen of 2560 becomes 2.50.
                var requestKb = (record.RequestLen / 1024.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                var responseKb = (record.ResponseLen / 1024.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

                sb.Append($"{{\"timestamp\":\"{timestamp}\",\"serviceName\":\"{serviceName}\",\"hasError\":{(record.HasError ? "true" : "false")},\"totalMs\":{record.TotalMs},\"requestKb\":{requestKb},\"responseKb\":{responseKb}}}");
            }

            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a table with a two-row header that groups Min, Avg and Max under time, sent size
        /// and received size. It adds one row per entry of serviceStats and a bold total row only
        /// when overallStats has at least one call.
        /// </summary>
        private string GenerateStatsTableHtml(List<ServiceStats> serviceStats, ServiceStats overallStats)
        {
            var sb = new StringBuilder();

            sb.Append(@"
        <table class='stats-table'>
            <thead>
                <tr>
                    <th rowspan='2'>Služba</th>
                    <th rowspan='2'>Počet</th>
                    <th rowspan='2'>% chýb</th>
                    <th colspan='3' style='text-align:center;border-bottom:1px solid #dee2e6'>Čas (ms)</th>
                    <th colspan='3' style='text-align:center;border-bottom:1px solid #dee2e6'>Odoslané</th>
                    <th colspan='3' style='text-align:center;border-bottom:1px solid #dee2e6'>Prijaté</th>
                </tr>
                <tr>
                    <th>Min</th><th>Avg</th><th>Max</th>
                    <th>Min</th><th>Avg</th><th>Max</th>
                    <th>Min</th><th>Avg</th><th>Max</th>
                </tr>
            </thead>
            <tbody>
");

            foreach (var stat in serviceStats)
            {
                // The returned text becomes the second class of the span, so it is meant to match
                // the .error-rate.high, .medium and .low rules in the page stylesheet.
                var errorClass = stat.GetErrorRateClass();
                // The full service name goes into the title tooltip and the short name is shown.
                // The percentage uses F1 in the current culture.
                sb.Append($@"
                <tr>
                    <td title='{EscapeHtml(stat.ServiceName)}'>{EscapeHtml(stat.GetShortServiceName())}</td>
                    <td>{stat.TotalCalls}</td>
                    <td><span class='error-rate {errorClass}'>{stat.ErrorPercentage:F1}%</span></td>
                    <td>{FormatMs(stat.MinMs)}</td>
                    <td>{FormatMs(stat.AvgMs)}</td>
                    <td>{FormatMs(stat.MaxMs)}</td>
                    <td>{FormatBytes(stat.MinRequestBytes)}</td>
                    <td>{FormatBytes(stat.AvgRequestBytes)}</td>
                    <td>{FormatBytes(stat.MaxRequestBytes)}</td>
                    <td>{FormatBytes(stat.MinResponseBytes)}</td>
                    <td>{FormatBytes(stat.AvgResponseBytes)}</td>
                    <td>{FormatBytes(stat.MaxResponseBytes)}</td>
                </tr>
");
            }

            // Overall stats row
            if (overallStats.TotalCalls > 0)
            {
                // The total row is skipped when there are no calls, leaving only the per-service
                // rows.
                var errorClass = overallStats.GetErrorRateClass();
                sb.Append($@"
                <tr class='total-row'>
                    <td><strong>CELKOM</strong></td>
                    <td><strong>{overallStats.TotalCalls}</strong></td>
                    <td><span class='error-rate {errorClass}'>{overallStats.ErrorPercentage:F1}%</span></td>
                    <td><strong>{FormatMs(overallStats.MinMs)}</strong></td>
                    <td><strong>{FormatMs(overallStats.AvgMs)}</strong></td>
                    <td><strong>{FormatMs(overallStats.MaxMs)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.MinRequestBytes)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.AvgRequestBytes)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.MaxRequestBytes)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.MinResponseBytes)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.AvgResponseBytes)}</strong></td>
                    <td><strong>{FormatBytes(overallStats.MaxResponseBytes)}</strong></td>
                </tr>
");
            }

            sb.Append(@"
            </tbody>
        </table>
");

            return sb.ToString();
        }

        /// <summary>
        /// Values below 1000 are printed as bare numbers, since the column header already says ms.
        /// For example, 1500 gives "1.5s" and 90000 gives "1.5m". The decimal separator follows the
        /// current culture, and negative input falls into the first branch.
        /// </summary>
        private string FormatMs(int ms)
        {
            if (ms < 1000)
                return $"{ms}";
            else if (ms < 60000)
                return $"{ms / 1000.0:F1}s";
            else
                return $"{ms / 60000.0:F1}m";
        }

        /// <summary>
        /// Uses 1024-based thresholds. For example, 1536 gives "1.5 KB" and 3145728 gives "3.0 MB",
        /// with the decimal separator of the current culture.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            else
                return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        private string EscapeHtml(string text)
        {
            // Null and empty input both give an empty string; otherwise WebUtility.HtmlEncode
            // replaces markup characters with entities.
            if (string.IsNullOrEmpty(text)) return "";
            return System.Net.WebUtility.HtmlEncode(text);
        }

        private string EscapeJs(string text)
        {
            // Backslashes are replaced first; otherwise the backslashes added by the later
            // replacements would be doubled again. For example, a"b\c becomes a\"b\\c. Both quote
            // kinds are escaped because the results go into the single-quoted axis title and the
            // double-quoted data strings.
            if (string.IsNullOrEmpty(text)) return "";
            return text
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("'", "\\'");
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Parses the records again and resets the service filter, unlike the combo handlers,
            // which only refilter the records already loaded.
            LoadData();
        }

        private void cmbTimeFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The three combo handlers rebuild the page from the current _allRecords without
            // parsing again.
            ApplyFiltersAndRefresh();
        }

        private void cmbServiceFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyFiltersAndRefresh();
        }

        private void cmbMetricFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyFiltersAndRefresh();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // The designer also sets DialogResult.Cancel on this button and makes it the
            // CancelButton, so Esc closes the form too.
            Close();
        }

        /// <summary>
        /// Pairs a filter value with its display text. The ComboBox shows ToString because no
        /// DisplayMember is set. ApplyFiltersAndRefresh casts SelectedItem back with an exact
        /// generic type, so an item added with a different T reads as no selection and falls back
        /// to the default.
        /// </summary>
        private class FilterItem<T>
        {
            public T Value { get; }
            public string DisplayText { get; }

            public FilterItem(T value, string displayText)
            {
                Value = value;
                DisplayText = displayText;
            }

            public override string ToString() => DisplayText;
        }
    }
}
