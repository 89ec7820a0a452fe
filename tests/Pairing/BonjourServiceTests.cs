using System.Linq;
using System.Net;
using System.Reflection;
using eZdravieServer;
using Makaretu.Dns;
using Xunit;

namespace Tests.Pairing
{
    public class BonjourServiceTests
    {
        [Fact]
        public void Discovery_AcceptsTalvatixInstanceWithTxtMarkers_IgnoresOneWithout()
        {
            var svc = new BonjourService();
            int changes = 0;
            svc.ServersChanged += (s, e) => changes++;

            // This instance has instance= and version= TXT entries under _https, so the URL uses
            // https and the SRV port.
            Discover(svc, "talvatix-md@fakehost._https._tcp.local", "fakehost.local", 8443, "10.1.2.3", "instance=ambulancia", "version=1.2");
            // Without those TXT entries the instance must be dropped, and no ServersChanged is
            // raised for it.
            Discover(svc, "talvatix-md@legacy._http._tcp.local", "legacy.local", 8080, "10.1.2.4", "path=/");

            var server = Assert.Single(svc.DiscoveredMdServers);
            Assert.Equal("talvatix-md@fakehost", server.Name);
            Assert.Equal("https://10.1.2.3:8443", server.Url);
            Assert.Equal("ambulancia", server.TxtRecords["instance"]);
            Assert.Equal(1, changes);

            // ohlásenie bez SRV a A: doplní ich odpoveď na doplňujúci dotaz
            var mdns = new MulticastService();
            mdns.Start();
            // The service needs a started MulticastService to send the follow-up query on.
            typeof(BonjourService).GetField("_mdns", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(svc, mdns);
            // PTR and TXT only, so the address stays unknown until the answer below.
            Discover(svc, "talvatix-md@late._http._tcp.local", null, 0, null, "instance=late");
            var name = new DomainName("talvatix-md@late._http._tcp.local");
            var answer = new Message();
            answer.Answers.Add(new SRVRecord { Name = name, Target = "late.local", Port = 8080 });
            answer.AdditionalRecords.Add(new ARecord { Name = "late.local", Address = IPAddress.Parse("10.1.2.5") });
            // The SRV arrives in Answers and the A in AdditionalRecords; both have to be used.
            typeof(BonjourService).GetMethod("OnAnswerReceived", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(svc, new object[] { null, new MessageEventArgs { Message = answer } });
            Assert.Equal("http://10.1.2.5:8080", svc.DiscoveredMdServers.Single(s => s.Name == "talvatix-md@late").Url);
            mdns.Dispose();
        }

        // A synthetic mDNS answer, handed to the service as Makaretu's ServiceDiscovery would; nothing goes onto the network.
        private static void Discover(BonjourService svc, string instance, string target, ushort port, string ip, params string[] txt)
        {
            var name = new DomainName(instance);
            var msg = new Message();
            // The PTR is owned by the service type, the parent name such as "_https._tcp.local".
            msg.Answers.Add(new PTRRecord { Name = name.Parent(), DomainName = name });
            if (target != null)
            {
                msg.AdditionalRecords.Add(new SRVRecord { Name = name, Target = target, Port = port });
                msg.AdditionalRecords.Add(new ARecord { Name = target, Address = IPAddress.Parse(ip) });
            }
            msg.AdditionalRecords.Add(new TXTRecord { Name = name, Strings = txt.ToList() });
            typeof(BonjourService).GetMethod("OnServiceInstanceDiscovered", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(svc, new object[] { null, new ServiceInstanceDiscoveryEventArgs { ServiceInstanceName = name, Message = msg } });
        }
    }
}
