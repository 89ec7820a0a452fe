// Stand-in for NCZI eHealth (the ESB services and the IAM address eZdravie Server probes): the services the code
// calls, answered from the patient register in data/nczi-patients.json. POST /nczi/esb/<service> takes an
// NcziRequest (identity, token, message id, content) and answers an NcziResponse (code, content, messages); every
// answer is kept under its message id for Receive. A patient's ESID (made by the HPRO card) is checked by its
// XML signature and must name the professional of the request. GET/HEAD on /nczi/... answers that it is up.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class NcziServer : IStandIn
    {
        private readonly string _registerFile;
        private readonly ConcurrentDictionary<string, XElement> _answers = new ConcurrentDictionary<string, XElement>();

        public string Prefix => "/nczi";

        public NcziServer(StandInHost host)
        {
            _registerFile = Path.Combine(host.DataDir, "nczi-patients.json");
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod != "POST" || !path.StartsWith("/esb/"))
            {
                StandInHost.Reply(ctx, 200, "text/plain", "NCZI eHealth stand-in");
                return;
            }
            XElement answer;
            try
            {
                answer = Answer(path.Substring("/esb/".Length), XElement.Parse(StandInHost.ReadBody(ctx)));
            }
            catch (XmlException e)
            {
                answer = Error("NCZI-400", "Správa nie je XML: " + e.Message);
            }
            StandInHost.Reply(ctx, 200, "application/xml", answer.ToString());
        }

        private XElement Answer(string service, XElement request)
        {
            var token = request.Element("Token");
            if (token == null || string.IsNullOrEmpty((string)token.Attribute("id"))
                || !DateTime.TryParse((string)token.Attribute("validTo"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var validTo)
                || validTo < DateTime.UtcNow)
                return Error("NCZI-401", "Chýba alebo vypršal bezpečnostný token.");
            string idZPr = (string)request.Element("Identity")?.Attribute("idZPr");
            if (string.IsNullOrEmpty(idZPr))
                return Error("NCZI-401", "Chýba identifikátor zdravotníckeho pracovníka.");
            string content = (string)request.Element("Content") ?? "";

            if (service == "Receive")
                return _answers.TryGetValue(content, out var stored) ? stored
                    : Error("NCZI-404", "Správa s korelačným ID " + content + " neexistuje.");

            XElement answer;
            try
            {
                answer = Answer(service, XElement.Parse(content), idZPr);
            }
            catch (XmlException e)
            {
                answer = Error("NCZI-400", "Obsah správy nie je XML: " + e.Message);
            }
            _answers[(string)request.Attribute("messageId") ?? ""] = answer;
            return answer;
        }

        private XElement Answer(string service, XElement content, string idZPr)
        {
            var register = JObject.Parse(File.ReadAllText(_registerFile));
            string Value(string name) => content.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
            JObject patient;
            switch (service)
            {
                case "DajJRUZIdentifikator_v1":
                    string type = Value("TypVyhladavania"), search = Value("Hodnota").Replace("/", "").Replace(" ", "");
                    string jruzId = type == "RC"
                        ? (string)register["pacienti"].FirstOrDefault(p => (string)p["rc"] == search)?["jruzId"]
                        : (string)register["subjekty"].FirstOrDefault(s => (string)s["typ"] == type && (string)s["kod"] == search)?["jruzId"];
                    return jruzId == null ? Error("NCZI-404", "Subjekt " + type + " " + search + " nie je v JRUZ.")
                        : Ok(new XElement("DajJRUZIdentifikator_Response", new XElement("JRUZ_ID", jruzId)));
                case "DajRodneCisloPrZS_GW_v2":
                    patient = ByJruzId(register, Value("JRUZ_ID"));
                    return patient == null ? UnknownPatient()
                        : Ok(new XElement("DajRodneCisloPrZS_Response", new XElement("RodneCislo", RcWithSlash((string)patient["rc"]))));
                case "DajZP_PrZS_GW_v2":
                    patient = ByJruzId(register, Value("JRUZ_ID"));
                    return patient == null ? UnknownPatient()
                        : Ok(new XElement("DajZP_PrZS_Response", JsonConvert.DeserializeXNode(patient["zp"].ToString(), "ZdravotnePoistenie").Root));
            }

            // Ostatné služby sú pre pacienta určeného ESID-om (SeidPacienta)
            string esidError = CheckEsid(Value("SeidPacienta"), idZPr, out string patientId);
            if (esidError != null)
                return Error("NCZI-403", esidError);
            patient = ByJruzId(register, patientId);
            if (patient == null)
                return UnknownPatient();
            switch (service)
            {
                case "DajPacientskySumarKontaktneUdaje_v4":
                    var kontakt = Part(patient, "kontaktneUdaje", "DajPacientskySumarKontaktneUdaje_Response");
                    kontakt.Add(JsonConvert.DeserializeXNode(patient["zp"].ToString(), "ZdravotnePoistenie").Root);
                    return Ok(kontakt);
                case "DajPacientskySumarEDS_v2":
                    return Ok(Part(patient, "eds", "DajPacientskySumarEDS_Response"));
                case "DajPacientskySumar_v3":
                    return Ok(Part(patient, "sumar", "DajPacientskySumar_Response"));
                case "ZapisSuhlasOsobyPrePZS":
                    var pristupy = content.Descendants().Where(e => e.Name.LocalName == "TypStrankyEZK").Select(e => e.Value).ToList();
                    if (!DateTime.TryParse(Value("PlatnyOd"), out _))
                        return Error("NCZI-400", "PlatnyOd nie je dátum: " + Value("PlatnyOd"));
                    if (pristupy.Count == 0)
                        return Error("NCZI-400", "Súhlas nemá žiadny povolený prístup.");
                    if (Value("SeidSubjektu") != idZPr)
                        return Error("NCZI-400", "Subjekt súhlasu " + Value("SeidSubjektu") + " nie je odosielateľ " + idZPr + ".");
                    return Ok(new XElement("ZapisSuhlasOsobyPrePZS_Response",
                        new XElement("IdSuhlasu", Guid.NewGuid().ToString("D")), new XElement("JRUZ_ID", patientId),
                        new XElement("PocetPristupov", pristupy.Count)));
                default:
                    return Error("NCZI-501", "Neznáma služba " + service + ".");
            }
        }

        private static JObject ByJruzId(JObject register, string jruzId) =>
            (JObject)register["pacienti"].FirstOrDefault(p => (string)p["jruzId"] == jruzId);

        private static XElement Part(JObject patient, string part, string root) =>
            JsonConvert.DeserializeXNode(patient[part].ToString(), root).Root;

        private static string RcWithSlash(string rc) => rc.Length > 6 ? rc.Substring(0, 6) + "/" + rc.Substring(6) : rc;

        /// <summary>Overí podpis ESID (base64 podpísaného XML s certifikátom karty HPRO) a vráti JRUZ ID pacienta; inak text chyby.</summary>
        private static string CheckEsid(string esid, string idZPr, out string patientId)
        {
            patientId = null;
            var doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(esid)));
            }
            catch (Exception e) when (e is FormatException || e is XmlException)
            {
                return "Chýba alebo je poškodený ESID pacienta.";
            }
            var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            var signed = new SignedXml(doc);
            if (signature == null)
                return "ESID nie je podpísaný.";
            signed.LoadXml(signature);
            if (!signed.CheckSignature())
                return "Podpis ESID je neplatný.";
            string Local(string name) => doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name)?.InnerText;
            if (Local("professionalIdentifier") != idZPr)
                return "ESID nevydal zdravotnícky pracovník " + idZPr + ".";
            patientId = Local("patientIdentifier");
            return null;
        }

        private static XElement UnknownPatient() => Error("NCZI-404", "Pacient nie je v JRUZ.");

        private static XElement Ok(XElement content) =>
            new XElement("NcziResponse", new XAttribute("code", ""), new XElement("Content", content.ToString(SaveOptions.DisableFormatting)));

        private static XElement Error(string code, string text) =>
            new XElement("NcziResponse", new XAttribute("code", code), new XElement("Content", text),
                new XElement("Message", new XAttribute("code", code), new XAttribute("text", text)));
    }
}
