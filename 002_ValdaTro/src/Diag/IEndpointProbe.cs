using System.Threading;
using System.Threading.Tasks;

namespace ValdaTro.Diag
{
    // Dosiahnutelnost vzdialeneho endpointu (http HEAD, https TLS handshake).
    public interface IEndpointProbe
    {
        Task<bool> IsReachableAsync(string url, CancellationToken ct);
    }
}
