// Stand-in for the doctor lookup (kb.example, GET /kb/cs/lekar?jruzLekar=<id>): the rows of data/lekari.json whose
// jruzLekar equals the asked id, as a JSON array ([] when the id is unknown).
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class DoctorLookupServer : IStandIn
    {
        private readonly string _dataFile;

        public string Prefix => "/kb";

        public DoctorLookupServer(StandInHost host)
        {
            _dataFile = Path.Combine(host.DataDir, "lekari.json");
            Console.WriteLine("doctor lookup: {0}{1}/cs/lekar", host.BaseUrl, Prefix);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            string id = ctx.Request.QueryString["jruzLekar"];
            if (ctx.Request.HttpMethod != "GET" || path != "/cs/lekar" || string.IsNullOrEmpty(id))
            {
                StandInHost.Reply(ctx, 400, "application/json", new JObject { ["error"] = "Použite GET /kb/cs/lekar?jruzLekar=<id>." }.ToString());
                return;
            }
            var rows = JArray.Parse(File.ReadAllText(_dataFile)).Where(r => (string)r["jruzLekar"] == id);
            StandInHost.Reply(ctx, 200, "application/json", new JArray(rows).ToString());
        }
    }
}
