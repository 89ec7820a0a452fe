/*
 * Exposes the crypto handlers as JSON-over-HTTP endpoints through EmbedIO routing. Each action
 * follows the same path. It reads the body with ReadJsonBodyAsync, or uses an Empty message, and
 * copies fields into the protobuf request type. It then awaits the matching method on the shared
 * SysTrayApp.cryptoImpl instance with no call context and writes the result with RespondJsonAsync.
 * Binary payloads cross the HTTP boundary as base64 strings: they become ByteString on the way in
 * and base64 again on the way out. Any exception is logged and passed to RespondErrorAsync, which
 * turns selected gRPC status codes into HTTP status codes and error codes.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Grpc.Core;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ValdaTro;
using System;
using System.Threading.Tasks;


namespace eZdravieServer
{
    /// <summary>
    /// REST API pre NcziCrypto — volá handlery priamo na SysTrayApp.cryptoImpl,
    /// bez gRPC transportu.
    /// </summary>
    public sealed class CryptoApiController : WebApiController
    {
        /// <summary>
        /// One static logger serves the whole class; every catch block logs the full exception
        /// here, while the client receives only the mapped error body.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Route(HttpVerbs.Post, "/api/v1/crypto/ask-for-pin")]
        public async Task AskForPinNowAsync()
        {
            try
            {

                // The success body is written only after the handler completes; if the handler
                // throws, the catch block sends the error body instead.
                await SysTrayApp.cryptoImpl.AskForPinNow(new Empty(), null!);
                await RespondJsonAsync(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/ask-for-pin failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/crypto/health-professional")]
        public async Task GetHealthProfessionalAsync()
        {
            try
            {
                var resp = await SysTrayApp.cryptoImpl.GetHealthProfessionalIdentifier(new Empty(), null!);
                // Anonymous-type property names become the JSON keys exactly as written, so
                // renaming one changes the contract clients see.
                await RespondJsonAsync(new { idZdravotnehoPracovnika = resp.IdZdravotnehoPracovnika });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/health-professional failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/crypto/patient-data")]
        public async Task GetPatientDataAsync()
        {
            try
            {
                var resp = await SysTrayApp.cryptoImpl.GetPatientData(new Empty(), null!);
                // The four patient fields are copied one to one into camelCase JSON keys.
                await RespondJsonAsync(new
                {
                    idJruz = resp.IdJruz,
                    rc = resp.Rc,
                    idMeaningless = resp.IdMeaningless,
                    pco = resp.Pco
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/patient-data failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/crypto/patient-identifier")]
        public async Task GetPatientIdentifierAsync()
        {
            try
            {
                var resp = await SysTrayApp.cryptoImpl.GetPatientIdentifier(new Empty(), null!);
                await RespondJsonAsync(new { idPacienta = resp.IdPacienta });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/patient-identifier failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/patient-presence")]
        public async Task GetPatientPresenceConfirmationAsync()
        {
            try
            {
                // A missing or empty body yields an empty JObject, so every field below falls back
                // to its default instead of failing.
                var body = await ReadJsonBodyAsync();
                var request = new GetPatientPresenceConfirmationRequest
                {
                    RequirePin = body.Value<bool>("requirePin"),
                    Chalenge = body.Value<string>("challenge") ?? ""
                };
                var resp = await SysTrayApp.cryptoImpl.GetPatientPresenceConfirmation(request, null!);
                await RespondJsonAsync(new
                {
                    isPresent = resp.IsPresent,
                    xmlConfirmation = resp.XmlConfirmation
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/patient-presence failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/esid")]
        public async Task CreateEsidAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // A missing eHtalkMessage becomes an empty string and thus an empty buffer; text
                // that is not valid base64 makes Convert.FromBase64String throw, which surfaces as
                // HTTP 500 with E900001.
                var messageBase64 = body.Value<string>("eHtalkMessage");
                var request = new EsidRequest
                {
                    IdZdravotnehoPracovnika = body.Value<string>("idZdravotnehoPracovnika") ?? "",
                    EHtalkMessage = new ValdaTro.Document
                    {
                        Buffer = ByteString.CopyFrom(Convert.FromBase64String(messageBase64 ?? "")),
                    }
                };
                var resp = await SysTrayApp.cryptoImpl.CreateEsid(request, null!);
                await RespondJsonAsync(new { esid = resp.Esid });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/esid failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/sign")]
        public async Task SignAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                var doc = new ValdaTro.Document
                {
                    Buffer = ByteString.CopyFrom(Convert.FromBase64String(body.Value<string>("buffer") ?? "")),
                    IdZdravotnehoPracovnika = body.Value<string>("idZdravotnehoPracovnika") ?? "",
                };
                // Only the Buffer of the returned message is sent back, re-encoded as base64.
                var signed = await SysTrayApp.cryptoImpl.SignByHealthProfessional(doc, null!);
                await RespondJsonAsync(new { buffer = Convert.ToBase64String(signed.Buffer.ToByteArray()) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/sign failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/sign-xml")]
        public async Task SignXmlAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // "doc" is optional: when it is absent or not a JSON object, docObj is null and
                // both fields below become empty, so the handler still runs with an empty
                // document.
                var docObj = body["doc"] as JObject;
                var signRequest = new SignDocument
                {
                    Doc = new ValdaTro.Document
                    {
                        Buffer = ByteString.CopyFrom(Convert.FromBase64String(docObj?.Value<string>("buffer") ?? "")),
                        IdZdravotnehoPracovnika = docObj?.Value<string>("idZdravotnehoPracovnika") ?? "",
                    },
                };
                // "refs" is optional and ignored unless it is an array. Each element must be an
                // object with an "id". For example, refs [{"id":"a"},{"id":"b"}] adds two
                // references in that order, and a missing id adds one with an empty Id. A bare
                // string element makes Value throw, which gives a 500 response.
                var refsArray = body["refs"] as JArray;
                if (refsArray != null)
                {
                    foreach (var r in refsArray)
                    {
                        signRequest.Refs.Add(new ValdaTro.Reference
                        {
                            Id = r.Value<string>("id") ?? ""
                        });
                    }
                }
                var signed = await SysTrayApp.cryptoImpl.SignXmlDocumentByHealthProfessional(signRequest, null!);
                await RespondJsonAsync(new { buffer = Convert.ToBase64String(signed.Buffer.ToByteArray()) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/sign-xml failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/encrypt")]
        public async Task EncryptAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // Only the buffer is sent for encryption; IdZdravotnehoPracovnika keeps its
                // protobuf default, an empty string.
                var doc = new ValdaTro.Document
                {
                    Buffer = ByteString.CopyFrom(Convert.FromBase64String(body.Value<string>("buffer") ?? "")),
                };
                var encrypted = await SysTrayApp.cryptoImpl.EncryptForNzis(doc, null!);
                await RespondJsonAsync(new { buffer = Convert.ToBase64String(encrypted.Buffer.ToByteArray()) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/encrypt failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/decrypt")]
        public async Task DecryptAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                var doc = new ValdaTro.Document
                {
                    Buffer = ByteString.CopyFrom(Convert.FromBase64String(body.Value<string>("buffer") ?? "")),
                    IdZdravotnehoPracovnika = body.Value<string>("idZdravotnehoPracovnika") ?? "",
                };
                // Unlike encryption, decryption passes the professional identifier along with the
                // buffer.
                var decrypted = await SysTrayApp.cryptoImpl.DecryptDataForHealthProfessional(doc, null!);
                await RespondJsonAsync(new { buffer = Convert.ToBase64String(decrypted.Buffer.ToByteArray()) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/decrypt failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/extract-patient-from-esid")]
        public async Task ExtractPatientFromEsidAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // Only the buffer is read from the body; any other keys are ignored.
                var doc = new ValdaTro.Document
                {
                    Buffer = ByteString.CopyFrom(Convert.FromBase64String(body.Value<string>("buffer") ?? "")),
                };
                var resp = await SysTrayApp.cryptoImpl.ExtractPatientIdentifierFromEsid(doc, null!);
                await RespondJsonAsync(new { idPacienta = resp.IdPacienta });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/extract-patient-from-esid failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/crypto/message-id")]
        public async Task GenerateMessageIdAsync()
        {
            try
            {
                // No input is needed; the handler's Id is returned under the key "id".
                var resp = await SysTrayApp.cryptoImpl.generateMessageId(new Empty(), null!);
                await RespondJsonAsync(new { id = resp.Id });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/message-id failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/generate-id")]
        public async Task GenerateIdAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                // A missing "day" gives 0 through Value<int>; a non-numeric value throws and
                // becomes a 500 response.
                var request = new GenerateIdRequest { Day = body.Value<int>("day") };
                var resp = await SysTrayApp.cryptoImpl.generateId(request, null!);
                await RespondJsonAsync(new { id = resp.Id });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/generate-id failed");
                await RespondErrorAsync(ex);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/crypto/dev-reset-token")]
        public async Task DevResetTokenAsync()
        {
            try
            {
                var body = await ReadJsonBodyAsync();
                var request = new DevResetTokenRequest
                {
                    ObtainNew = body.Value<bool>("obtainNew")
                };
                await SysTrayApp.cryptoImpl.DevResetToken(request, null!);
                await RespondJsonAsync(new { success = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/crypto/dev-reset-token failed");
                await RespondErrorAsync(ex);
            }
        }

        /// <summary>
        /// Reads the whole request body as a string and parses it as a JSON object. An empty body
        /// gives an empty JObject. Malformed JSON or a top-level array makes JObject.Parse throw,
        /// which the calling action catches and reports through RespondErrorAsync.
        /// </summary>
        private async Task<JObject> ReadJsonBodyAsync()
        {
            var body = await HttpContext.GetRequestBodyAsStringAsync();
            return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
        }

        /// <summary>
        /// Serializes any object with Newtonsoft defaults and writes it as the body. The status
        /// code is not touched, so successful calls keep the response's current status. Disposing
        /// the writer at the end of the using block completes the text written to the response.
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
        /// Builds the error body sent by every action. The default is status 500, code E900001 and
        /// the exception's own message. Only an RpcException with DeadlineExceeded, Unimplemented
        /// or Unavailable is remapped, to 408/E900408, 501/E900501 or 503/E900503, each with a
        /// fixed Slovak message. For example, Unavailable yields HTTP 503 and errorCode E900503,
        /// while an RpcException with any other status keeps 500 and its Message.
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
                    case StatusCode.Unimplemented:
                        statusCode = 501;
                        errorCode = "E900501";
                        errorMessage = "Metóda nie je implementovaná.";
                        break;
                    case StatusCode.Unavailable:
                        statusCode = 503;
                        errorCode = "E900503";
                        errorMessage = "SmartCard nie je dostupná.";
                        break;
                }
            }

            // Status and content type are set before the writer is opened, because the headers go
            // out before the body.
            HttpContext.Response.StatusCode = statusCode;
            HttpContext.Response.ContentType = "application/json";
            using (var writer = HttpContext.OpenResponseText())
            {
                // The body always carries isError true plus errorCode and errorMessage; the local
                // variable names become the JSON keys.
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
