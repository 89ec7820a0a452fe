// Stand-in for the support upload platform (SupportUploader): init → upload id, PUT URL and a fresh X25519 public
// key; PUT of the libsodium sealed box, which the stand-in opens with its private key and stores in its folder
// (<temp>/ezs-servers-<port>/support/<uploadId>.<fileType>); confirm → a reference computed from the upload.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Sodium;

namespace Servers
{
    public sealed class SupportUploadServer : IStandIn
    {
        private sealed class Upload
        {
            public JObject Init;
            public KeyPair Keys;
            public string Token;
            public string File;
        }

        private readonly string _baseUrl;
        private readonly ConcurrentDictionary<string, Upload> _uploads = new ConcurrentDictionary<string, Upload>();

        public string Prefix => "/support/v1/upload";
        /// <summary>Priečinok s dešifrovanými súbormi.</summary>
        public string StoreDir { get; }

        public SupportUploadServer(StandInHost host)
        {
            _baseUrl = host.BaseUrl + Prefix;
            StoreDir = Path.Combine(Path.GetTempPath(), "ezs-servers-" + host.Port, "support");
            Directory.CreateDirectory(StoreDir);
            Console.WriteLine("support upload: {0}/support (súbory: {1})", host.BaseUrl, StoreDir);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            string method = ctx.Request.HttpMethod;
            if (method == "POST" && path == "/init") Init(ctx);
            else if (method == "PUT" && path.StartsWith("/blob/")) Blob(ctx, path.Substring("/blob/".Length));
            else if (method == "POST" && path == "/confirm") Confirm(ctx);
            else Error(ctx, 404, "Neznáma cesta " + method + " " + path);
        }

        private void Init(HttpListenerContext ctx)
        {
            var init = JObject.Parse(StandInHost.ReadBody(ctx));
            string fileType = (string)init["fileType"];
            if (string.IsNullOrEmpty((string)init["subject"]) || (fileType != "protocol" && fileType != "logs") || !((long?)init["fileSize"] > 0))
            {
                Error(ctx, 400, "Chýba subject, fileSize alebo neznámy fileType.");
                return;
            }
            string id = Guid.NewGuid().ToString("N");
            var upload = new Upload { Init = init, Keys = PublicKeyBox.GenerateKeyPair(), Token = Guid.NewGuid().ToString("N") };
            _uploads[id] = upload;
            StandInHost.Reply(ctx, 200, "application/json", new JObject
            {
                ["uploadId"] = id,
                ["uploadUrl"] = _baseUrl + "/blob/" + id,
                ["publicKey"] = Convert.ToBase64String(upload.Keys.PublicKey),
                ["expiresIn"] = 3600,
                ["token"] = upload.Token,
            }.ToString());
        }

        private void Blob(HttpListenerContext ctx, string id)
        {
            if (!_uploads.TryGetValue(id, out Upload upload))
            {
                Error(ctx, 404, "Neznámy upload " + id);
                return;
            }
            var sealedBox = new MemoryStream();
            ctx.Request.InputStream.CopyTo(sealedBox);
            byte[] plain;
            try { plain = SealedPublicKeyBox.Open(sealedBox.ToArray(), upload.Keys.PrivateKey, upload.Keys.PublicKey); }
            catch (Exception ex)
            {
                Error(ctx, 400, "Obsah sa nedá dešifrovať: " + ex.Message);
                return;
            }
            if (plain.Length != (long)upload.Init["fileSize"])
            {
                Error(ctx, 400, "Veľkosť " + plain.Length + " nesedí s fileSize " + upload.Init["fileSize"]);
                return;
            }
            upload.File = Path.Combine(StoreDir, id + "." + upload.Init["fileType"]);
            File.WriteAllBytes(upload.File, plain);
            StandInHost.Reply(ctx, 200, "application/json", new JObject { ["size"] = plain.Length }.ToString());
        }

        private void Confirm(HttpListenerContext ctx)
        {
            var req = JObject.Parse(StandInHost.ReadBody(ctx));
            string id = (string)req["uploadId"];
            if (id == null || !_uploads.TryGetValue(id, out Upload upload) || upload.Token != (string)req["token"])
            {
                Error(ctx, 403, "Neznámy upload alebo token.");
                return;
            }
            if (upload.File == null)
            {
                Error(ctx, 409, "Súbor ešte nebol nahraný.");
                return;
            }
            string reference = "EZS-" + DateTime.Now.ToString("yyyyMMdd") + "-" + id.Substring(0, 6).ToUpperInvariant();
            upload.Init["reference"] = reference;
            upload.Init["source"] = ctx.Request.Headers["X-TALVATIX-SOURCE"];
            File.WriteAllText(upload.File + ".json", upload.Init.ToString());
            Console.WriteLine("support upload: {0} ({1}, {2})", reference, upload.Init["subject"], upload.File);
            StandInHost.Reply(ctx, 200, "application/json", new JObject { ["success"] = true, ["reference"] = reference }.ToString());
        }

        private static void Error(HttpListenerContext ctx, int status, string message)
            => StandInHost.Reply(ctx, status, "application/json", new JObject { ["error"] = message }.ToString());
    }
}
