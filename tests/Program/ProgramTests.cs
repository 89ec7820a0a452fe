using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Pkcs;
using Servers;
using ValdaTro;
using Xunit;
using static Tests.Program.ProgramFixture;

namespace Tests.Program
{
    [Collection("Program")]
    [TestCaseOrderer("Tests.Program.QuitLastOrderer", "Tests")]
    public class ProgramTests
    {
        /// <summary>
        /// Must equal ProgramFixture.RestPort.
        /// </summary>
        private const string Rest = "http://127.0.0.1:59152";
        private readonly ProgramFixture _f;

        public ProgramTests(ProgramFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Error statuses arrive as a WebException carrying the response, and are returned like
        /// success. Every body must be JSON, or JObject.Parse throws.
        /// </summary>
        private static (int Status, JObject Json) Call(string url, object body = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 120000;
            if (body != null)
            {
                req.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(JObject.FromObject(body).ToString());
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream()))
                return ((int)resp.StatusCode, JObject.Parse(reader.ReadToEnd()));
        }

        private static JObject Get(string path) => Call(Rest + path).Json;
        private static JObject Post(string path, object body) => Call(Rest + path, body).Json;

        [Fact]
        public void BadOption_ShowsTheHelp_AndDoesNotStart()
        {
            // Its own home, so this start does not reach the running program through a shared
            // TMPDIR.
            string home = Path.Combine(_f.Home, "bad");
            var app = _f.Start(home, "--nepoznam");
            WaitForWindow("parametere$");
            Click("^OK$");
            Assert.True(app.WaitForExit(60000));
            // The program may exit before it writes a log, and a missing log counts as empty.
            Assert.DoesNotContain("initialization finished", File.Exists(Path.Combine(home, ".config/TalvatixEZdravie/log.txt")) ? _f.Log(home) : "");
        }

        [Fact]
        public void Rest_Crypto_OnePerGroup()
        {
            Assert.Equal("10234567", (string)Get("/api/v1/crypto/health-professional")["idZdravotnehoPracovnika"]);
            Assert.Equal("1000123456", (string)Get("/api/v1/crypto/patient-data")["idJruz"]);
            Assert.True(Guid.TryParse((string)Get("/api/v1/crypto/message-id")["id"], out _));

            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes("<doc>eZdravie</doc>"));
            Assert.NotEmpty((string)Post("/api/v1/crypto/sign", new { buffer = data, idZdravotnehoPracovnika = "10234567" })["buffer"]);
            string encrypted = (string)Post("/api/v1/crypto/encrypt", new { buffer = data })["buffer"];
            // decrypt(encrypt(data)) must return the same base64 text.
            Assert.Equal(data, (string)Post("/api/v1/crypto/decrypt", new { buffer = encrypted, idZdravotnehoPracovnika = "10234567" })["buffer"]);

            string esid = (string)Post("/api/v1/crypto/esid", new { idZdravotnehoPracovnika = "1000123456" })["esid"];
            Assert.Equal("1000123456", (string)Post("/api/v1/crypto/extract-patient-from-esid", new { buffer = Convert.ToBase64String(Encoding.UTF8.GetBytes(esid)) })["idPacienta"]);
        }

        [Fact]
        public void Rest_Exchange_JruzSendReceive()
        {
            var identity = new { idZPr = "10234567", idOUPzs = "P12345678901", idSpec = "020", spec = "všeobecné lekárstvo" };
            var jruz = Post("/api/v1/exchange/jruz", new { search = "800101/1234", searchType = "RC", identity });
            Assert.Equal(("", "1000123456"), ((string)jruz["code"], (string)jruz["content"]));

            string idMsg = Guid.NewGuid().ToString("D");
            var sent = Post("/api/v1/exchange/send", new { service = "DajZP_PrZS_GW_v2", idMsg, identity, content = "<DajZP_PrZS><JRUZ_ID>1000123456</JRUZ_ID></DajZP_PrZS>" });
            Assert.Equal("", (string)sent["code"]);
            Assert.Contains("25", (string)sent["content"]);
            // receive with correlationId equal to idMsg returns the content that send returned.
            Assert.Equal((string)sent["content"], (string)Get("/api/v1/exchange/receive?correlationId=" + idMsg)["content"]);
        }

