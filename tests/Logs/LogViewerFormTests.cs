using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using eZdravieServer;
using Microsoft.Web.WebView2.WinForms;
using ValdaTro;
using Xunit;

namespace Tests.Logs
{
    /// <summary>
    /// Prehliadač logov a štatistík nad dátami z AppDataFixture. WebBrowser pod Mono nič nezobrazí,
    /// preto sa panely kontrolujú cez HTML a dáta, ktoré formulár zostaví.
    /// </summary>
    [Collection("AppData")]
    public class LogViewerFormTests
    {
        private readonly AppDataFixture _f;

        public LogViewerFormTests(AppDataFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Searches nested controls too; Single fails unless exactly one control has the name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        private static object Private(object o, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var method = o.GetType().GetMethod(name, flags);
            // Tries a non-public instance method first, then a field of that name. The name must
            // not be overloaded, or GetMethod throws.
            return method != null ? method.Invoke(o, args) : o.GetType().GetField(name, flags).GetValue(o);
        }

        private static void Show(Form form)
        {
            form.Show();
            // Pumps the message loop so Load handlers and posted work finish before the assertions
            // read the controls.
            for (int i = 0; i < 20; i++) Application.DoEvents();
        }

        [Fact]
        public void LogViewer_LogOfDayBySeverity_CallsFilteredWithCounter_FilesLoaded_Export()
        {
            using (var form = new LogViewerForm("<html>info</html>"))
            {
                Show(form);
                var count = Find<Label>(form, "lblCallsCount");
                var grid = Find<DataGridView>(form, "dataGridViewCalls");

                // Log zvoleného dňa (bez riadkov, ktoré medzitým zapísal NLog): predvolene Info a vyššie, ostatné stlmené
                var log = ((List<LogEntry>)Private(form, "_logEntries")).Where(e => e.Timestamp < _f.Today.AddSeconds(5)).ToList();
                // Four entries today. The stack trace and blank line after "Boom" belong to the
                // ERROR entry, and "yesterday line" is on another day.
                Assert.Equal(4, log.Count);
                // The level "Warn" matches regardless of case.
                Assert.Equal(new[] { "Started", "Warn" }, new[] { log[0].Message, log[3].Level.ToString() });
                Assert.Contains("at X.Y()", log[1].Message);
                Find<ComboBox>(form, "cmbSeverityFilter").SelectedIndex = 3; // Error
                Assert.Equal(LogSeverity.Error, log.Single(e => e.MatchesFilter).Level);
                // With Error selected, the other three entries are rendered dimmed, not removed.
                Assert.Equal(3, Regex.Matches(LogParser.GenerateHtml(log), "dimmed'").Count);
                Find<DateTimePicker>(form, "dtpLogDate").Value = _f.Today.AddDays(-1);
                Assert.Equal("yesterday line", ((List<LogEntry>)Private(form, "_logEntries")).Single().Message);

                // Volania: predvolene jeden mesiac (zbalený deň je starší), spolu 2 roky
                Assert.Equal("Volaní: 3 z 4", count.Text);
                // Rows are newest first, so index 1 is the 00:00:02 ZapisSuhlas call. The grid
                // shows the service name without its version suffix.
                var failed = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ElementAt(1);
                Assert.Equal(new object[] { false, _f.Today.AddSeconds(2).ToString("dd.MM.yyyy HH:mm:ss"), "CHYBA", "HPRO123", "ZapisSuhlasOsobyPrePZS", "Pacient neexistuje" }, failed);
                Find<CheckBox>(form, "chkOnlyErrors").Checked = true;
                Assert.Equal("Volaní: 1 z 4", count.Text);
                Find<CheckBox>(form, "chkOnlyErrors").Checked = false;
                Find<ComboBox>(form, "cmbTimeFilter").SelectedIndex = 0; // Posledné 2 roky
                var services = Find<ComboBox>(form, "cmbServiceFilter");
                services.SelectedIndex = services.FindStringExact("DajZP_PrZS_GW_v2");
                // Over two years DajZP_PrZS_GW_v2 has two calls: today's and the zipped one.
                Assert.Equal("Volaní: 2 z 4", count.Text);
                services.SelectedIndex = 0;
                Find<ComboBox>(form, "cmbTimeFilter").SelectedIndex = 4; // Dnes
                Assert.Equal("Volaní: 3 z 4", count.Text);

                // Detail: chybové súbory otvorené, obsah súboru s podčiarkovníkom v mene sa načíta
                var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
                var failedCall = (CallEntry)rows[1].Tag;
                var html = (string)Private(form, "GenerateAccordionHtml", failedCall, new FileSystemCallsDataSource().GetCallFileInfos(failedCall.Id));
                // Element ids come from the file name with the dot replaced by a hyphen: "2.txt" →
                // "header-2-txt". LoadFileFromBrowser below takes the same form and keeps the
                // underscore.
                Assert.Contains("class='accordion-header error expanded' id='header-2-txt'", html);
                Assert.Contains("Trvanie: 80ms", html);
                // Makes the sumar call current, so LoadFileFromBrowser reads from it.
                grid.CurrentCell = rows[0].Cells[1];
                form.LoadFileFromBrowser("kontaktne_udaje-xml");
                var cache = (Dictionary<string, Dictionary<string, string>>)Private(form, "_fileCache");
                // The cached XML is re-indented with two spaces; the Replace makes the check
                // independent of the line ending.
                Assert.Equal("<k>\n  <tel>0900</tel>\n</k>", cache[((CallEntry)rows[0].Tag).Id]["kontaktne_udaje.xml"].Replace("\r\n", "\n"));

                // Export viditeľných volaní
                var zipPath = Path.Combine(_f.Root, "export.zip");
                File.WriteAllText(zipPath, "");   // existujúci súbor, prepísanie potvrdené v dialógu
                Private(form, "ExportToZip", zipPath, rows.Select(r => (CallEntry)r.Tag).ToList());
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    var sumarId = ((CallEntry)rows[0].Tag).Id;
                    var names = zip.Entries.Select(e => e.FullName).ToList();
                    // The info protocol passed to the constructor comes first.
                    Assert.Equal(new[] { "info-protokol.html", "log.txt" }, names.Take(2));
                    Assert.Contains("calls/" + sumarId + "/kontaktne_udaje.xml", names);
                    // Only the three visible calls are exported: ZapisSuhlas has 4 files, DajZP 4
                    // and sumar 2.
                    Assert.Equal(4 + 4 + 2, names.Count(n => n.StartsWith("calls/")));
                    Assert.Equal("export-info.txt", names.Last());
                    using (var reader = new StreamReader(zip.GetEntry("export-info.txt").Open()))
                        Assert.Contains("Počet volaní: 3", reader.ReadToEnd());
                }
                form.Close();
            }
        }

