/*
 * Exposes the exchange handlers on the shared SysTrayApp.exchangeImpl as JSON endpoints. They
 * follow the same sequence as the crypto controller in this namespace: read the body, build the
 * protobuf request, await the handler, write JSON. String options in the body are mapped
 * case-insensitively onto protobuf enums, with a fixed fallback for unknown text. Send, Receive
 * and getJruzId answers share one shape: content, code and a messages array of code/text pairs.
 * Failures are logged and passed to this class's own RespondErrorAsync, whose status mapping
 * differs from the crypto one.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Grpc.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ValdaTro;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace eZdravieServer
{
    public sealed class ExchangeApiController : WebApiController
    {
        /// <summary>
        /// A static logger shared by all actions; each catch block writes the full exception here.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Route(HttpVerbs.Post, "/api/v1/exchange/require-presence")]
        public async Task RequirePresenceForAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                var requireStr = body.Value<string>("require") ?? "NO";
                // Matching is case-insensitive through ToUpperInvariant: "reset" maps to Reset and
                // "Yes" to Yes. A missing key, which defaults to "NO", or any unknown text such as
                // "maybe" maps to No.
                var require = requireStr.ToUpperInvariant() switch
                {
                    "YES" => RequirePresenceForRequest.Types.RequirePresence.Yes,
                    "RESET" => RequirePresenceForRequest.Types.RequirePresence.Reset,
                    _ => RequirePresenceForRequest.Types.RequirePresence.No,
                };
                var request = new RequirePresenceForRequest
                {
                    IdPatient = body.Value<string>("idPatient") ?? "",
                    Require = require,
                    PinMsg = body.Value<string>("pinMsg") ?? "",
                };

                // The handler's result is not used; success is reported once the await finishes
                // without an exception.
                await SysTrayApp.exchangeImpl.RequirePresenceFor(request, null!);
                await RespondJsonAsync(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/exchange/require-presence failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/exchange/send")]
        public async Task SendAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                var request = new SendRequest
                {
                    Content = body.Value<string>("content") ?? "",
                    Service = body.Value<string>("service") ?? "",
                    IdPatient = body.Value<string>("idPatient") ?? "",
                    IdMsg = body.Value<string>("idMsg") ?? "",
                };
                // "identity" is optional; when it is absent or not an object, request.Identity is
                // left unset rather than filled with empty strings.
                var identityObj = body["identity"] as JObject;
                if (identityObj != null)
                {
                    request.Identity = new Identity
                    {
                        IdZPr = identityObj.Value<string>("idZPr") ?? "",
                        IdOUPzs = identityObj.Value<string>("idOUPzs") ?? "",
                        IdSpec = identityObj.Value<string>("idSpec") ?? "",
                        Spec = identityObj.Value<string>("spec") ?? "",
                    };
                }

                var resp = await SysTrayApp.exchangeImpl.Send(request, null!);
                // Messages are projected into plain code/text objects, so the JSON carries only
                // those two fields per message.
                await RespondJsonAsync(new
                {
                    content = resp.Content,
                    code = resp.Code,
                    messages = resp.Messages.Select(m => new { code = m.Code, text = m.Text }).ToArray()
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/exchange/send failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/exchange/receive")]
        public async Task ReceiveAsync()
        {
            try
            {
                // Reads the correlation id from the query string. A missing parameter yields null
                // from the collection and is sent as an empty string, because the protobuf field
                // does not accept null.
                var query = HttpContext.GetRequestQueryData();
                var correlationId = query["correlationId"] ?? "";
                var request = new ReceiveRequest { CorrelationId = correlationId };
                var resp = await SysTrayApp.exchangeImpl.Receive(request, null!);

                await RespondJsonAsync(new
                {
                    content = resp.Content,
                    code = resp.Code,
                    messages = resp.Messages.Select(m => new { code = m.Code, text = m.Text }).ToArray()
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/exchange/receive failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/exchange/jruz")]
        public async Task GetJruzIdAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // Defaults to "RC" when missing, and the switch below also falls back to Rc for
                // unknown text; for example, "zdr_pr" upper-cases to "ZDR_PR" and selects ZdrPr.
                var searchType = body.Value<string>("searchType") ?? "RC";
                var request = new JruzRequest
                {
                    Search = body.Value<string>("search") ?? "",
                    SearchType = searchType.ToUpperInvariant() switch
                    {
                        "FREE" => JruzRequest.Types.JruzCodeType.Free,
                        "DECRYPT" => JruzRequest.Types.JruzCodeType.Decrypt,
                        "RC" => JruzRequest.Types.JruzCodeType.Rc,
                        "ICO" => JruzRequest.Types.JruzCodeType.Ico,
                        "PZS" => JruzRequest.Types.JruzCodeType.Pzs,
                        "ZDR_PR" => JruzRequest.Types.JruzCodeType.ZdrPr,
                        "ZP" => JruzRequest.Types.JruzCodeType.Zp,
                        _ => JruzRequest.Types.JruzCodeType.Rc,
                    },
                    IdPatient = body.Value<string>("idPatient") ?? "",
                    SearchId = body.Value<string>("searchId") ?? "",
                    ResultOid = body.Value<string>("resultOid") ?? "",
                };
                var identityObj = body["identity"] as JObject;
                if (identityObj != null)
                {
                    request.Identity = new Identity
                    {
                        IdZPr = identityObj.Value<string>("idZPr") ?? "",
                        IdOUPzs = identityObj.Value<string>("idOUPzs") ?? "",
                        IdSpec = identityObj.Value<string>("idSpec") ?? "",
                        Spec = identityObj.Value<string>("spec") ?? "",
                    };
                }

                // The answer uses the same content/code/messages shape as Send and Receive.
                var resp = await SysTrayApp.exchangeImpl.getJruzId(request, null!);
                await RespondJsonAsync(new
                {
                    content = resp.Content,
                    code = resp.Code,
                    messages = resp.Messages.Select(m => new { code = m.Code, text = m.Text }).ToArray()
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/exchange/jruz failed");
                await RespondErrorAsync(ex);
            }
        }

        /// <summary>
        /// Uses the same parsing rules as the crypto controller: an empty body gives an empty
        /// JObject, and malformed JSON throws into the caller's catch block.
        /// </summary>
        private async Task<JObject> ReadJsonBodyAsync()
        {
            var body = await HttpContext.GetRequestBodyAsStringAsync();
            return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
        }

        /// <summary>
        /// Writes the serialized object as JSON without setting a status code; disposing the writer
        /// completes the body.
        /// </summary>
        private async Task RespondJsonAsync(object data)
        {
            HttpContext.Response.ContentType = "application/json";
            using (var writer = HttpContext.OpenResponseText())
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Defaults to 500, E900001 and the exception message. Only DeadlineExceeded (408/E900408)
        /// and Unavailable are remapped. Here Unavailable becomes 502/E900502 with an NCZI message,
        /// unlike the 503 used by the crypto controller. Unimplemented is not mapped, so it stays
        /// 500.
        /// </summary>
        private async Task RespondErrorAsync(Exception ex)
        {
            var statusCode = 500;
            var errorCode = "E900001";
            var errorMessage = ex.Message;

            if (ex is RpcException rpcEx)
            {
                switch (rpcEx.StatusCode)
                {
                    case StatusCode.DeadlineExceeded:
                        statusCode = 408;
                        errorCode = "E900408";
                        errorMessage = "Operácia vypršala (timeout).";
                        break;
                    case StatusCode.Unavailable:
                        statusCode = 502;
                        errorCode = "E900502";
                        errorMessage = "NCZI nie je dostupné.";
                        break;
                }
            }

            // Headers are set before the writer opens so they precede the body; the keys isError,
            // errorCode and errorMessage match the crypto controller's error body.
            HttpContext.Response.StatusCode = statusCode;
            HttpContext.Response.ContentType = "application/json";
            using (var writer = HttpContext.OpenResponseText())
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(new
                {
                    isError = true,
                    errorCode,
                    errorMessage,
                }));
            }
        }
    }
}
