/*
 * Serves local HTTP diagnostics and smart-card monitoring as JSON and as a server-sent event
 * stream. DiagApiController passes each route to SysTrayApp.diagImpl and copies the result into a
 * camelCase anonymous object. SmartCardApiController and SmartCardEventsModule read
 * SmartCardMonitorService.Instance and answer 503 when it is null. Every controller action catches
 * any exception, logs it and answers 500 with a JSON body holding hasError, code "E900001" and the
 * exception message. The events module works in the module pipeline rather than through routing.
 * It subscribes to Transition for the life of one connection and sends a heartbeat when no event
 * arrives within 15 seconds.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using NLog;
using ValdaTro;
using ValdaTro.SmartCardMonitoring;

namespace eZdravieServer
{
    /// <summary>
    /// REST API kontroler pre NCZI diag endpointy. Analóg gRPC diag služby,
    /// volá ju cez singleton {@link SysTrayApp.diagImpl}. JSON používa camelCase mená polí.
    ///
    /// Endpointy:
    /// - GET  /api/v1/diag/state                — stav konektora a backendu (Online/IAM/ESB)
    /// - GET  /api/v1/diag/version              — verzia konektora
    /// - GET  /api/v1/diag/smartcard            — diagnostika kartového čítačky
    /// - POST /api/v1/diag/unlock-file-update   — odomknutie auto-update súborov
    /// - POST /api/v1/diag/restart              — reštart NCZI služby
    /// - POST /api/v1/diag/reboot               — reštart Windows
    /// - POST /api/v1/diag/fix-smartcard        — oprava kartového čítača
    /// </summary>
    public sealed class DiagApiController : WebApiController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Route(HttpVerbs.Get, "/api/v1/diag/state")]
        public async Task GetStateAsync()
        {
            try
            {
                // The diag handler is called directly with an empty None request and null as its
                // second argument. Only the four fields copied below reach the client.
                var resp = await SysTrayApp.diagImpl.State(new None(), null);
                await RespondJsonAsync(new { connectionParams = resp.ConnectionParams, online = resp.Online, iam = resp.Iam, esb = resp.Esb });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/state failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/diag/version")]
        public async Task GetVersionAsync()
        {
            try
            {
                var resp = await SysTrayApp.diagImpl.Version(new None(), null);
                // apiVersion and capabilities are fixed literals; only version comes from the diag
                // handler. A client always sees "apiVersion":"v1" and
                // "capabilities":["rest","grpc"] next to it.
                await RespondJsonAsync(new { version = resp.Version, apiVersion = "v1", capabilities = new[] { "rest", "grpc" } });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/version failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Get, "/api/v1/diag/smartcard")]
        public async Task GetSmartCardAsync()
        {
            try
            {
                // Unlike the other actions, this call is synchronous and not awaited. If it
                // throws, or if Readers is null when ConvertAll runs, the request ends in the 500
                // branch.
                var diag = SysTrayApp.diagImpl.GetSmartCardDiagnostics();
                await RespondJsonAsync(new
                {
                    hproFound = diag.HproFound,
                    hproId = diag.HproId,
                    hproAtr = diag.HproAtr,
                    error = diag.Error,
                    readers = diag.Readers.ConvertAll(r => new
                    {
                        reader = r.Reader,
                        cardPresent = r.CardPresent,
                        cardName = r.CardName,
                        subject = r.Subject,
                        isHpro = r.IsHpro,
                        unknownCard = r.UnknownCard,
                        note = r.Note,
                        error = r.Error
                    })
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/smartcard failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/diag/unlock-file-update")]
        public async Task UnlockFileUpdateAsync()
        {
            try
            {
                // The POST actions all follow this pattern: await the diag operation, then reply
                // with an empty JSON object {}. A client learns of failure only through the 500
                // error body.
                await SysTrayApp.diagImpl.UnlockFileUpdate(new None(), null);
                await RespondJsonAsync(new { });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/unlock-file-update failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/diag/restart")]
        public async Task RestartAsync()
        {
            try
            {
                await SysTrayApp.diagImpl.Restart(new None(), null);
                await RespondJsonAsync(new { });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/restart failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/diag/reboot")]
        public async Task RebootAsync()
        {
            try
            {
                await SysTrayApp.diagImpl.Reboot(new None(), null);
                await RespondJsonAsync(new { });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/reboot failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        [Route(HttpVerbs.Post, "/api/v1/diag/fix-smartcard")]
        public async Task FixSmartCardAsync()
        {
            try
            {
                await SysTrayApp.diagImpl.FixSmartCard(new None(), null);
                await RespondJsonAsync(new { });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/diag/fix-smartcard failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        /// <summary>
        /// Sets the content type before OpenResponseText because headers must be fixed before the
        /// body is written. The status code is not touched, so it keeps whatever value the response
        /// already has.
        /// </summary>
        private async Task RespondJsonAsync(object data)
        {
            HttpContext.Response.ContentType = "application/json";
            // Disposing the writer at the end of the using block flushes the JSON text into the
            // response.
            using (var text = HttpContext.OpenResponseText())
            {
                await text.WriteAsync(JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Sets status and content type before opening the body. The anonymous members take their
        /// names from the parameters, so RespondErrorAsync(500, "E900001", "boom") writes
        /// {"hasError":true,"code":"E900001","message":"boom"}.
        /// </summary>
        private async Task RespondErrorAsync(int statusCode, string code, string message)
        {
            HttpContext.Response.StatusCode = statusCode;
            HttpContext.Response.ContentType = "application/json";
            using (var text = HttpContext.OpenResponseText())
            {
                await text.WriteAsync(JsonConvert.SerializeObject(new { hasError = true, code, message }));
            }
        }
    }

    /// <summary>
    /// REST API kontroler pre SmartCard monitoring — vracia aktuálny stav čítačiek a HPRO karty.
    /// </summary>
    public sealed class SmartCardApiController : WebApiController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [Route(HttpVerbs.Get, "/api/v1/smartcard/state")]
        public async Task GetStateAsync()
        {
            try
            {
                var svc = ValdaTro.SmartCardMonitoring.SmartCardMonitorService.Instance;
                if (svc == null)
                {
                    // A null Instance means the monitor service does not exist yet. The action
                    // answers 503 with code E900010 instead of throwing, so clients can tell "not
                    // ready" apart from a 500 failure.
                    await RespondErrorAsync(503, "E900010", "smartcard monitor not initialized");
                    return;
                }
                var snap = svc.GetSnapshot();
                // readers is passed through as the snapshot's own objects. Its member names
                // therefore come from that type's serialization, not from the camelCase mapping
                // used for the other fields.
                await RespondJsonAsync(new
                {
                    snapshotAt = snap.SnapshotAt,
                    hproInserted = snap.HproInserted,
                    hproId = snap.HproId,
                    hproAtr = snap.HproAtr,
                    hproReader = snap.HproReader,
                    error = snap.Error,
                    readers = snap.Readers
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "REST /api/v1/smartcard/state failed");
                await RespondErrorAsync(500, "E900001", ex.Message);
            }
        }

        /// <summary>
        /// Works like DiagApiController.RespondJsonAsync: it sets the content type first, writes
        /// the serialized body and leaves the status unchanged.
        /// </summary>
        private async Task RespondJsonAsync(object data)
        {
            HttpContext.Response.ContentType = "application/json";
            using (var text = HttpContext.OpenResponseText())
            {
                await text.WriteAsync(JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Writes the same hasError/code/message shape as DiagApiController, so clients parse
        /// errors from both controllers alike.
        /// </summary>
        private async Task RespondErrorAsync(int statusCode, string code, string message)
        {
            HttpContext.Response.StatusCode = statusCode;
            HttpContext.Response.ContentType = "application/json";
            using (var text = HttpContext.OpenResponseText())
            {
                await text.WriteAsync(JsonConvert.SerializeObject(new { hasError = true, code, message }));
            }
        }
    }

    /// <summary>
    /// SSE stream modul pre smartcard events. Ruta `/api/v1/smartcard/events`
    /// spojí subscriber-a na {@link ValdaTro.SmartCardMonitoring.SmartCardMonitorService.Transition} a posiela
    /// každý prechod ako {@code event: transition} blok. Heartbeat každých 15 s
    /// udržuje spojenie živé cez firewalls a NGINX.
    ///
    /// Autentifikácia: requests do {@code /api/*} overuje <see cref="RestAuthModule"/> (Bearer token).
    /// Tento modul je {@code IsFinalHandler=false}.
    /// </summary>
    public sealed class SmartCardEventsModule : WebModuleBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Compared against RequestedPath without regard to case, so /API/V1/SmartCard/Events also
        /// matches.
        /// </summary>
        private const string Route = "/api/v1/smartcard/events";
        /// <summary>
        /// The longest wait for a queued transition. When 15000 ms pass with nothing queued, a
        /// heartbeat comment is written instead.
        /// </summary>
        private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Mounted at the root so OnRequestAsync sees every request and filters by Route itself.
        /// </summary>
        public SmartCardEventsModule() : base("/") { }
        /// <summary>
        /// Not final, so a request that this module returns from without SetHandled goes on to the
        /// next module in the pipeline.
        /// </summary>
        public override bool IsFinalHandler => false;

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            // Any other path or any other method returns without SetHandled, which leaves the
            // request to later modules.
            if (!string.Equals(context.RequestedPath, Route, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var svc = ValdaTro.SmartCardMonitoring.SmartCardMonitorService.Instance;
            if (svc == null)
            {
                // Writes the plain-text reason straight to the output stream and marks the request
                // handled, so no later module writes a second response.
                context.Response.StatusCode = 503;
                context.Response.ContentType = "text/plain; charset=utf-8";
                byte[] b = Encoding.UTF8.GetBytes("smartcard monitor not initialized");
                await context.Response.OutputStream.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
                context.SetHandled();
                return;
            }

            // These headers must be set before the first write. Once the snapshot event is sent
            // they can no longer change.
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/event-stream; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["X-Accel-Buffering"] = "no"; // za NGINX-om vypni bufferovanie
            context.Response.KeepAlive = true;
            // Chunked transfer is needed because the stream has no known length and stays open
            // until the client leaves.
            context.Response.SendChunked = true;

            var output = context.Response.OutputStream;
            string client = context.Request.RemoteEndPoint?.ToString() ?? "?";
            // Separates the monitor's event thread from this writer: the handler only enqueues,
            // and at most 64 transitions wait. While the queue is full, TryAdd returns false and
            // the new transition is dropped for this client only.
            var queue = new System.Collections.Concurrent.BlockingCollection<ValdaTro.SmartCardMonitoring.SmartCardTransition>(boundedCapacity: 64);

            EventHandler<ValdaTro.SmartCardMonitoring.SmartCardTransition> handler = (_, t) =>
            {
                // The catch also absorbs the ObjectDisposedException thrown if a transition is
                // raised while the finally block is disposing the queue.
                try { queue.TryAdd(t); } catch { /* drop on overflow */ }
            };
            // Subscribing before the snapshot is taken means a transition in between is queued
            // rather than lost, though it may already be reflected in the snapshot.
            svc.Transition += handler;
            System.Threading.CancellationToken ct = context.CancellationToken;
            Log.Info("SSE client attached from {0}", client);

            try
            {
                // Initial snapshot event hneď po connect, aby klient vedel aktuálny stav.
                await WriteEventAsync(output, "snapshot", Newtonsoft.Json.JsonConvert.SerializeObject(svc.GetSnapshot()), ct).ConfigureAwait(false);

                // Each pass sends at most one frame: a transition if one arrives within 15 s,
                // otherwise a heartbeat.
                while (!ct.IsCancellationRequested)
                {
                    SmartCardTransition tr = null;
                    try
                    {
                        // Blocks for up to 15000 ms. On timeout it returns false and tr stays
                        // null, which selects the heartbeat branch. Cancellation of ct throws
                        // instead and ends the loop.
                        queue.TryTake(out tr, (int)Heartbeat.TotalMilliseconds, ct);
                    }
                    catch (OperationCanceledException) { break; }

                    if (tr != null)
                    {
                        // The transition type is sent as its name string through ToString, not as
                        // its numeric value.
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            at = tr.At,
                            type = tr.Type.ToString(),
                            reader = tr.Reader,
                            atr = tr.Atr,
                            hproId = tr.HproId,
                            message = tr.Message
                        });
                        await WriteEventAsync(output, "transition", json, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // In SSE, a line starting with a colon is a comment: clients ignore it,
                        // but the bytes keep an idle connection from looking dead to
                        // intermediaries.
                        await WriteRawAsync(output, ": heartbeat\n\n", ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { /* normálne pri disconnect */ }
            catch (System.Net.HttpListenerException) { /* client disconnect */ }
            catch (System.IO.IOException) { /* client disconnect */ }
            catch (Exception ex)
            {
                // Unexpected failures are only logged at warning level, and the finally block
                // still detaches the client.
                Log.Warn(ex, "SSE stream error for {0}", client);
            }
            finally
            {
                // Unsubscribing before disposal stops new enqueues on this queue. Without it, the
                // service would keep calling a handler whose queue is gone.
                svc.Transition -= handler;
                queue.Dispose();
                Log.Info("SSE client detached from {0}", client);
                // Marking the request handled here covers every exit path, so no later module
                // touches a response that has already been streamed.
                context.SetHandled();
            }
        }

        /// <summary>
        /// Builds one SSE frame: type "transition" with json {"a":1} becomes "event:
        /// transition\ndata: {"a":1}\n\n". A single data line is enough because SerializeObject
        /// with default settings emits no line breaks.
        /// </summary>
        private static async Task WriteEventAsync(System.IO.Stream s, string type, string json, System.Threading.CancellationToken ct)
        {
            var sb = new StringBuilder();
            sb.Append("event: ").Append(type).Append('\n');
            sb.Append("data: ").Append(json).Append("\n\n");
            await WriteRawAsync(s, sb.ToString(), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Flushes after every write so each event or heartbeat goes out at once instead of waiting
        /// in a buffer. A cancelled ct ends the write with OperationCanceledException.
        /// </summary>
        private static async Task WriteRawAsync(System.IO.Stream s, string text, System.Threading.CancellationToken ct)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            await s.WriteAsync(b, 0, b.Length, ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }
    }
}