        [Fact]
        public void StatsViewer_PerServiceTable_TimeAndServiceFilters()
        {
            using (var form = new StatsViewerForm())
            {
                Show(form);
                var web = Find<WebView2>(form, "webView");
                var status = Find<Label>(form, "lblStatus");

                // Posledných 7 dní: 3 zo 4 záznamov (chybný riadok sa preskočí)
                Assert.Equal("Zobrazených 3 záznamov z 4", status.Text);
                // Today's DajZP rows take 100 and 300 ms: count 2, min 100, average 200, max 300.
                Assert.Equal(new[] { "DajZP_PrZS", "2", "100", "200", "300" }, Row(web.Html, "DajZP_PrZS_GW_v2"));
                Assert.Equal(new[] { "ZapisSuhlasOsobyPrePZS", "1", "50", "50", "50" }, Row(web.Html, "ZapisSuhlasOsobyPrePZS_v1"));
                // One of the two DajZP calls failed.
                Assert.Contains("error-rate high", web.Html);

                Find<ComboBox>(form, "cmbTimeFilter").SelectedIndex = 3; // Všetko
                // Adding the 900 ms row from ten days back: (100 + 300 + 900) / 3 = 433.
                Assert.Equal(new[] { "DajZP_PrZS", "3", "100", "433", "900" }, Row(web.Html, "DajZP_PrZS_GW_v2"));
                var services = Find<ComboBox>(form, "cmbServiceFilter");
                services.SelectedIndex = services.FindStringExact("ZapisSuhlasOsobyPrePZS_v1");
                Assert.Equal("Zobrazených 1 záznamov z 4", status.Text);
                Assert.Null(Row(web.Html, "DajZP_PrZS_GW_v2"));
                form.Close();
            }
        }

        // Služba, počet a min/avg/max ms z riadku tabuľky štatistík
        private static string[] Row(string html, string service)
        {
            // The title holds the full service name while the cell text drops the version.
            // Singleline lets the lazy match cross line breaks up to the first </tr>.
            var row = Regex.Match(html, "<td title='" + service + "'>(.*?)</tr>", RegexOptions.Singleline);
            if (!row.Success) return null;
            var cells = Regex.Matches(row.Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // cells[2] is not compared.
            return new[] { cells[0], cells[1], cells[3], cells[4], cells[5] };
        }
    }
}
