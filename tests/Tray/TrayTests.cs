using System;
using System.IO;
using System.Linq;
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
    public class TrayTests
    {
        private readonly TrayFixture _f;

        public TrayTests(TrayFixture f)
        {
            _f = f;
        }

        private string Text(string field) => _f.Ui(() => _f.Field<ToolStripItem>(field).Text);

        [Fact]
        public void Headers_FollowHealthChecksAndCard()
        {
            var results = SysTrayApp.HealthCheckMonitor.LastResults;
            Assert.Equal(8, results.Count);
            TrayFixture.Wait(() => Text("menuHproHeader") == string.Format(Strings.Menu_Hpro_Format, TrayFixture.HproId));
            TrayFixture.Wait(() => Text("menuStatusHeader") != Strings.Menu_Status_Initializing);
            Assert.Equal(string.Format(Strings.Tooltip_Format, Text("menuStatusHeader")), _f.Ui(() => _f.Field<NotifyIcon>("trayIcon").Text));

            // Karta vybratá: čítačka bez karty → HPRO chýba, stav (najhorší výsledok) aspoň upozornenie.
            _f.WriteCards(null);
            try
            {
                TrayFixture.Wait(() => Text("menuHproHeader") == Strings.Menu_Hpro_None);
                SysTrayApp.HealthCheckMonitor.RefreshNowAsync().Wait();
                TrayFixture.Wait(() => Text("menuStatusHeader") != Strings.Menu_Status_Ok && Text("menuStatusHeader") != Strings.Menu_Status_Info);
                Assert.Equal(HealthCheckSeverity.Warn, SysTrayApp.HealthCheckMonitor.LastResults.Single(r => r.Label == Strings.Health_HproCard).Severity);
            }
            finally
            {
                _f.WriteCards(DateTime.Today.AddDays(10));
            }
            TrayFixture.Wait(() => Text("menuHproHeader") != Strings.Menu_Hpro_None);
        }
    }
}
