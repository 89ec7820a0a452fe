using System;
using System.IO;
using System.Linq;
using Grpc.Core;
using ValdaTro;
using Xunit;

namespace Tests.Crypto
{
    /// <summary>
    /// Súbor simulovaných kariet v dočasnom priečinku (EZS_SIMULATED_CARDS) a NcziCryptoImpl na gRPC serveri,
    /// naviazaný tak ako v Utils.StartGrpcServer, s klientom na 127.0.0.1.
    /// </summary>
    public sealed class SimulatedCardsFixture : IDisposable
    {
        public const string HproReader = "Gemalto PC Twin Reader 00 00";
        public const string EidReader = "REINER SCT cyberJack RFID basis 01 00";
        public const string HproId = "10234567";

        /// <summary>
        /// HproId is embedded in the card JSON so that Write can replace it when a test asks for
        /// another card ID.
        /// </summary>
        private const string HproCard = "{ \"type\": \"hpro\", \"atr\": \"3BFF9600008131FE43\", \"id\": \"" + HproId + "\", \"name\": \"Jan Novak\", \"pin\": \"1234\" }";
        private const string OtherHproCard = "{ \"type\": \"hpro\", \"atr\": \"3BFF9600008131FE44\", \"id\": \"20987654\", \"name\": \"Eva Mala\", \"pin\": \"4321\" }";
        private const string EidCard = "{ \"type\": \"eid\", \"atr\": \"3B8E800180318066B1\", \"birthNumber\": \"8001011234\", \"jruzId\": \"1000123456\", \"bifo\": \"9012345678\", \"pco\": \"0051234567\" }";

        /// <summary>
        /// A unique folder per fixture instance keeps runs from sharing or deleting each other's
        /// card files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ezs-cards-" + Guid.NewGuid().ToString("N"));
        private readonly Server _server;
        private readonly Channel _channel;

        public NcziCrypto.NcziCryptoClient Client { get; }

        public SimulatedCardsFixture()
        {
            Directory.CreateDirectory(_folder);
            // The variable is set and the file written before the server starts, so the service
            // finds the card file from its first call.
            Environment.SetEnvironmentVariable("EZS_SIMULATED_CARDS", Path.Combine(_folder, "cards.json"));
            Write(hpro: true, eid: true);

            _server = new Server();
            _server.Services.Add(NcziCrypto.BindService(new NcziCryptoImpl()));
            // PickUnused lets the server choose the port; the bound port can only be read after
            // Start.
            _server.Ports.Add(new ServerPort("localhost", ServerPort.PickUnused, ServerCredentials.Insecure));
            _server.Start();
            _channel = new Channel("127.0.0.1", _server.Ports.First().BoundPort, ChannelCredentials.Insecure);
            Client = new NcziCrypto.NcziCryptoClient(_channel);
        }

        /// <summary>Zapíše čítačky: HPRO, eID a prázdnu; <paramref name="otherHpro"/> = vymenená karta HPRO, <paramref name="hproId"/> = iné ID karty HPRO.</summary>
        public void Write(bool hpro, bool eid, bool otherHpro = false, bool readers = true, bool extraReader = false, string hproId = HproId)
        {
            // With readers false the list is empty. That is the "no reader" case, distinct from
            // readers holding no card.
            var json = !readers ? "{ \"readers\": [] }" :
                "{ \"readers\": [" +
                "{ \"name\": \"" + HproReader + "\", \"card\": " + (otherHpro ? OtherHproCard : hpro ? HproCard.Replace(HproId, hproId) : "null") + " }," +
                "{ \"name\": \"" + EidReader + "\", \"card\": " + (eid ? EidCard : "null") + " }" +
                (extraReader ? ", { \"name\": \"Generic USB Smart Card Reader 02 00\" }" : "") +
                "] }";
            // zapisuje sa vedľa a potom nahradí naraz, ako editor: monitor nikdy nečíta napoly zapísaný súbor
            string path = Path.Combine(_folder, "cards.json");
            File.WriteAllText(path + ".tmp", json);
            // File.Replace needs an existing target, so the first write moves the file into place
            // instead.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }

        public void Dispose()
        {
            // The channel is closed before the server, and the variable is cleared so later
            // collections don't read a deleted file.
            _channel.ShutdownAsync().Wait();
            _server.ShutdownAsync().Wait();
            Environment.SetEnvironmentVariable("EZS_SIMULATED_CARDS", null);
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// One fixture instance is shared by every class in the SimulatedCards collection and disposed
    /// after the last one.
    /// </summary>
    [CollectionDefinition("SimulatedCards")]
    public sealed class SimulatedCardsCollection : ICollectionFixture<SimulatedCardsFixture>
    {
    }
}
