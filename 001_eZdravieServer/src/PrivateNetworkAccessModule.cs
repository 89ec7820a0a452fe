using System;
using System.Threading.Tasks;
using EmbedIO;

namespace eZdravieServer
{
    /// <summary>
    /// Private Network Access (Chrome): verejná stránka (napr. Portál pre PZS VšZP) smie volať server na lokálnej
    /// adrese, len ak predbežná požiadavka OPTIONS s hlavičkou "Access-Control-Request-Private-Network: true"
    /// dostane v odpovedi "Access-Control-Allow-Private-Network: true".
    ///
    /// Modul je prvý v reťazci a {@code IsFinalHandler=false}: hlavičku iba pridá, na OPTIONS potom odpovie CORS modul
    /// a ostatné požiadavky idú ďalej bez zmeny.
    /// </summary>
    public class PrivateNetworkAccessModule : WebModuleBase
    {
        public PrivateNetworkAccessModule(string baseRoute) : base(baseRoute)
        { }

        public override bool IsFinalHandler => false;

        /// <summary>
        /// The header is added only when the preflight asks for it. The method match is exact
        /// ("OPTIONS") and the header value is compared case-insensitively. Because the response is
        /// not ended here, this module must stay ahead of the CORS module, which writes the OPTIONS
        /// answer.
        /// </summary>
        protected override Task OnRequestAsync(IHttpContext context)
        {
            if (context.Request.HttpMethod == "OPTIONS" &&
                string.Equals(context.Request.Headers["Access-Control-Request-Private-Network"], "true", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
            return Task.CompletedTask;
        }
    }
}
