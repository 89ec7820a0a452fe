using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using eZdravieServer;
using Newtonsoft.Json.Linq;
using Servers;
using Xunit;

namespace Tests.Support
{
    /// <summary>Stand-iny na porte, na ktorý ukazujú appSettings testov (tests/App.config).</summary>
    public sealed class SupportFixture : IDisposable
    {
        /// <summary>
        /// tests/App.config points the program's URLs at this port, so change both together.
        /// </summary>
        public const int Port = 47210;
        public StandInHost Host { get; } = Servers.Program.Start(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        public void Dispose() => Host.Dispose();
    }

    public class SupportTests : IClassFixture<SupportFixture>
    {
        private readonly SupportFixture _f;

        public SupportTests(SupportFixture f)
        {
            _f = f;
        }

        [Fact]
        public async Task Upload_IsEncryptedForTheServer_AndStoredAsSent()
        {
            string file = Path.GetTempFileName();
            // The byte cast wraps modulo 256. For example, i = 40 gives 280, which becomes 24.
            byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, content);
            try
            {
                string reference = await SupportUploader.UploadAsync("eZdravieServer protokol [P1/10234567]", file, "protocol", "P1/10234567");

                Assert.StartsWith("EZS-", reference);
                var store = _f.Host.Handlers.OfType<SupportUploadServer>().Single().StoreDir;
                // Content is stored beside its metadata, under the same name without ".json".
                string meta = Directory.GetFiles(store, "*.json").Single(m => (string)JObject.Parse(File.ReadAllText(m))["reference"] == reference);
                Assert.Equal(content, File.ReadAllBytes(meta.Substring(0, meta.Length - ".json".Length)));
                Assert.Equal("P1/10234567", (string)JObject.Parse(File.ReadAllText(meta))["identity"]);

                // 500 pri nahrávaní obsahu (úložisko stand-inu chýba) sa skúsi znova
                Directory.Move(store, store + ".off");
                File.WriteAllText(store, "");
                var retried = SupportUploader.UploadAsync("eZdravieServer protokol [P1/10234567]", file, "protocol");
                Thread.Sleep(1000);
                File.Delete(store);
                Directory.Move(store + ".off", store);
                Assert.StartsWith("EZS-", await retried);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task DiagRegistration_KeepsKeyAcrossStarts_AndSendsHeartbeats()
        {
            string stateFile = Path.Combine(Path.GetTempPath(), "ezs-diag-" + Guid.NewGuid().ToString("N"), "diag.json");
            var manager = new TalvatixDiagManager(stateFile);
            Assert.False(manager.IsRegistered);
            // The constructor writes the state file before any registration, with the key marked
            // DPAPI:.
            Assert.Contains("DPAPI:", File.ReadAllText(stateFile));

            // The interval is static and affects every manager in the process, so finally restores
            // it.
            TalvatixDiagManager.HeartbeatInterval = TimeSpan.FromMilliseconds(100);
            try
            {
                await manager.RegisterAsync();
                var client = _f.Host.Handlers.OfType<DiagServer>().Single().Clients[manager.GetRegistrationInfo().ClientId];
                Assert.Equal(manager.PublicKey, client.PublicKey);

                // A second manager on the same file models a restart: same registration and same
                // key.
                var restarted = new TalvatixDiagManager(stateFile);
                Assert.True(restarted.IsRegistered);
                Assert.Equal(manager.PublicKey, restarted.PublicKey);

                await restarted.StartDaemonAsync();
                // Up to 100 × 50 ms = 5 s for two heartbeats.
                for (int i = 0; i < 100 && client.Heartbeats < 2; i++) Thread.Sleep(50);
                Assert.True(client.Heartbeats >= 2);
            }
            finally
            {
                TalvatixDiagManager.HeartbeatInterval = TimeSpan.FromMinutes(5);
            }
        }
    }
}
