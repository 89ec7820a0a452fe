using System;
using System.Threading.Tasks;
using EmbedIO;
using NLog;

namespace eZdravieServer
{
    /// <summary>
    /// REST API autentifikačný modul. Prepája EmbedIO routing s TalvatixMdAuthManager —
    /// pred spracovaním každého /api/* request-u sa overí Bearer token a identifikuje
    /// volajúci MD konektor.
    ///
    /// Authentication:
    /// - Bearer API kľúč v hlavičke "Authorization" (formát: "Bearer &lt;apiKey&gt;")
    /// - Localhost (127.0.0.1, ::1) je vždy povolený (prehliadač na odovzdávanie cez NÚDZ)
    /// - ak nie sú zaregistrované žiadne spojenia, všetko je povolené (backward compat)
    ///
    /// Modul je {@code IsFinalHandler=false}, takže sa potom vykoná {@code WebApiModule}
    /// ktorý posunie request do controllerov.
    /// </summary>
    public class RestAuthModule : WebModuleBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public RestAuthModule(string baseRoute = "/") : base(baseRoute)
        { }

        public override bool IsFinalHandler => false;

        /// <summary>
        /// The order of checks matters. Non-/api/ paths pass, then everything passes when no
        /// connection is registered, then loopback passes. Only after that is a known Bearer key
        /// required.
        /// </summary>
        protected override Task OnRequestAsync(IHttpContext context)
        {
            string path = context.RequestedPath;

            // Iba /api/* endpointy sú chránené; ostatné idu ďalej (CORS, statické súbory, WebApi)
            if (!path.StartsWith("/api/"))
            {
                return Task.CompletedTask;
            }

            var authManager = TalvatixMdAuthManager.Instance;
            // While no MD connection is registered, /api/ calls from any address are let through.
            if (!authManager.HasAny)
            {
                return Task.CompletedTask;
            }

            // A null RemoteEndPoint gives a null clientIp, which falls through to the Bearer
            // check. Only these two exact strings count as loopback.
            string clientIp = context.Request.RemoteEndPoint?.Address?.ToString();
            if (clientIp == "127.0.0.1" || clientIp == "::1")
            {
                return Task.CompletedTask;
            }

            string bearer = ParseBearerToken(context.Request.Headers["Authorization"]);
            if (string.IsNullOrEmpty(bearer))
            {
                Logger.Warn("REST API call rejected from {0} — missing Authorization header (path: {1})", clientIp, path);
                // The status is set before throwing. The HttpException handler in CreateWebServer
                // sets it again from the exception.
                context.Response.StatusCode = 403;
                throw HttpException.Forbidden("Prístup zamietnutý — chýba Authorization hlavička.");
            }

            var conn = authManager.FindByApiKey(bearer);
            if (conn == null)
            {
                Logger.Warn("REST API call rejected from {0} — unknown apiKey (path: {1})", clientIp, path);
                context.Response.StatusCode = 403;
                throw HttpException.Forbidden("Prístup zamietnutý — neplatný API kľúč.");
            }

            Logger.Debug("REST API call authorized by {0} from {1} (path: {2})", conn.Name, clientIp, path);

            // Zaznamenaj úspešné volanie do MD auth managera
            authManager.RecordCall(conn.Id, clientIp);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The "Bearer " prefix (7 chars) is matched case-insensitively and the rest is trimmed,
        /// e.g. "bearer  abc " gives "abc". Any other scheme returns null and is treated as a
        /// missing header.
        /// </summary>
        private static string ParseBearerToken(string authHeader)
        {
            if (string.IsNullOrEmpty(authHeader)) return null;
            if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return authHeader.Substring(7).Trim();
            return null;
        }
    }
}
