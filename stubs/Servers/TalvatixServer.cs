// Stand-in for the Talvatix Server (Talvatix MD), its pairing side: login of eZdravie Server with a user of the
// practice (users in data/talvatix-users.json), answering id, name and API key and, in the issued mode, the eZS HTTPS
// certificate for <machine>.local signed by the stand-in's own CA (made with BouncyCastle at start; one key pair
// serves all the certificates it issues, RSA key generation being slow); logout.
// The same handlers are also served over TLS on port+1 (a TLS front relaying to the HTTP listener) with the
// stand-in's own server certificate, so the pinned mode has a certificate to pin.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Servers
{
    public sealed class TalvatixServer : IStandIn, IDisposable
    {
        public void Dispose() => _tls.Stop();

        private static readonly SecureRandom Random = new SecureRandom();
        private readonly string _usersFile;
        // RSA kľúče trvajú pod Mono sekundy: CA kľúč a jeden kľúč pre všetky vydané certifikáty sa robia na pozadí hneď pri štarte.
        private readonly Task<AsymmetricCipherKeyPair> _caKey = Task.Run(() => NewKey());
        private readonly Task<AsymmetricCipherKeyPair> _certKey = Task.Run(() => NewKey());
        private readonly Lazy<X509Certificate> _caCert;
        // apiKey → id prihláseného eZS
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly Lazy<System.Security.Cryptography.X509Certificates.X509Certificate2> _tlsCert;
        private readonly TcpListener _tls;
        private readonly int _httpPort;

        public string Prefix => "/talvatix";
        public int TlsPort { get; }

        public TalvatixServer(StandInHost host)
        {
            _usersFile = Path.Combine(host.DataDir, "talvatix-users.json");
            _caCert = new Lazy<X509Certificate>(() =>
                Issue("CN=Talvatix Server Stand-in CA", _caKey.Result.Public, true, null, DateTime.UtcNow.AddYears(10)));
            _tlsCert = new Lazy<System.Security.Cryptography.X509Certificates.X509Certificate2>(() =>
                new System.Security.Cryptography.X509Certificates.X509Certificate2(IssuePfx("127.0.0.1", DateTime.UtcNow.AddYears(1), "tls"), "tls"));
            _httpPort = host.Port;
            TlsPort = host.Port + 1;
            _tls = new TcpListener(IPAddress.Loopback, TlsPort);
            _tls.Start();
            new Thread(AcceptTls) { IsBackground = true, Name = "TalvatixTls" }.Start();
            Console.WriteLine("talvatix: {0}{1} (TLS: https://127.0.0.1:{2}{1})", host.BaseUrl, Prefix, TlsPort);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod != "POST")
            {
                StandInHost.Reply(ctx, 405, "application/json", new JObject { ["error"] = "Použite POST." }.ToString());
                return;
            }
            if (path == "/api/ezs/login") Login(ctx);
            else if (path == "/api/ezs/logout") Logout(ctx);
            else StandInHost.Reply(ctx, 404, "application/json", new JObject { ["error"] = "Neznáma cesta " + path }.ToString());
        }

        private void Login(HttpListenerContext ctx)
        {
            var req = JObject.Parse(StandInHost.ReadBody(ctx));
            var data = JObject.Parse(File.ReadAllText(_usersFile));
            string username = (string)req["username"], password = (string)req["password"];
            bool known = false;
            foreach (var u in (JArray)data["users"])
                known |= (string)u["username"] == username && (string)u["password"] == password;
            if (!known)
            {
                StandInHost.Reply(ctx, 401, "application/json", new JObject { ["error"] = "Nesprávne meno alebo heslo." }.ToString());
                return;
            }

            string apiKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            string id = Guid.NewGuid().ToString("N");
            _sessions[apiKey] = id;
            var answer = new JObject
            {
                ["id"] = id,
                ["name"] = (string)data["name"] + " (" + username + ")",
                ["apiKey"] = apiKey,
            };
            if ((string)req["mode"] != "pinned")
            {
                string hostName = (string)req["hostName"];
                if (string.IsNullOrEmpty(hostName))
                {
                    StandInHost.Reply(ctx, 400, "application/json", new JObject { ["error"] = "Chýba hostName." }.ToString());
                    return;
                }
                string pfxPassword = Guid.NewGuid().ToString("N");
                answer["pfx"] = Convert.ToBase64String(IssuePfx(hostName, DateTime.UtcNow.AddYears(1), pfxPassword));
                answer["pfxPassword"] = pfxPassword;
                answer["caPem"] = "-----BEGIN CERTIFICATE-----\n"
                    + Convert.ToBase64String(_caCert.Value.GetEncoded(), Base64FormattingOptions.InsertLineBreaks)
                    + "\n-----END CERTIFICATE-----\n";
            }
            Console.WriteLine("talvatix: login {0} ({1}) → {2}", username, (string)req["mode"] ?? "issued", id);
            StandInHost.Reply(ctx, 200, "application/json", answer.ToString());
        }

        private void Logout(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string apiKey = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            if (!_sessions.TryRemove(apiKey, out string id))
            {
                StandInHost.Reply(ctx, 401, "application/json", new JObject { ["error"] = "Neplatný API kľúč." }.ToString());
                return;
            }
            Console.WriteLine("talvatix: logout {0}", id);
            StandInHost.Reply(ctx, 200, "application/json", new JObject { ["id"] = id }.ToString());
        }

        /// <summary>PFX (kľúč, certifikát pre hostName podpísaný CA stand-inu a CA) s heslom.</summary>
        public byte[] IssuePfx(string hostName, DateTime notAfter, string password)
        {
            var key = _certKey.Result;
            var cert = Issue("CN=" + hostName, key.Public, false, hostName, notAfter);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("ezs", new AsymmetricKeyEntry(key.Private),
                new[] { new X509CertificateEntry(cert), new X509CertificateEntry(_caCert.Value) });
            using (var ms = new MemoryStream())
            {
                store.Save(ms, password.ToCharArray(), Random);
                return ms.ToArray();
            }
        }

        private X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, bool ca, string dnsName, DateTime notAfter)
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(64, Random).Add(BigInteger.One));
            gen.SetIssuerDN(ca ? new X509Name(subject) : _caCert.Value.SubjectDN);
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetNotBefore(notAfter < DateTime.UtcNow ? notAfter.AddDays(-30) : DateTime.UtcNow.AddMinutes(-5));
            gen.SetNotAfter(notAfter);
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            if (dnsName != null)
                gen.AddExtension(X509Extensions.SubjectAlternativeName, false,
                    new GeneralNames(new GeneralName(GeneralName.DnsName, dnsName)));
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _caKey.Result.Private, Random));
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(Random, 2048));
            return gen.GenerateKeyPair();
        }

        // TLS front: každé TLS spojenie sa po handshaku prepojí na HTTP listener stand-inu.
        private void AcceptTls()
        {
            while (true)
            {
                TcpClient client;
                try { client = _tls.AcceptTcpClient(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Relay(client));
            }
        }

        private void Relay(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                using (var plain = new TcpClient("127.0.0.1", _httpPort))
                {
                    ssl.AuthenticateAsServer(_tlsCert.Value, false, SslProtocols.Tls12, false);
                    var ps = plain.GetStream();
                    Task.WaitAny(ssl.CopyToAsync(ps), ps.CopyToAsync(ssl));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("talvatix: TLS relay: " + ex.Message);
            }
        }
    }
}
