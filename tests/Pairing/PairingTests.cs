using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using eZdravieServer;
using EmbedIO;
using Grpc.Core;
using Grpc.Core.Testing;
using Servers;
using Xunit;

namespace Tests.Pairing
{
    /// <summary>Talvatix stand-in on a free port (TLS front on port+1); user folders redirected to a temp folder.</summary>
    public sealed class PairingFixture : IDisposable
    {
        public StandInHost Host { get; }
        public string Url => Host.BaseUrl + "/talvatix";
        public string TlsUrl => "https://127.0.0.1:" + (Host.Port + 1) + "/talvatix";
        public TalvatixServer Talvatix => Host.Handlers.OfType<TalvatixServer>().Single();

        public PairingFixture()
        {
            // Mono: LocalApplicationData (certificate) and ApplicationData (DPAPI keys) follow XDG. The user settings
            // (MdServers) stay in the test host's own user.config; Dispose leaves them empty.
            string home = Path.Combine(Path.GetTempPath(), "ezs-pairing-" + Guid.NewGuid().ToString("N"));
            // Environment variables are process-wide; they must be set before Program.Start and
            // before any code reads these folders.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            // The delay is short so the audit save timer fires well within the tests' 10-second
            // waits.
            TalvatixMdAuthManager.AuditSaveDelay = TimeSpan.FromMilliseconds(200);
            Host = Servers.Program.Start(FreePortPair(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        }

        internal static int FreePortPair()
        {
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                // Retries until port+1 also binds; the OS picked the first port.
                try { var next = new TcpListener(IPAddress.Loopback, port + 1); next.Start(); next.Stop(); return port; }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            // Leaves MdServers empty in the test host's user.config.
            TalvatixMdAuthManager.Instance.LogoutAllAsync().Wait();
            Host.Dispose();
        }
    }

    [CollectionDefinition("Pairing")]
    public class PairingCollection : ICollectionFixture<PairingFixture> { }

    [Collection("Pairing")]
    public class PairingTests
    {
        private readonly PairingFixture _f;
        private static TalvatixMdAuthManager Manager => TalvatixMdAuthManager.Instance;

        public PairingTests(PairingFixture f)
        {
            _f = f;
            // The manager is a process-wide singleton and xUnit creates a new class per test. So
            // every test starts with no connection and no stored certificate.
            Manager.LogoutAllAsync().Wait();
            CertificateStorage.DeleteAll();
        }

        [Fact]
        public async Task LoginIssued_StoresCertificateBeforeChange_ThenLogout()
        {
            bool certAtChange = false;
            // |= keeps true once any change event found the certificate already stored.
            EventHandler onChange = (s, e) => certAtChange |= CertificateStorage.HasCertificate();
            Manager.ConnectionChanged += onChange;
            // Unsubscribe even on failure, or the handler stays on the singleton for later tests.
            try { await Manager.LoginAsync(_f.Url, "lekar", "heslo123"); }
            finally { Manager.ConnectionChanged -= onChange; }

            var conn = Assert.Single(Manager.Connections);
            Assert.Equal(MdMode.Issued, conn.Mode);
            Assert.Equal("Talvatix Server (stand-in) (lekar)", conn.Name);
            Assert.Equal("127.0.0.1", conn.SourceAddress);
            Assert.Same(conn, Manager.FindByApiKey(conn.ApiKey));
            Assert.Null(Manager.FindByApiKey("neznamy"));
            Assert.True(certAtChange);
            using (var info = CertificateStorage.GetHttpsCertInfo())
                Assert.Equal(HttpsCertStatus.Ready, info.Status);

            await Manager.LogoutAsync(conn.Id);
            Assert.Empty(Manager.Connections);
            Assert.False(Manager.HasAny);
            Assert.Null(Manager.FindByApiKey(conn.ApiKey));
        }

        [Fact]
        public async Task LoginPinned_RecordsServerFingerprint_WithoutCertificate()
        {
            // Pinning goes only through the TLS front: the plain Url throws, and TlsUrl succeeds.
            await Assert.ThrowsAsync<TalvatixMdAuthException>(() => Manager.AddPinnedTalvatixAsync(_f.Url, "lekar", "heslo123"));

            await Manager.AddPinnedTalvatixAsync(_f.TlsUrl, "sestra", "sestra456");

            var conn = Assert.Single(Manager.Connections);
            Assert.Equal(MdMode.Pinned, conn.Mode);
            // 32 bytes as uppercase hex pairs joined by colons.
            Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}$", conn.PinnedCertFingerprint);
            using (var info = CertificateStorage.GetHttpsCertInfo())
                Assert.Equal(HttpsCertStatus.NoCert, info.Status);
        }

        [Fact]
        public async Task WrongPassword_ThrowsServerMessage()
        {
            var ex = await Assert.ThrowsAsync<TalvatixMdAuthException>(() => Manager.LoginAsync(_f.Url, "lekar", "zle"));
            Assert.Equal("Nesprávne meno alebo heslo.", ex.Message);
            Assert.False(Manager.HasAny);
        }

        [Fact]
        public async Task RecordCall_CountsAndPersists()
        {
            await Manager.LoginAsync(_f.Url, "lekar", "heslo123");
            var conn = Manager.Connections.Single();
            // Hook in before RecordCall so the timer's save runs inside the handler.
            var auditSaved = AuditSaved();
            Manager.RecordCall(conn.Id, "10.0.0.7");
            Manager.RecordCall(conn.Id, "10.0.0.8");
            Assert.Equal(2, conn.CallCount);
            Assert.Equal("10.0.0.8", conn.LastSeenIp);

            Assert.True(auditSaved.Wait(10000));
            // Reload so the new manager reads what was written, not the in-memory values.
            eZdravieServer.Properties.Settings.Default.Reload();
            var saved = new TalvatixMdAuthManager().FindByApiKey(conn.ApiKey);
            Assert.NotNull(saved);
            Assert.Equal(2, saved.CallCount);
            // The API key never appears as plain text in the stored setting.
            Assert.DoesNotContain(conn.ApiKey, eZdravieServer.Properties.Settings.Default.MdServers);
        }

        [Fact]
        public async Task MdAuthInterceptor_Rules()
        {
            // With no connection the interceptor lets every peer through.
            Assert.True(Allowed("ipv4:10.0.0.5:5000", null));           // no connection → open

            await Manager.LoginAsync(_f.Url, "lekar", "heslo123");
            string key = Manager.Connections.Single().ApiKey;
            // Once a connection exists, loopback peers over IPv4 and IPv6 still need no key.
            Assert.True(Allowed("ipv4:127.0.0.1:5000", null));
            Assert.True(Allowed("ipv6:[::1]:5000", null));
            Assert.True(Allowed("ipv4:10.0.0.5:5000", "Bearer " + key));
            Assert.False(Allowed("ipv4:10.0.0.5:5000", "Bearer neznamy"));
            Assert.False(Allowed("ipv4:10.0.0.5:5000", null));
        }

        [Fact]
        public async Task RestAuthModule_Rules()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var server = new WebServer(new WebServerOptions().WithUrlPrefix("http://127.0.0.1:" + port + "/"))
                .WithModule(new RestAuthModule("/")))
            {
                // The run task is discarded; disposing the server stops it.
                _ = server.RunAsync();
                // 403 = odmietnuté modulom, 404 = prešlo ďalej (žiadny kontrolér); 127.0.0.2 je "vzdialený" klient
                int Status(string path, string from, string authorization)
                {
                    using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
                    {
                        client.Connect(IPAddress.Loopback, port);
                        var stream = client.GetStream();
                        // HTTP/1.1 requires the Host header; the blank line ends the request.
                        var request = "GET " + path + " HTTP/1.1\r\nHost: x\r\n" + (authorization == null ? "" : "Authorization: " + authorization + "\r\n") + "\r\n";
                        var bytes = System.Text.Encoding.ASCII.GetBytes(request);
                        stream.Write(bytes, 0, bytes.Length);
                        var line = new StreamReader(stream).ReadLine();
                        // The status code is the second token of the status line, e.g. "HTTP/1.1
                        // 404 Not Found".
                        return int.Parse(line.Split(' ')[1]);
                    }
                }

                Assert.Equal(404, Status("/api/v1/crypto/x", "127.0.0.2", null));        // nikto prihlásený → otvorené
                await Manager.LoginAsync(_f.Url, "lekar", "heslo123");
                var conn = Manager.Connections.Single();
                Assert.Equal(404, Status("/api/v1/crypto/x", "127.0.0.1", null));        // localhost
                Assert.Equal(403, Status("/api/v1/diag/state", "127.0.0.2", null));      // diag tiež len s kľúčom
                Assert.Equal(404, Status("/debug/x", "127.0.0.2", null));                // mimo /api/
                Assert.Equal(403, Status("/api/v1/crypto/x", "127.0.0.2", null));
                Assert.Equal(403, Status("/api/v1/crypto/x", "127.0.0.2", "Bearer neznamy"));
                var auditSaved = AuditSaved();
                // The scheme matches regardless of case, and an accepted call counts once on the
                // connection.
                Assert.Equal(404, Status("/api/v1/crypto/x", "127.0.0.2", "bearer " + conn.ApiKey));
                Assert.Equal(1, conn.CallCount);
                Assert.True(auditSaved.Wait(10000));
            }
        }

