/*
 * Checks every incoming gRPC call, unary or streaming, before the real handler runs. Each of the
 * four handler overrides asks IsAuthorized and then either throws an RpcException with
 * PermissionDenied or passes the call on to the continuation. IsAuthorized allows everything when
 * TalvatixMdAuthManager.Instance has no registered connections and allows loopback peers. Any
 * other caller needs a Bearer key that FindByApiKey resolves to a known connection.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using NLog;

namespace eZdravieServer
{
    /// <summary>
    /// gRPC interceptor ktorý validuje prichádzajúce volania oproti zoznamu povolených
    /// MD konektorov (Talvatix Server). Ak je zoznam prázdny, všetko je povolené.
    ///
    /// Autentifikácia:
    /// - Bearer API kľúč v hlavičke "authorization"
    /// - Localhost (127.0.0.1, ::1) je vždy povolený (prehliadač na odovzdávanie cez NÚDZ)
    /// </summary>
    public class MdAuthInterceptor : Interceptor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Regex PeerIpRegex = new Regex(@"ipv4:([^:]+):|ipv6:\[([^\]]+)\]:", RegexOptions.Compiled);

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
            TRequest request,
            ServerCallContext context,
            UnaryServerMethod<TRequest, TResponse> continuation)
        {
            if (!IsAuthorized(context))
            {
                // Only the unary path logs this extra warning with the method name; the streaming
                // paths rely on the warnings inside IsAuthorized.
                Logger.Warn("gRPC call rejected from {0} - not authorized (method: {1})", context.Peer, context.Method);
                throw new RpcException(new Status(StatusCode.PermissionDenied,
                    "Prístup zamietnutý. Volanie je povolené len z registrovaného Talvatix Server."));
            }
            // Reached only after authorization succeeds; the request and context pass through
            // unchanged.
            return await continuation(request, context);
        }

        public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
            IAsyncStreamReader<TRequest> requestStream,
            ServerCallContext context,
            ClientStreamingServerMethod<TRequest, TResponse> continuation)
        {
            if (!IsAuthorized(context))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Prístup zamietnutý."));
            }
            return await continuation(requestStream, context);
        }

        public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
            TRequest request,
            IServerStreamWriter<TResponse> responseStream,
            ServerCallContext context,
            ServerStreamingServerMethod<TRequest, TResponse> continuation)
        {
            if (!IsAuthorized(context))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Prístup zamietnutý."));
            }
            await continuation(request, responseStream, context);
        }

        public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(
            IAsyncStreamReader<TRequest> requestStream,
            IServerStreamWriter<TResponse> responseStream,
            ServerCallContext context,
            DuplexStreamingServerMethod<TRequest, TResponse> continuation)
        {
            if (!IsAuthorized(context))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Prístup zamietnutý."));
            }
            await continuation(requestStream, responseStream, context);
        }

        private static bool IsAuthorized(ServerCallContext context)
        {
            var authManager = TalvatixMdAuthManager.Instance;

            // Ak nemáme žiadne povolené spojenia, povoľ všetko (backward compat)
            if (!authManager.HasAny)
                return true;

            // Extrahuj IP adresu z peer stringu (formát: "ipv4:127.0.0.1:12345" alebo "ipv6:[::1]:12345")
            string clientIp = ExtractIpFromPeer(context.Peer);

            // Localhost je vždy povolený (prehliadač na odovzdávanie cez NÚDZ)
            if (clientIp == "127.0.0.1" || clientIp == "::1" || clientIp == "localhost")
                return true;

            // Skús API kľúč
            string bearer = ParseBearerToken(context.RequestHeaders?.GetValue("authorization"));
            // A missing header and a scheme other than Bearer both give null here and are rejected
            // alike.
            if (string.IsNullOrEmpty(bearer))
            {
                Logger.Warn("gRPC call rejected from {0} - missing Authorization header", context.Peer);
                return false;
            }

            // The lookup uses the trimmed token; a key that resolves to no connection denies the
            // call.
            var conn = authManager.FindByApiKey(bearer);
            if (conn == null)
            {
                Logger.Warn("gRPC call rejected from {0} - unknown apiKey", context.Peer);
                return false;
            }

            // The connection name is logged only at debug level, so successful calls leave no
            // trace at the default warning level.
            Logger.Debug("gRPC call authorized by {0} from {1} (method: {2})", conn.Name, context.Peer, context.Method);
            return true;
        }

        private static string ExtractIpFromPeer(string peer)
        {
            // A null or empty peer yields null. Null never equals a loopback literal, so such
            // callers must present a key.
            if (string.IsNullOrEmpty(peer)) return null;
            // ipv4:192.168.1.1:54321 or ipv6:[::1]:54321
            var match = PeerIpRegex.Match(peer);
            if (!match.Success) return null;
            // On a match only one of the two alternatives captured, so the group that succeeded
            // supplies the address.
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        private static string ParseBearerToken(string authHeader)
        {
            if (string.IsNullOrEmpty(authHeader)) return null;
            // The scheme check ignores case, so "bearer abc" also works. Substring(7) drops the
            // seven characters of "Bearer " and Trim removes surrounding spaces: "Bearer  key1 "
            // yields "key1".
            if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return authHeader.Substring(7).Trim();
            return null;
        }
    }
}
