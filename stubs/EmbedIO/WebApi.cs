// Náhrada za EmbedIO 3: Web API – kontrolery s metódami označenými [Route(HttpVerbs.X, "/cesta")];
// pre každú požiadavku sa vytvorí nová inštancia kontrolera.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO
{
    public enum HttpVerbs
    {
        Get,
        Post
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }
    }

    public class WebApiModule : WebModuleBase
    {
        private readonly List<(HttpVerbs Verb, string Route, Func<WebApiController> Create, MethodInfo Method)> _routes =
            new List<(HttpVerbs, string, Func<WebApiController>, MethodInfo)>();

        public WebApiModule(string baseRoute) : base(baseRoute)
        {
        }

        public override bool IsFinalHandler => false;

        public WebApiModule WithController<TController>()
            where TController : WebApiController, new()
        {
            foreach (MethodInfo method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (RouteAttribute route in method.GetCustomAttributes(typeof(RouteAttribute), true))
                {
                    _routes.Add((route.Verb, route.Route, () => new TController(), method));
                }
            }
            return this;
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            foreach (var route in _routes)
            {
                if (!string.Equals(route.Route, context.RequestedPath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(route.Verb.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                WebApiController controller = route.Create();
                controller.HttpContext = context;
                context.SetHandled();
                object result;
                try
                {
                    result = route.Method.Invoke(controller, null);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                if (result is Task task) await task.ConfigureAwait(false);
                return;
            }
        }
    }
}
