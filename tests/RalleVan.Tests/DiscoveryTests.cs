using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    // Scans of the lab network (lab0 = 10.77.0.1/24, ASIC stand-ins at 10.77.0.11 and .12).
    public class DiscoveryTests
    {
        private readonly ConcurrentQueue<Dictionary<string, object>> events = new ConcurrentQueue<Dictionary<string, object>>();

        private LiveSession Session(VnishClient api)
        {
            return new LiveSession(new LocalDiscovery(), api, CancellationToken.None, events.Enqueue, delegate { return false; }, delegate { });
        }

        // Run off xunit's SynchronizationContext: with no context ScanAsync publishes from the
        // probing threads, so every event has arrived when the scan returns.
        private static Task<object> Run(LiveSession session, string action, string range)
        {
            return Task.Run(() => session.RunAsync(action, new Dictionary<string, object> { { "range", range } }));
        }

        private static List<string> Ips(object reply)
        {
            return ((IEnumerable<Dictionary<string, object>>)((Dictionary<string, object>)reply)["devices"]).Select(d => (string)d["ip"]).ToList();
        }

        [Fact]
        public void RangesResolveInsideTheConnectedNetworkAndTheRestIsRefused()
        {
            var lan = new LocalDiscovery();
            var networks = (List<Dictionary<string, object>>)lan.GetNetworks()["networks"];
            var lab = networks.Single(n => (string)n["name"] == "lab0");
            Assert.Equal("10.77.0.1", lab["address"]);
            Assert.Equal(24, lab["prefix"]);
            Assert.Equal("10.77.0.0/24", lab["range"]);

            var cidr = lan.ResolveTargets("10.77.0.0/24");
            Assert.Equal(254, cidr.Count);
            Assert.Equal("10.77.0.1", cidr.First());
            Assert.Equal("10.77.0.254", cidr.Last());
            Assert.Equal(cidr, lan.ResolveTargets(""));
            var dash = lan.ResolveTargets("10.77.0.10-10.77.0.20");
            Assert.Equal(11, dash.Count);
            Assert.Equal(dash, lan.ResolveTargets(" 10.77.0.10-20 "));
            Assert.Equal(new[] { "10.77.0.11" }, lan.ResolveTargets("10.77.0.11"));

            Func<string, string> refusal = range => Assert.Throws<InvalidOperationException>(() => lan.ResolveTargets(range)).Message;
            Assert.Contains("privadas", refusal("8.8.8.8"));
            Assert.Contains("conectada", refusal("192.168.200.1"));
            Assert.Contains("conectada", refusal("10.77.0.250-10.77.1.5"));
            Assert.Contains("1024", refusal("10.77.0.0/16"));
            foreach (var malformed in new[] { "10.77.0.300", "10.77.0.020", "10.77.0.20-10", "10.77.0.0/33", "10.77.0.0/-1", "lab0" })
                Assert.Contains("Informe a faixa", refusal(malformed));

            Assert.True(lan.IsLocalTarget("10.77.0.12"));
            Assert.False(lan.IsLocalTarget("10.77.00.12"));
            Assert.False(lan.IsLocalTarget("10.78.0.12"));
            Assert.False(lan.IsLocalTarget("8.8.8.8"));
        }

        [Fact]
        public async Task ScanFindsTheLabAsicsWhileProgressMoves()
        {
            using (var api = new VnishClient())
            {
                var reply = (Dictionary<string, object>)await Run(Session(api), "scan", "10.77.0.1-20");
                Assert.Equal(new[] { "10.77.0.11", "10.77.0.12" }, Ips(reply));
                Assert.Equal(20, reply["scanned"]);
                Assert.Equal(false, reply["canceled"]);
                var progress = events.ToList();
                Assert.All(progress, e => Assert.Equal("scan-progress", e["event"]));
                Assert.Equal(new[] { "10.77.0.11", "10.77.0.12" }, progress.Where(e => e["device"] != null)
                    .Select(e => (string)((Dictionary<string, object>)e["device"])["ip"]).OrderBy(ip => ip));
                var done = progress.Select(e => (int)e["done"]).ToList();
                Assert.Equal(done.OrderBy(n => n), done);
                Assert.Contains(5, done);
                Assert.Equal(20, done.Last());
                Assert.All(progress, e => Assert.Equal(20, e["total"]));
            }
        }

        [Fact]
        public async Task CancelScanEndsTheScanWithPartialResults()
        {
            using (var api = new VnishClient())
            {
                var session = Session(api);
                var scan = Run(session, "scan", "10.77.0.0/24");
                // The first event comes once a few addresses answered; most of the /24 is silent
                // and still waiting for its probe's timeout.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (events.IsEmpty && watch.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(20);
                Assert.False(events.IsEmpty);
                var cancel = (Dictionary<string, object>)await Run(session, "cancelScan", null);
                Assert.Equal(true, cancel["canceled"]);
                var reply = (Dictionary<string, object>)await scan;
                Assert.Equal(true, reply["canceled"]);
                Assert.InRange((int)reply["scanned"], 1, 253);
                // Whatever was found before the cancel is in the reply.
                var found = events.Where(e => e["device"] != null).Select(e => (string)((Dictionary<string, object>)e["device"])["ip"]);
                Assert.Subset(new HashSet<string>(Ips(reply)), new HashSet<string>(found));
                // A cancelled scan leaves the session free for the next one.
                Assert.Equal(false, ((Dictionary<string, object>)await Run(session, "cancelScan", null))["canceled"]);
            }
        }
    }
}
