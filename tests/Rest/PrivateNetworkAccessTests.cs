using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using eZdravieServer;
using Xunit;

namespace Tests.Rest
{
    public class PrivateNetworkAccessTests
    {
        [Fact]
        public void PrivateNetworkPreflight_IsAllowed_OtherPreflightsNotMarked()
        {
            // Binding port 0 and releasing it picks a free port. Another process could still take
            // it before the server binds.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Poradie modulov ako v SysTrayApp.CreateWebServer.
            using (var server = new WebServer(new WebServerOptions().WithUrlPrefix("http://127.0.0.1:" + port + "/"))
                .WithModule(new PrivateNetworkAccessModule("/"))
                .WithCors("*", "*", "*"))
            {
                // Not awaited. Disposing the server at the end of the using block stops it.
                _ = server.RunAsync();
                HttpWebResponse Preflight(bool privateNetwork)
                {
                    var request = WebRequest.CreateHttp("http://127.0.0.1:" + port + "/api/vszp/sign");
                    request.Method = "OPTIONS";
                    request.Headers.Add("Origin", "https://portal.example");
                    request.Headers.Add("Access-Control-Request-Method", "POST");
                    if (privateNetwork) request.Headers.Add("Access-Control-Request-Private-Network", "true");
                    using (var response = (HttpWebResponse)request.GetResponse()) return response;
                }

                var pna = Preflight(true);
                Assert.Equal(HttpStatusCode.NoContent, pna.StatusCode);
                Assert.Equal("true", pna.Headers["Access-Control-Allow-Private-Network"]);
                Assert.Equal("*", pna.Headers["Access-Control-Allow-Origin"]);
                // Without Access-Control-Request-Private-Network, the allow header must be absent.
                Assert.Null(Preflight(false).Headers["Access-Control-Allow-Private-Network"]);
            }
        }

        [Fact]
        public void ListenerCheck_AnswersWhileTheThreadPoolIsBusy()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // ako pri štarte: StartServer overuje port na vlákne z poolu, ostatné vlákna poolu sú obsadené
            var busy = new ManualResetEventSlim();
            try
            {
                // 50 tasks occupy pool threads, and the check must still answer within 200 ms.
                // finally releases them.
                for (int i = 0; i < 50; i++) Task.Run(() => busy.Wait());
                Assert.True(SysTrayApp.IsLocalPortListening(port, 200));
                listener.Stop();
                // The same check must also report a closed port.
                Assert.False(SysTrayApp.IsLocalPortListening(port, 200));
            }
            finally { busy.Set(); }
        }
    }
}