        [Fact]
        public void Rest_DiagAndSmartCardState()
        {
            var state = Get("/api/v1/diag/state");
            Assert.True((bool)state["online"] && (bool)state["iam"] && (bool)state["esb"]);
            Assert.True(Version.TryParse((string)Get("/api/v1/diag/version")["version"], out _));
            Assert.Equal("10234567", (string)Get("/api/v1/diag/smartcard")["hproId"]);
            var cards = Get("/api/v1/smartcard/state");
            Assert.True((bool)cards["hproInserted"]);
            // Three readers in the copied cards file. The events test edits readers[2].
            Assert.Equal(3, ((JArray)cards["readers"]).Count);
        }

        [Fact]
        public void SmartCardEvents_CardInsertedInTheFile_ArrivesAsTransition()
        {
            // Bounds each blocking read of the event stream, so a missing event fails after 120 s
            // instead of hanging.
            var req = (HttpWebRequest)WebRequest.Create(Rest + "/api/v1/smartcard/events");
            req.ReadWriteTimeout = 120000;
            // The original is kept so finally restores the state the other tests expect.
            string original = File.ReadAllText(_f.Cards);
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream()))
            {
                Assert.Equal("event: snapshot", reader.ReadLine());
                var cards = JObject.Parse(original);
                cards["readers"][2]["card"] = new JObject { ["type"] = "other", ["atr"] = "3B021450" };
                try
                {
                    // The file is written beside the target and swapped in, so the program never
                    // reads a half-written file.
                    File.WriteAllText(_f.Cards + ".tmp", cards.ToString());
                    File.Replace(_f.Cards + ".tmp", _f.Cards, null);
                    // Events come as an "event:" line followed by its "data:" line.
                    while (reader.ReadLine() != "event: transition") { }
                    var transition = JObject.Parse(reader.ReadLine().Substring("data: ".Length));
                    Assert.Equal(("Generic USB Smart Card Reader 02 00", "3B021450"), ((string)transition["reader"], (string)transition["atr"]));
                }
                finally
                {
                    File.WriteAllText(_f.Cards + ".tmp", original);
                    File.Replace(_f.Cards + ".tmp", _f.Cards, null);
                }
            }
        }

        [Fact]
        public void SecondStart_HandsMdUrlToTheFirst_WhoseLoginDialogPairs()
        {
            // The exit code is cached, so this passes whichever test paired first.
            Assert.Equal(0, _f.EnsurePaired());
            Assert.Contains("(" + _f.TalvatixUrl + ") pripojený v režime Issued", _f.Log());
        }

        [Fact]
        public void Grpc_FromAnotherAddress_NeedsTheApiKeyAfterPairing()
        {
            _f.EnsurePaired();
            AssertGrpcFromAnotherAddressNeedsTheKey();
        }

        private void AssertGrpcFromAnotherAddressNeedsTheKey()
        {
            // API kľúč, ktorý stand-in Talvatix Servera vydal programu pri prihlásení
            var sessions = (ConcurrentDictionary<string, string>)typeof(TalvatixServer)
                .GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f.Talvatix);
            // Through the relay, so the program sees the call as coming from another address.
            var channel = new Channel("127.0.0.1", _f.RelayFromOtherAddress(GrpcPort), ChannelCredentials.Insecure);
            try
            {
                var diag = new NcziDiag.NcziDiagClient(channel);
                Assert.Equal(StatusCode.PermissionDenied, Assert.Throws<RpcException>(() => diag.Version(new None())).StatusCode);
                Assert.Equal(StatusCode.PermissionDenied, Assert.Throws<RpcException>(() => diag.Version(new None(), new Metadata { { "authorization", "Bearer zly" } })).StatusCode);
                var version = diag.Version(new None(), new Metadata { { "authorization", "Bearer " + sessions.Keys.Single() } });
                Assert.True(Version.TryParse(version.Version, out _));
            }
            finally
            {
                channel.ShutdownAsync().Wait();
            }
        }

        [Fact]
        public void Https_ServesTheIssuedCertificate_AfterPairing()
        {
            _f.EnsurePaired();
            // CA stand-inu: druhý certifikát v reťazci PFX, ktoré vydáva (Mono z PFX načíta len prvý)
            var pfx = new Pkcs12StoreBuilder().Build();
            pfx.Load(new MemoryStream(_f.Talvatix.IssuePfx("ca.local", DateTime.UtcNow.AddDays(1), "x")), "x".ToCharArray());
            var ca = new X509Certificate2(pfx.GetCertificateChain("ezs")[1].Certificate.GetEncoded());

            X509Certificate2 served = null;
            var req = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + HttpsPort + "/api/v1/diag/version");
            // The callback returns true while recording the certificate, so the request succeeds
            // regardless of validation. The chain is checked below.
            req.ServerCertificateValidationCallback = (s, cert, chain, errors) => (served = new X509Certificate2(cert)) != null;
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream()))
                Assert.Contains("\"version\"", reader.ReadToEnd());

            var check = new X509Chain();
            check.ChainPolicy.ExtraStore.Add(ca);
            check.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The CA is not in the system store. The thumbprint check below ties the chain to this
            // CA instead.
            check.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            Assert.True(check.Build(served));
            Assert.Equal(ca.Thumbprint, check.ChainElements[check.ChainElements.Count - 1].Certificate.Thumbprint);
            Assert.EndsWith(".local", served.GetNameInfo(X509NameType.DnsName, false));
        }

        [Fact]
        public void Vszp_SignsAfterPodpisat_RefusesAfterZrusit()
        {
            (int Status, JObject Json) Sign(string button)
            {
                // The call blocks until the dialog is answered, so it runs on a task while the
                // button is clicked.
                var call = Task.Run(() => Call(Rest + "/api/vszp/sign", new { document = "<Ziadost><Pacient>1000123456</Pacient></Ziadost>" }));
                WaitForWindow("^Podpisovanie dokumentov$");
                Click(button);
                return call.Result;
            }

            // The button window name keeps the mnemonic ampersand.
            var signed = Sign("^&Podp");
            Assert.Equal(200, signed.Status);
            Assert.Contains("<Signature", (string)signed.Json["document"]);

            var refused = Sign("^&Zru");
            Assert.Equal(403, refused.Status);
            Assert.Equal("E900403", (string)refused.Json["errorCode"]);
        }

        [Fact]
        public void Restart_AfterQuit_KeepsThePairing()
        {
            _f.EnsurePaired();
            // This relies on QuitLastOrderer running Quit_ first. Otherwise it waits 120 s and
            // fails.
            Assert.True(_f.App.WaitForExit(120000));   // po Quit_…
            // Same Home, so the saved pairing is read again. This process is not in the fixture,
            // so it is killed here.
            var app = _f.Start(_f.Home);
            try
            {
                // HTTPS listening without a new login shows that the pairing was kept.
                WaitFor(() => Listening(GrpcPort) && Listening(HttpsPort), 240);
                AssertGrpcFromAnotherAddressNeedsTheKey();
                // úroveň logovania sa nemenila: platí predvolená, hoci Mono uložil nastavenia s prázdnou hodnotou
                Assert.Contains("Loaded saved log level: Info", _f.Log());
            }
            finally { app.Kill(); }
        }

        [Fact]
        public void Quit_FromTheTrayMenu_EndsTheProgram()
        {
            Assert.True(Listening(GrpcPort) && Listening(RestPort));
            Assert.Contains("initialization finished", _f.Log());

            // pravý klik na ikonu v lište otvorí menu (nové okno); klik na jeho poslednú položku Ukončiť
            var before = Xdo("search --onlyvisible --maxdepth 1 --name ^$").Split('\n');
            Xdo("mousemove 16 16 click 3");
            string menu = null;
            WaitFor(() => (menu = Xdo("search --onlyvisible --maxdepth 1 --name ^$").Split('\n').Except(before).FirstOrDefault(id => Geometry(id).Height > 100)) != null, 60);
            var (x, y, w, h) = Geometry(menu);
            // 12 px above the bottom edge lands on the last item.
            Xdo($"mousemove {x + w / 2} {y + h - 12} click 1");

            Assert.True(_f.App.WaitForExit(120000));
            Assert.Contains("exiting", _f.Log());
            Assert.False(Listening(RestPort));
        }
    }
}
