// Stand-in for the support platform's remote diagnostics (TalvatixDiagManager): registration of an installation's
// public key (the answer is its client id sealed to that key, so only the key holder can read it) and heartbeats
// of registered clients, counted per client.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Sodium;

namespace Servers
{
    public sealed class DiagServer : IStandIn
    {
        public sealed class Client
        {
            public string PublicKey;
            public string Machine;
            public DateTime RegisteredUtc;
            public DateTime? LastSeenUtc;
            public int Heartbeats;
        }

        /// <summary>Zaregistrovaní klienti podľa id.</summary>
        public ConcurrentDictionary<string, Client> Clients { get; } = new ConcurrentDictionary<string, Client>();

        public string Prefix => "/support/v1/diag";

        public DiagServer(StandInHost host)
        {
            Console.WriteLine("diag registration: {0}/support", host.BaseUrl);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod != "POST") Reply(ctx, 405, new JObject { ["error"] = "Použite POST." });
            else if (path == "/register") Register(ctx);
            else if (path == "/heartbeat") Heartbeat(ctx);
            else Reply(ctx, 404, new JObject { ["error"] = "Neznáma cesta " + path });
        }

        private void Register(HttpListenerContext ctx)
        {
            var req = JObject.Parse(StandInHost.ReadBody(ctx));
            byte[] key;
            try { key = Convert.FromBase64String((string)req["publicKey"] ?? ""); }
            catch (FormatException) { key = new byte[0]; }
            if (key.Length != 32)
            {
                Reply(ctx, 400, new JObject { ["error"] = "publicKey musí byť Base64 32-bajtového kľúča." });
                return;
            }
            string id = "DIAG-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            var client = new Client { PublicKey = (string)req["publicKey"], Machine = (string)req["machine"], RegisteredUtc = DateTime.UtcNow };
            Clients[id] = client;
            Console.WriteLine("diag registration: {0} ({1})", id, client.Machine);
            Reply(ctx, 200, new JObject
            {
                ["sealedClientId"] = Convert.ToBase64String(SealedPublicKeyBox.Create(Encoding.UTF8.GetBytes(id), key)),
                ["registeredAt"] = client.RegisteredUtc,
            });
        }

        private void Heartbeat(HttpListenerContext ctx)
        {
            var req = JObject.Parse(StandInHost.ReadBody(ctx));
            if (!Clients.TryGetValue((string)req["clientId"] ?? "", out Client client))
            {
                Reply(ctx, 404, new JObject { ["error"] = "Neznámy klient." });
                return;
            }
            lock (client)
            {
                client.Heartbeats++;
                client.LastSeenUtc = DateTime.UtcNow;
            }
            Reply(ctx, 200, new JObject { ["heartbeats"] = client.Heartbeats });
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
            => StandInHost.Reply(ctx, status, "application/json", body.ToString());
    }
}
