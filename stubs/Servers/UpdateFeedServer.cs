// Stand-in for the update feed (www.vendor.example/api/versions, AutoUpdater): GET /update/versions?ezdravie=<version>
// answers {"ezdravie":{"available","version","url","mandatory"}} from data/update.json — available when its version is
// newer than the asking one — and GET /update/installer/<name> serves data/update-installer.sh as the installer.
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class UpdateFeedServer : IStandIn
    {
        private readonly string _dataDir;
        private readonly string _baseUrl;

        public string Prefix => "/update";

        public UpdateFeedServer(StandInHost host)
        {
            _dataDir = host.DataDir;
            _baseUrl = host.BaseUrl + Prefix;
            Console.WriteLine("update feed: {0}/versions", _baseUrl);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (path == "/versions") Versions(ctx);
            else if (path.StartsWith("/installer/"))
            {
                byte[] installer = File.ReadAllBytes(Path.Combine(_dataDir, "update-installer.sh"));
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = installer.Length;
                ctx.Response.OutputStream.Write(installer, 0, installer.Length);
                ctx.Response.Close();
            }
            else StandInHost.Reply(ctx, 404, "application/json", new JObject { ["error"] = "Neznáma cesta " + path }.ToString());
        }

        private void Versions(HttpListenerContext ctx)
        {
            var feed = JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "update.json")));
            var version = Version.Parse((string)feed["version"]);
            // Bez verzie v dopyte je aktualizácia vždy k dispozícii.
            bool available = !Version.TryParse(ctx.Request.QueryString["ezdravie"], out Version asking) || version > asking;
            var answer = new JObject
            {
                ["available"] = available,
                ["version"] = version.ToString(),
                ["url"] = _baseUrl + "/installer/eZdravieServer-" + version + ".sh",
                ["mandatory"] = feed["mandatory"] ?? false,
            };
            StandInHost.Reply(ctx, 200, "application/json", new JObject { ["ezdravie"] = answer }.ToString());
        }
    }
}
