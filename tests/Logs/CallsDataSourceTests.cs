using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ValdaTro;
using Xunit;

namespace Tests.Logs
{
    /// <summary>
    /// %APPDATA%\TalvatixEZdravie v dočasnom priečinku (Mono: ApplicationData = $XDG_CONFIG_HOME):
    /// log.txt, calls\ (dnešné volania, jeden zbalený deň, jeden deň starší ako 2 roky) a stats.csv.
    /// </summary>
    public sealed class AppDataFixture : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can put it back; it is null when unset, and setting null removes the
        /// variable again.
        /// </summary>
        private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ezs-logs-" + Guid.NewGuid().ToString("N"));
        public readonly DateTime Today = DateTime.Today;
        public DateTime ZippedDay => Today.AddDays(-40);

        public AppDataFixture()
        {
            // This must run before anything reads ApplicationData: under Mono that folder follows
            // XDG_CONFIG_HOME, so all data below lands in Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            var app = Path.Combine(Root, "TalvatixEZdravie");
            Directory.CreateDirectory(app);

            string d0 = Today.ToString("yyyy-MM-dd"), d1 = Today.AddDays(-1).ToString("yyyy-MM-dd");
            File.WriteAllText(Path.Combine(app, "log.txt"),
                $"{d1} 10:00:00.001|INFO|ValdaTro.Old|yesterday line\n" +
                $"{d0} 00:00:00.100|INFO|eZdravieServer.SysTrayApp|Started\n" +
                $"{d0} 00:00:01.100|ERROR|ValdaTro.NcziCryptoImpl|Boom\nSystem.Exception: Boom\n   at X.Y()\n\n" +
                $"{d0} 00:00:02.000|DEBUG|ValdaTro.X|dbg with | pipe\n" +
                $"{d0} 00:00:03.000|Warn|A.B|mixed case level\n");

            Call(Today, "DajZP_PrZS_GW_v2_000001_MSG-1", ("0.xml", "<a/>"), ("00.xml", "<e><a/></e>"), ("1.xml", "<r><zp>24</zp></r>"), ("timing.txt", "total=120\nhpro=HPRO123\nsendreceive=100"));
            Call(Today, "ZapisSuhlasOsobyPrePZS_v1_000002_MSG-2", ("0.xml", "<a/>"), ("2.txt", "Pacient neexistuje\nDetail"), ("2ex.txt", "System.Exception"), ("timing.txt", "total=80\nhpro=HPRO123"));
            Call(Today, "sumar_000003_8001011234", ("kontaktne_udaje.xml", "<k><tel>0900</tel></k>"), ("eds.xml", "<eds/>"));
            // Forty days back is outside the one-month default of the log viewer but inside the
            // two-year window.
            var dayDir = Call(ZippedDay, "DajZP_PrZS_GW_v2_101010_MSG-0", ("1.xml", "<r/>"), ("timing.txt", "total=300"));
            // Zbalený deň ako v PurgeNcziLogs
            ZipFile.CreateFromDirectory(dayDir, dayDir + ".zip", CompressionLevel.Optimal, includeBaseDirectory: false);
            // Only the .zip remains, so the reader has to open the archive; the test checks that
            // the folder is gone.
            Directory.Delete(dayDir, true);
            // Three years old, beyond the two-year window, so no test expects to see this call.
            Call(Today.AddYears(-3), "DajZP_PrZS_GW_v2_101010_OLD", ("1.xml", "<r/>"));

            string T(DateTime t) => t.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture);
            // Four valid rows and one broken row. Today's DajZP rows take 100 and 300 ms, and one
            // of them has HasError=1. MSG-4 is ten days old, so a 7-day view shows 3 of 4, and
            // "all" gives DajZP 100, 300 and 900 ms (average 1300/3 = 433).
            File.WriteAllText(Path.Combine(app, "stats.csv"),
                "Timestamp,ServiceName,HasError,TotalMs,RequestLen,ResponseLen,MessageId\n" +
                $"{T(Today.AddSeconds(1))},DajZP_PrZS_GW_v2,0,100,1024,2048,prepare=5,sendreceive=90,MSG-1\n" +
                $"{T(Today.AddSeconds(2))},DajZP_PrZS_GW_v2,1,300,1024,0,MSG-2\n" +
                $"{T(Today.AddSeconds(3))},ZapisSuhlasOsobyPrePZS_v1,0,50,512,512,MSG-3\n" +
                $"{T(Today.AddDays(-10))},DajZP_PrZS_GW_v2,0,900,100,100,MSG-4\n" +
                "broken,line\n");
        }

        private string Call(DateTime day, string folder, params (string Name, string Text)[] files)
        {
            // The layout is calls/yyyy-MM/dd/<folder>, and a call Id is that same relative path,
            // e.g. yyyy-MM/dd/DajZP_PrZS_GW_v2_000001_MSG-1.
            var dayDir = Path.Combine(Root, "TalvatixEZdravie", "calls", day.ToString("yyyy-MM"), day.ToString("dd"));
            Directory.CreateDirectory(Path.Combine(dayDir, folder));
            foreach (var f in files)
                File.WriteAllText(Path.Combine(dayDir, folder, f.Name), f.Text);
            return dayDir;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Every class in the "AppData" collection shares one fixture instance, and xUnit does not run
    /// them in parallel. That matters because XDG_CONFIG_HOME is process-wide.
    /// </summary>
    [CollectionDefinition("AppData")]
    public class AppDataCollection : ICollectionFixture<AppDataFixture>
    {
    }

    [Collection("AppData")]
    public class CallsDataSourceTests
    {
        private readonly AppDataFixture _f;

        public CallsDataSourceTests(AppDataFixture f)
        {
            _f = f;
        }

        [Fact]
        public void ReadsCallFoldersAndZippedDays()
        {
            var source = new FileSystemCallsDataSource();
            var calls = source.GetCalls(TimeFilterHelper.GetStartDate(TimeFilterOption.TwoYears), DateTime.Now).ToList();

            // Newest first: today's calls at 00:00:03, :02 and :01, then the zipped day. Service
            // names sort case-insensitively; ordinal order would put "ZapisSuhlas..." before
            // "sumar".
            Assert.Equal(new[] { "sumar", "ZapisSuhlasOsobyPrePZS_v1", "DajZP_PrZS_GW_v2", "DajZP_PrZS_GW_v2" }, calls.Select(c => c.ServiceName));
            Assert.Equal(new[] { "DajZP_PrZS_GW_v2", "sumar", "ZapisSuhlasOsobyPrePZS_v1" }, source.GetServiceNames());

            var ok = calls[2];
            Assert.Equal(_f.Today.ToString("yyyy-MM/dd") + "/DajZP_PrZS_GW_v2_000001_MSG-1", ok.Id);
            // The number in the folder name is the time of day: 000001 → 00:00:01.
            Assert.Equal(_f.Today.AddSeconds(1), ok.Timestamp);
            Assert.Equal(("HPRO123", 120, false), (ok.HproCard, ok.DurationMs, ok.HasError));
            Assert.Equal(new[] { "0.xml", "00.xml", "1.xml", "timing.txt" }, source.GetCallFileInfos(ok.Id).Select(f => f.FileName));

            var failed = calls[1];
            // The error text is only the first line of 2.txt.
            Assert.Equal((true, "Pacient neexistuje"), (failed.HasError, failed.ErrorText));
            Assert.Equal(new[] { "2.txt", "2ex.txt" }, source.GetCallFileInfos(failed.Id).Where(f => f.IsError).Select(f => f.FileName));

            // Zbalený deň: súbory sa čítajú zo zipu, priečinok volania už neexistuje
            var zipped = calls[3];
            // 101010 → 10:10:10 on the zipped day.
            Assert.Equal(_f.ZippedDay.Add(new TimeSpan(10, 10, 10)), zipped.Timestamp);
            Assert.Equal(300, zipped.DurationMs);
            Assert.False(Directory.Exists(zipped.FolderPath));
            Assert.Equal("<r/>", source.GetSingleCallFile(zipped.Id, "1.xml"));
            // "<r/>" is 4 bytes, and the size is read from the zip entry.
            Assert.Equal("4 B", source.GetCallFileInfos(zipped.Id).Single(f => f.FileName == "1.xml").GetSizeDisplay());

            Assert.Equal("<k><tel>0900</tel></k>", source.GetSingleCallFile(calls[0].Id, "kontaktne_udaje.xml"));
            // A missing file gives null, not an exception; an unknown call gives an empty list.
            Assert.Null(source.GetSingleCallFile(calls[0].Id, "missing.xml"));
            Assert.Empty(source.GetCallFileInfos("2000-01/01/none"));
        }
    }
}
