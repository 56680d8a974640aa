/*
 * Drives RemoteDevices with a real VnishClient against the lab ASIC reached over HTTPS, covering
 * the add, refresh, panel and remove round trip, which thread each call finishes on, password
 * refusals, and the host and port rules of Origin. Each test creates its own client and
 * RemoteDevices with no cancellation. The id that AddAsync returns is the key that RefreshAsync,
 * Panel and Remove need, so an add must come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    // ASICs reached over HTTPS: the lab's ASIC at 10.77.0.13 port 8443, behind the lab's
    // certificate, as the page adds, refreshes and removes it.
    public class RemoteTests
    {
        /// <summary>
        /// Used both as the address sent to AddAsync and as the key of this device in the lab's
        /// data.
        /// </summary>
        private const string Host = "10.77.0.13";

        // The password from the lab's live ASIC data.
        private static string Password() { return (string)Lab.Device(Host)["password"]; }

        [Fact]
        public async Task RemoteAsicIsAddedRefreshedAndRemoved()
        {
            using (var api = new VnishClient())
            {
                var remote = new RemoteDevices(api, CancellationToken.None);
                var added = (Dictionary<string, object>)await remote.AddAsync(Payload.Obj("host", Host, "port", "8443", "password", Password()));
                var id = (string)added["id"];
                // The id is the HTTPS origin with a trailing slash, and the device's ip field is
                // host and port without a scheme.
                Assert.Equal("https://10.77.0.13:8443/", id);
                Assert.True((bool)added["autoRefresh"]);
                var device = (Dictionary<string, object>)added["device"];
                Assert.Equal("10.77.0.13:8443", device["ip"]);
                // The identity is a 64-character string, and it stays the same across the refresh
                // below.
                Assert.Equal(64, ((string)device["identity"]).Length);
                Assert.True((double)device["hashrate"] > 0);
                var again = (Dictionary<string, object>)((Dictionary<string, object>)await remote.RefreshAsync(id))["device"];
                Assert.Equal(device["identity"], again["identity"]);
                Assert.Equal(new Uri(id), remote.Panel(id));
                Assert.True((bool)((Dictionary<string, object>)remote.Remove(id))["removed"]);
                // After removal the id is unknown, so a refresh fails with the connect message.
                var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => remote.RefreshAsync(id));
                Assert.Equal("Conecte a ASIC externa para continuar.", gone.Message);
            }
        }

        // Runs what is posted to it on the one thread that drains the queue, as a window's
        // message loop does.
        private sealed class Loop : SynchronizationContext
        {
            /// <summary>
            /// Holds the posted work until the window thread drains it.
            /// </summary>
            internal readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback work, object state) { Queue.Add(() => work(state)); }
        }

        // LiveWindow calls RemoteDevices on its message loop, where its other requests touch the
        // same device map and busy set, so a connect and a refresh must end on that thread.
        [Fact]
        public void RemoteAddAndRefreshEndOnTheWindowThread()
        {
            using (var api = new VnishClient())
            {
                var remote = new RemoteDevices(api, CancellationToken.None);
                var loop = new Loop();
                var ended = new List<int>(); Exception failure = null;
                // ExecuteSynchronously runs the continuation on whichever thread completed the
                // task, so the recorded id shows where each call ended.
                Action<Task> record = call => call.ContinueWith(done => ended.Add(Thread.CurrentThread.ManagedThreadId), TaskContinuationOptions.ExecuteSynchronously);
                // The whole flow is the first queued item, so it starts on the window thread with
                // the loop already installed. CompleteAdding in finally ends the drain, and
                // without it Join would never return.
                loop.Queue.Add(async delegate {
                    try {
                        var add = remote.AddAsync(Payload.Obj("host", Host, "port", "8443", "password", Password()));
                        record(add);
                        var refresh = remote.RefreshAsync((string)((Dictionary<string, object>)await add)["id"]);
                        record(refresh);
                        await refresh;
                    }
                    catch (Exception error) { failure = error; }
                    finally { loop.Queue.CompleteAdding(); }
                });
                var window = new Thread(delegate() {
                    // With the loop installed as the current context, each await inside queued
                    // work posts its continuation back to this same thread.
                    SynchronizationContext.SetSynchronizationContext(loop);
                    foreach (Action work in loop.Queue.GetConsumingEnumerable()) work();
                });
                window.Start();
                window.Join();
                Assert.Null(failure);
                // Both the add and the refresh must have completed on the window thread.
                Assert.Equal(new[] { window.ManagedThreadId, window.ManagedThreadId }, ended);
            }
        }

        [Fact]
        public async Task RemoteAddRefusesAMissingOrWrongPassword()
        {
            using (var api = new VnishClient())
            {
                var remote = new RemoteDevices(api, CancellationToken.None);
                var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => remote.AddAsync(Payload.Obj("host", Host, "port", "8443", "password", "")));
                Assert.Equal("Informe a senha VNISH da ASIC externa.", missing.Message);
                // A wrong password raises UnauthorizedAccessException instead of the message used
                // for a missing one.
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => remote.AddAsync(Payload.Obj("host", Host, "port", "8443", "password", Password() + "x")));
                // Neither failed add registered the id, so Panel refuses it.
                Assert.Throws<InvalidOperationException>(() => remote.Panel("https://10.77.0.13:8443/"));
            }
        }

        [Fact]
        public void OriginRefusesWhatIsNotAnExternalHttpsAddress()
        {
            const string port = "Informe um IP fixo ou domínio e uma porta HTTPS válida.", url = "Informe apenas o IP ou domínio, sem URL ou faixa de rede.";
            const string local = "Informe o endereço externo ou da VPN da ASIC.", name = "Informe um IPv4 fixo ou o domínio do certificado HTTPS.";
            // The cases cover an empty host or a port that is zero, signed or above 65535, then a
            // scheme, a network range, an IPv6 literal or an underscore, then an incomplete IPv4,
            // then loopback, zero-network, link-local and multicast addresses, and finally
            // localhost names and a trailing dot.
            var cases = new[] {
                ("", "443", port), (Host, "0", port), (Host, "+443", port), (Host, "65536", port),
                ("https://10.77.0.13", "443", url), ("10.77.0.0/24", "443", url), ("::1", "443", url), ("asic_1.example", "443", url),
                ("10.1", "443", "Informe um IPv4 fixo válido."),
                ("127.0.0.1", "443", local), ("0.1.2.3", "443", local), ("169.254.1.1", "443", local), ("224.0.0.1", "443", local),
                ("localhost", "443", name), ("asic.localhost", "443", name), ("asic.example.", "443", name)
            };
            foreach (var (host, text, message) in cases)
                Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => RemoteDevices.Origin(host, text)).Message);
            // The host is trimmed and port 8443 stays in the Uri, while the default port 443 is
            // left out of it.
            Assert.Equal(new Uri("https://asic.example:8443/"), RemoteDevices.Origin(" asic.example ", "8443"));
            Assert.Equal(new Uri("https://10.8.0.5/"), RemoteDevices.Origin("10.8.0.5", "443"));
        }
    }
}
