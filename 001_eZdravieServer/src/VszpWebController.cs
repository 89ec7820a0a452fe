using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using eZdravieServer;

namespace VszpPortalGateway
{
    /// <summary>
    /// Brána pre Portál pre PZS VšZP: stránka portálu (cez PNA a CORS) pošle dokument na podpis, používateľ ho
    /// skontroluje v okne Preview ("Podpisovanie dokumentov") a po "Podpísať" sa podpíše kartou zdravotníckeho
    /// pracovníka.
    ///
    /// POST /api/vszp/sign {"document": "&lt;XML dokumentu&gt;"}
    /// → 200 {"document": "&lt;podpísané XML&gt;"}
    /// → 403 {"isError":true,"errorCode":"E900403","errorMessage":"…"} po "Zrušiť"
    /// → 500 {"isError":true,"errorCode":"E900001","errorMessage":"…"} pri chybe karty
    /// </summary>
    public sealed class VszpWebController : WebApiController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Route(HttpVerbs.Post, "/api/vszp/sign")]
        public async Task SignAsync()
        {
            // Every failure, including invalid request JSON, ends as a 500 whose errorMessage is
            // the exception text.
            try
            {
                var body = await HttpContext.GetRequestBodyAsStringAsync();
                // An empty body or a missing "document" key gives an empty string, which still
                // goes to the preview window.
                string xml = (string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body)).Value<string>("document") ?? "";

                // Okno sa otvára na UI vlákne lišty; požiadavka čaká na rozhodnutie používateľa.
                var decision = (DialogResult)SysTrayApp.TrayInstance.Invoke((Func<DialogResult>)(() =>
                {
                    // TopMost keeps the window above the browser that sent the request.
                    using (var preview = new Preview(xml) { TopMost = true })
                        return preview.ShowDialog();
                }));
                // Any result other than OK, such as Zrušiť or closing the window, is answered with
                // 403.
                if (decision != DialogResult.OK)
                {
                    Logger.Info("VšZP: podpisovanie dokumentu zrušil používateľ");
                    await RespondAsync(403, new { isError = true, errorCode = "E900403", errorMessage = "Podpisovanie dokumentu zrušil používateľ." });
                    return;
                }

                // Signing runs only after the user confirmed. Its failures fall into the 500
                // branch below.
                string signed = await SysTrayApp.cryptoImpl.SafeSignXmlDocumentByHealthProfessionalAsync(xml);
                await RespondAsync(200, new { document = signed });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/vszp/sign failed");
                await RespondAsync(500, new { isError = true, errorCode = "E900001", errorMessage = ex.Message });
            }
        }

        private async Task RespondAsync(int statusCode, object data)
        {
            // The status and content type are set before the body is opened, because they must be
            // in place before anything is written.
            HttpContext.Response.StatusCode = statusCode;
            HttpContext.Response.ContentType = "application/json";
            using (var writer = HttpContext.OpenResponseText())
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(data));
            }
        }
    }
}
