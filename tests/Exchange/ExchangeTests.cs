using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using Servers;
using ValdaTro;
using Xunit;
using Xunit.Abstractions;

// Fixtúry nastavujú premenné celého procesu (XDG_CONFIG_HOME, EZS_SIMULATED_CARDS, …): kolekcie idú po jednej.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Pevné poradie kolekcií (nie podľa cesty zostavenia): okná WinForms v tomto procese závisia od poradia pod Mono;
// okno Informácie ide prvé (po iných formulároch a kontextoch synchronizácie v procese jeho worker nedobehne).
[assembly: TestCollectionOrderer("Tests.Exchange.ByCollectionName", "Tests")]

namespace Tests.Exchange
{
    public class ByCollectionName : ITestCollectionOrderer
    {
        /// <summary>
        /// false sorts before true, so InfoForm runs first and the rest follow in ordinal name
        /// order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName != "InfoForm").ThenBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    /// <summary>
    /// NCZI stand-in na voľnom porte (EZDRAVIE_NCZI_ESB_URL/IAM_URL), simulovaná karta HPRO a eID (EZS_SIMULATED_CARDS),
    /// %APPDATA% v dočasnom priečinku (Mono: XDG_CONFIG_HOME) a služby na gRPC serveri z Utils.StartGrpcServer.
    /// </summary>
    public class ExchangeFixture : IDisposable
    {
        public const string HproId = "10234567";
        public const string JruzId = "1000123456";
        /// <summary>
        /// EID is a placeholder that InsertEid replaces with the eID card JSON or with null.
        /// </summary>
        private const string Cards = "{ \"readers\": [" +
            "{ \"name\": \"Gemalto PC Twin Reader 00 00\", \"card\": { \"type\": \"hpro\", \"atr\": \"3BFF96\", \"id\": \"" + HproId + "\", \"name\": \"Jan Novak\", \"pin\": \"1234\" } }," +
            "{ \"name\": \"REINER SCT cyberJack RFID basis 01 00\", \"card\": EID }] }";
        private const string Eid = "{ \"type\": \"eid\", \"atr\": \"3B8E80\", \"birthNumber\": \"8001011234\", \"jruzId\": \"" + JruzId + "\", \"bifo\": \"9012345678\", \"pco\": \"0051234567\" }";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ezs-exchange-" + Guid.NewGuid().ToString("N"));
        private readonly StandInHost _host;
        private readonly object _server;
        private readonly Channel _channel;

        public NcziExchangeImpl Exchange { get; }
        public NcziExchange.NcziExchangeClient Client { get; }
        public NcziDiag.NcziDiagClient Diag { get; }
        public string StandInUrl => _host.BaseUrl;
        public StandInHost Host => _host;
        public Identity Identity { get; } = new Identity { IdZPr = HproId, IdOUPzs = "P12345678901", IdSpec = "020", Spec = "všeobecné lekárstvo" };

        /// <summary>
        /// The default uses any free port; derived fixtures pass a fixed one.
        /// </summary>
        public ExchangeFixture() : this(FreePort()) { }

        /// <summary>Stand-iny na danom porte (napr. tom, na ktorý ukazujú appSettings testov).</summary>
        protected ExchangeFixture(int port)
        {
            Directory.CreateDirectory(_folder);
            // These variables must be set before the services start. The ESB and IAM URLs can only
            // be set after the host is up, because they need its BaseUrl.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
            Environment.SetEnvironmentVariable("EZS_SIMULATED_CARDS", Path.Combine(_folder, "cards.json"));
            InsertEid(true);
            _host = Servers.Program.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_ESB_URL", _host.BaseUrl + "/nczi/esb");
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_IAM_URL", _host.BaseUrl + "/nczi/iam");

            // The gRPC server and the exchange share one crypto instance, so both see the same
            // card state.
            var crypto = new NcziCryptoImpl();
            Exchange = new NcziExchangeImpl(crypto);
            int grpcPort = FreePort();
            _server = Utils.StartGrpcServer(crypto, Exchange, new NcziDiagImpl(), grpcPort);
            _channel = new Channel("127.0.0.1", grpcPort, ChannelCredentials.Insecure);
            Client = new NcziExchange.NcziExchangeClient(_channel);
            Diag = new NcziDiag.NcziDiagClient(_channel);
        }

        public void InsertEid(bool inserted) =>
            File.WriteAllText(Path.Combine(_folder, "cards.json"), Cards.Replace("EID", inserted ? Eid : "null"));

