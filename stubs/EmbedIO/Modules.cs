// Náhrada za EmbedIO 3: moduly servera (WebModuleBase, CORS, statický priečinok), HttpException
// a rozšírenia, ktorými sa server skladá (WithModule, WithCors, WithStaticFolder, WithWebApi, HandleHttpException).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EmbedIO.WebApi;

namespace EmbedIO
{
    public abstract class WebModuleBase
    {
        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute.TrimEnd('/');
        }

        public string BaseRoute { get; }

        public abstract bool IsFinalHandler { get; }

        protected abstract Task OnRequestAsync(IHttpContext context);

        // Modul dostane len cesty pod svojou základnou cestou; RequestedPath je cesta za ňou.
        internal async Task HandleRequestAsync(HttpContext context)
        {
            string path = context.Request.Path;
            if (BaseRoute.Length > 0 && path != BaseRoute && !path.StartsWith(BaseRoute + "/", StringComparison.Ordinal)) return;
            context.RequestedPath = path.Length == BaseRoute.Length ? "/" : path.Substring(BaseRoute.Length);
            await OnRequestAsync(context).ConfigureAwait(false);
            if (IsFinalHandler) context.SetHandled();
        }
    }

    public interface IHttpException
    {
        int StatusCode { get; }
    }

    public class HttpException : Exception, IHttpException
    {
        public HttpException(int statusCode, string message = null)
            : base(message ?? ((System.Net.HttpStatusCode)statusCode).ToString())
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        public static HttpException Forbidden(string message = null, object data = null) => new HttpException(403, message);
    }

    public static class WebModuleContainerExtensions
    {
        public static WebServer WithModule(this WebServer server, WebModuleBase module)
        {
            server.Modules.Add(module);
            return server;
        }

        public static WebServer WithCors(this WebServer server, string origins = "*", string headers = "*", string methods = "*")
            => server.WithModule(new CorsModule(origins, headers, methods));

        public static WebServer WithStaticFolder(this WebServer server, string baseRoute, string fileSystemPath, bool isImmutable, Action<FileModule> configure = null)
        {
            var module = new FileModule(baseRoute, fileSystemPath);
            configure?.Invoke(module);
            return server.WithModule(module);
        }

        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            return server.WithModule(module);
        }

        public static WebServer HandleHttpException(this WebServer server, HttpExceptionHandlerCallback handler)
        {
            server.OnHttpException = handler;
            return server;
        }
    }

    // Pridá hlavičky CORS ku každej odpovedi a sám odpovie na predbežnú požiadavku OPTIONS.
    internal sealed class CorsModule : WebModuleBase
    {
        private readonly string _origins, _headers, _methods;

        public CorsModule(string origins, string headers, string methods) : base("/")
        {
            _origins = origins;
            _headers = headers;
            _methods = methods;
        }

        public override bool IsFinalHandler => false;

        protected override Task OnRequestAsync(IHttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string origin = request.Headers["Origin"];
            if (_origins == "*")
                response.Headers["Access-Control-Allow-Origin"] = "*";
            else if (origin != null && _origins.Split(',').Any(o => o.Trim() == origin))
                response.Headers["Access-Control-Allow-Origin"] = origin;

            if (request.HttpMethod == "OPTIONS")
            {
                response.Headers["Access-Control-Allow-Headers"] = _headers == "*" ? request.Headers["Access-Control-Request-Headers"] ?? "*" : _headers;
                response.Headers["Access-Control-Allow-Methods"] = _methods == "*" ? request.Headers["Access-Control-Request-Method"] ?? "*" : _methods;
                response.StatusCode = 204;
                context.SetHandled();
            }
            return Task.CompletedTask;
        }
    }

    // Súbory z priečinka na disku (GET); adresár podá svoj index.html.
    public class FileModule : WebModuleBase
    {
        private readonly string _root;

        public FileModule(string baseRoute, string fileSystemPath) : base(baseRoute)
        {
            _root = Path.GetFullPath(fileSystemPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public override bool IsFinalHandler => true;

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            if (context.Request.HttpMethod != "GET") throw new HttpException(405);
            string path = Path.GetFullPath(Path.Combine(_root, context.RequestedPath.TrimStart('/')));
            if (Directory.Exists(path)) path = Path.Combine(path, "index.html");
            if (!path.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(path)) throw new HttpException(404);

            context.Response.ContentType = System.Web.MimeMapping.GetMimeMapping(path);
            byte[] data = File.ReadAllBytes(path);
            await context.Response.OutputStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }
    }
}
