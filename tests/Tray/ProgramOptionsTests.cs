using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Grpc.Core;
using ValdaTro;
using Xunit;

namespace Tests.Tray
{
    /// <summary>Voľby, ktoré program spracuje pred trayom (RunWithOptions), na spustenom eZdravieServer.exe.</summary>
    public class ProgramOptionsTests : IDisposable
    {
        private readonly Servers.StandInHost _host = TrayFixture.StartStandIns(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        public void Dispose() => _host.Dispose();

        [Fact]
        public void EnvPreprod_SwitchesNcziSettings_AndTestRunsAtStart()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The exe.config in the test bin directory is edited here. finally restores the
            // original text.
            string config = Path.Combine(bin, "eZdravieServer.exe.config");
            string original = File.ReadAllText(config);
            string home = Path.Combine(Path.GetTempPath(), "ezs-options-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "cards.json"), "{ \"readers\": [ { \"name\": \"Gemalto PC Twin Reader 00 00\", \"card\": " +
                "{ \"type\": \"hpro\", \"atr\": \"3BFF96\", \"id\": \"10234567\", \"name\": \"Jan Novak\", \"pin\": \"1234\" } } ] }");
            // identita lekára už známa (sc_…): Mono neuloží appSettings s file= (Configuration.Save zlyhá a súbor ostane skrátený)
            File.WriteAllText(config, original.Replace("<appSettings file=\"./nczi/prod/app.config\">",
                "<appSettings file=\"./nczi/prod/app.config\"><add key=\"sc_10234567\" value=\"P12345678901|020|všeobecné lekárstvo\" />"));
            // The working directory is bin, so the relative ./nczi/... paths resolve there.
            var start = new ProcessStartInfo("mono", "eZdravieServer.exe --env preprod --test --updater 0 --aph 0") { WorkingDirectory = bin, UseShellExecute = false };
            // With XDG_CONFIG_HOME set, the log lies at home/TalvatixEZdravie/log.txt, not under
            // .config.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            start.EnvironmentVariables["TMPDIR"] = home; // vlastná rúra jednej inštancie (tray testov v tomto procese ešte počúva)
            start.EnvironmentVariables["EZS_SIMULATED_CARDS"] = Path.Combine(home, "cards.json");
            start.EnvironmentVariables["EZDRAVIE_NCZI_ESB_URL"] = _host.BaseUrl + "/nczi/esb";
            start.EnvironmentVariables["EZDRAVIE_NCZI_IAM_URL"] = _host.BaseUrl + "/nczi/iam";
            start.EnvironmentVariables["EZDRAVIE_METRICS_CONFIG_URL"] = "OFF";
            start.EnvironmentVariables["EZDRAVIE_GRAPHITE_SERVER"] = "net.tcp://127.0.0.1:" + (_host.Port + 2);
            var program = Process.Start(start);
            try
            {
                string log = Path.Combine(home, "TalvatixEZdravie", "log.txt");
                // The program keeps the log open, hence FileShare.ReadWrite. A log that does not
                // exist yet reads as empty.
                string Log() { try { using (var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); } catch (IOException) { return ""; } }
                // Up to 900 × 100 ms = 90 s, ending early if the program exits.
                for (int i = 0; i < 900 && !Log().Contains("NCZI test:") && !program.HasExited; i++) Thread.Sleep(100);
                Assert.Contains("NCZI test: OK", Log());
                // --env preprod rewrites the appSettings file attribute in exe.config.
                Assert.Contains("file=\"./nczi/preprod/app.config\"", File.ReadAllText(config));

                // 50051 matches ProgramFixture.GrpcPort. Up to 60 tries, each with a 2 s deadline
                // and a 500 ms pause after a failure.
                var channel = new Channel("127.0.0.1", 50051, ChannelCredentials.Insecure);
                string connection = null;
                for (int i = 0; i < 60 && connection == null; i++)
                {
                    try { connection = new NcziDiag.NcziDiagClient(channel).State(new None(), deadline: DateTime.UtcNow.AddSeconds(2)).ConnectionParams; }
                    catch (RpcException) { Thread.Sleep(500); }
                }
                channel.ShutdownAsync().Wait();
                Assert.EndsWith("služba: urn:nczi:ezdravie:preprod", connection);
            }
            finally
            {
                // The config is restored only after the program has ended.
                if (!program.HasExited) program.Kill();
                program.WaitForExit();
                File.WriteAllText(config, original);
                try { Directory.Delete(home, true); } catch { }
            }
        }
    }
}