        private static int FreePort()
        {
            // Port 0 lets the OS pick a port. The listener is stopped before returning, so the
            // caller binds that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            _channel.ShutdownAsync().Wait();
            Utils.StopGrpcServer(_server);
            _host.Dispose();
            foreach (var v in new[] { "XDG_CONFIG_HOME", "EZS_SIMULATED_CARDS", "EZDRAVIE_NCZI_ESB_URL", "EZDRAVIE_NCZI_IAM_URL" })
                Environment.SetEnvironmentVariable(v, null);
            // A failed delete is ignored so the rest of the cleanup still counts as done.
            try { Directory.Delete(_folder, true); } catch { }
        }
    }

    [CollectionDefinition("Exchange")]
    public class ExchangeCollection : ICollectionFixture<ExchangeFixture> { }

    [Collection("Exchange")]
    public class ExchangeTests
    {
        private readonly ExchangeFixture _f;

        public ExchangeTests(ExchangeFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// A recorded call's Id ends with "_" plus the message id. The search runs from midnight
        /// today to a minute ahead, and Single demands exactly one match.
        /// </summary>
        private CallEntry RecordedCall(string idMsg) =>
            new FileSystemCallsDataSource().GetCalls(DateTime.Today, DateTime.Now.AddMinutes(1)).Single(c => c.Id.EndsWith("_" + idMsg));

        [Fact]
        public async Task JruzIdByBirthNumber_ThenBirthNumberAndInsurerByJruzId()
        {
            // An empty Code means success; the birth number is sent with its slash.
            var found = _f.Client.getJruzId(new JruzRequest { Identity = _f.Identity, Search = "800101/1234", SearchType = JruzRequest.Types.JruzCodeType.RodneCislo });

            Assert.Equal("", found.Code);
            Assert.Equal(ExchangeFixture.JruzId, found.Content);
            // The underscore methods are called on the implementation directly, not over gRPC.
            Assert.Equal("800101/1234", await _f.Exchange._DajRodneCisloPrZS_GW_v2(_f.Identity, found.Content));
            Assert.Equal("25 Všeobecná zdravotná poisťovňa", await _f.Exchange._DajZP_PrZS_GW_v2(_f.Identity, found.Content));
        }

        [Fact]
        public void UnknownPatient_ComesBackInCode_AndIsRecordedAsError()
        {
            // A fresh message id per run lets the recorded call and the stats line be found
            // without clashing with earlier runs.
            string idMsg = Guid.NewGuid().ToString("D");
            var result = _f.Client.Send(new SendRequest
            {
                Identity = _f.Identity, Service = "DajZP_PrZS_GW_v2", IdMsg = idMsg,
                Content = "<DajZP_PrZS><JRUZ_ID>999</JRUZ_ID></DajZP_PrZS>"
            });

            Assert.Equal("NCZI-404", result.Code);
            Assert.Equal("Pacient nie je v JRUZ.", result.Messages.Single().Text);

            var call = RecordedCall(idMsg);
            Assert.True(call.HasError);
            Assert.Equal(("DajZP_PrZS_GW_v2", ExchangeFixture.HproId, "NCZI-404 Pacient nie je v JRUZ."), (call.ServiceName, call.HproCard, call.ErrorText));
            // A failed call leaves 2.txt; a successful one leaves 1.xml instead.
            Assert.Equal(new[] { "0.xml", "00.xml", "2.txt", "timing.txt" }, new FileSystemCallsDataSource().GetCallFileInfos(call.Id).Select(i => i.FileName));

            var stats = new StatsParser().ParseStatsFile().Single(r => r.MessageId == idMsg);
            Assert.True(stats.HasError);
            Assert.Equal("DajZP_PrZS_GW_v2", stats.ServiceName);
            Assert.True(stats.RequestLen > 0 && stats.ResponseLen > 0 && stats.Timings.ContainsKey("sendreceive"));
        }

        [Fact]
        public void Consent_IsSentWithPlaceholdersFilled_AndReceivedByCorrelationId()
        {
            string idMsg = Guid.NewGuid().ToString("D");
            var result = _f.Client.Send(new SendRequest
            {
                Identity = _f.Identity, IdPatient = ExchangeFixture.JruzId, Service = "ZapisSuhlasOsobyPrePZS", IdMsg = idMsg,
                Content = "<ZapisSuhlasu xmlns=\"http://eHealth.gov.sk/SpravaSuhlasov/v1\"><PlatnyOd>[[NOW!]]</PlatnyOd>" +
                    "<PovolenyPristup><TypStrankyEZK>1</TypStrankyEZK></PovolenyPristup><SeidPacienta>[[ESID]]</SeidPacienta>" +
                    "<Subjekt><SeidSubjektu>[[IDZPr]]</SeidSubjektu></Subjekt></ZapisSuhlasu>"
            });

            Assert.Equal("", result.Code);
            Assert.Contains("<JRUZ_ID>" + ExchangeFixture.JruzId + "</JRUZ_ID>", result.Content);
            // Receive by the message id used as the correlation id returns the same content as the
            // send.
            Assert.Equal(result.Content, _f.Client.Receive(new ReceiveRequest { CorrelationId = idMsg }).Content);

            var call = RecordedCall(idMsg);
            var source = new FileSystemCallsDataSource();
            Assert.False(call.HasError);
            Assert.True(call.DurationMs > 0);
            Assert.Equal(new[] { "0.xml", "00.xml", "1.xml", "timing.txt" }, source.GetCallFileInfos(call.Id).Select(i => i.FileName));
            // 0.xml keeps the request as the caller wrote it; 00.xml holds what was sent after the
            // placeholders were filled.
            Assert.Contains("[[ESID]]", source.GetSingleCallFile(call.Id, "0.xml"));
            Assert.DoesNotContain("[[", source.GetSingleCallFile(call.Id, "00.xml"));
        }

        [Fact]
        public async Task PatientSummaryParts_AreParsedByPatientSummaryParser()
        {
            // All three parts are parsed into one object; any parse problem lands in Chyby.
            var data = new PatientSummaryData();
            PatientSummaryParser.ParseKontaktneUdaje(data, await _f.Exchange.DajPacientskySumarKontaktneUdaje(_f.Identity, ExchangeFixture.JruzId));
            PatientSummaryParser.ParseEDS(data, await _f.Exchange.DajPacientskySumarEDS(_f.Identity, ExchangeFixture.JruzId));
            PatientSummaryParser.ParseSumar(data, await _f.Exchange.DajPacientskySumar(_f.Identity, ExchangeFixture.JruzId));

            Assert.Empty(data.Chyby);
            Assert.Equal(("Ján", "Pacient", "Trnava, Slovenská republika", "25"), (data.Meno, data.Priezvisko, data.MiestoNarodenia, data.Poistenie.KodPoistovne));
            Assert.Equal("Mária", data.KontaktneOsoby.Single().Meno);
            Assert.Equal("A Rh+", data.KrvnaSkupina);
            Assert.Equal(new[] { "I10", "E11" }, data.Diagnozy.Select(d => d.Kod));
            Assert.Contains(data.VitalneHodnoty, v => v.Hodnota == "135/85");
        }

        [Fact]
        public async Task RequiredPresence_NeedsThePatientsCard_UntilReset()
        {
            // The fixture is shared, so finally puts the eID card back even if an assert fails.
            try
            {
                _f.Client.RequirePresenceFor(new RequirePresenceForRequest { IdPatient = ExchangeFixture.JruzId, Require = RequirePresenceForRequest.Types.RequirePresence.Yes });
                Assert.StartsWith("25 ", await _f.Exchange._DajZP_PrZS_GW_v2(_f.Identity, ExchangeFixture.JruzId));

                _f.InsertEid(false);
                // Once presence is required for this patient, a call without the eID card is
                // refused.
                await Assert.ThrowsAsync<RpcException>(() => _f.Exchange._DajZP_PrZS_GW_v2(_f.Identity, ExchangeFixture.JruzId));

                // Reset is sent without a patient id.
                _f.Client.RequirePresenceFor(new RequirePresenceForRequest { Require = RequirePresenceForRequest.Types.RequirePresence.Reset });
                Assert.StartsWith("25 ", await _f.Exchange._DajZP_PrZS_GW_v2(_f.Identity, ExchangeFixture.JruzId));
            }
            finally
            {
                _f.InsertEid(true);
            }
        }

        [Fact]
        public void DiagState_ReachesTheStandIn_AndVersionIsGiven()
        {
            var state = _f.Diag.State(new None());
            Assert.True(state.Esb && state.Iam);
            Assert.Contains(_f.StandInUrl + "/nczi/esb", state.ConnectionParams);
            Assert.True(Version.TryParse(_f.Diag.Version(new None()).Version, out _));
        }
    }
}