        /// <summary>
        /// Audit volaní ukladá časovač (AuditSaveDelay) na inom vlákne. Mono user.config pri súbežnom čítaní či zápise vyprázdni
        /// (a potom zlyhá každé ďalšie Save v procese): jeho Save sa vykoná celé v SettingsSaving a test čaká na jeho koniec.
        /// </summary>
        private static ManualResetEventSlim AuditSaved()
        {
            var done = new ManualResetEventSlim();
            var settings = eZdravieServer.Properties.Settings.Default;
            System.Configuration.SettingsSavingEventHandler onSaving = null;
            onSaving = (s, e) =>
            {
                // Unsubscribe first, because the Save below raises SettingsSaving again.
                settings.SettingsSaving -= onSaving;
                // The original save is cancelled and redone here, so the whole save happens inside
                // this handler.
                e.Cancel = true;
                settings.Save();
                done.Set();
            };
            settings.SettingsSaving += onSaving;
            return done;
        }

        private static bool Allowed(string peer, string authorization)
        {
            var headers = new Metadata();
            if (authorization != null) headers.Add("authorization", authorization);
            // The interceptor inspects this peer string, given in the "ipv4:host:port" form.
            var ctx = TestServerCallContext.Create("/NcziCrypto/Test", "localhost", DateTime.MaxValue, headers,
                CancellationToken.None, peer, null, null, m => Task.CompletedTask, () => null, o => { });
            try
            {
                new MdAuthInterceptor().UnaryServerHandler<string, string>("x", ctx, (r, c) => Task.FromResult("ok")).GetAwaiter().GetResult();
                return true;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.PermissionDenied)
            {
                return false;
            }
        }

        [Fact]
        public void CertificateStorage_Statuses()
        {
            // The constructor cleared connections and certificates.
            using (var info = CertificateStorage.GetHttpsCertInfo())
                Assert.Equal(HttpsCertStatus.NoServers, info.Status);

            string host = Environment.MachineName + ".local";
            // A validity that ended yesterday gives Expired.
            CertificateStorage.SavePfx(_f.Talvatix.IssuePfx(host, DateTime.UtcNow.AddDays(-1), "pw"), "pw");
            using (var info = CertificateStorage.GetHttpsCertInfo())
                Assert.Equal(HttpsCertStatus.Expired, info.Status);

            // A valid certificate for another host gives Degraded, and the detail names the
            // expected host.
            CertificateStorage.SavePfx(_f.Talvatix.IssuePfx("iny-pocitac.local", DateTime.UtcNow.AddYears(1), "pw"), "pw");
            using (var info = CertificateStorage.GetHttpsCertInfo())
            {
                Assert.Equal(HttpsCertStatus.Degraded, info.Status);
                Assert.Contains(host, info.Detail);
            }
        }
    }
}
