/*
 * Knows which local networks this computer is connected to and probes addresses on them.
 * GetNetworks lists the private IPv4 networks of the interfaces that are up, ResolveTargets turns the
 * range typed on the page into a bounded list of addresses inside those networks, IsLocalTarget
 * guards every action aimed at one ASIC, and DiscoverAsync runs a probe over a list of addresses a
 * bounded number at a time. The interfaces are read again on every call, so a cable plugged in or a
 * change of Wi-Fi is seen without restarting the program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RalleVan.Live
{
    internal sealed class LocalDiscovery
    {
        /// <summary>
        /// One scan never probes more addresses than this; a /22 (1022 hosts) still fits.
        /// </summary>
        private const int MaxTargets = 1024;
        /// <summary>
        /// Probes in flight at once. Most addresses of a range never answer and each of those
        /// costs the probe's whole timeout, so this bound sets how long a silent /24 takes.
        /// </summary>
        private const int ProbesInFlight = 64;
        /// <summary>
        /// A network wider than this is offered as the /24 around this computer's address, since
        /// the whole network would be refused for exceeding MaxTargets.
        /// </summary>
        private const int WidestOffered = 22;
        private const string Malformed = "Informe a faixa como 192.168.1.0/24, 192.168.1.10-192.168.1.20, 192.168.1.10-20 ou um único IP.";

        /// <summary>
        /// Address and Mask are host-order numbers, so containment and ranges are plain arithmetic.
        /// </summary>
        private sealed class Network { internal string Name; internal uint Address; internal uint Mask; internal int Prefix; }

        /// <summary>
        /// The networks action. Each entry carries name, address, prefix and range; range is the text
        /// the page sends back to scan that network.
        /// </summary>
        public Dictionary<string, object> GetNetworks() {
            List<Dictionary<string, object>> networks = new List<Dictionary<string, object>>();
            foreach (Network network in Connected())
                networks.Add(Payload.Obj("name", network.Name, "address", Text(network.Address), "prefix", network.Prefix, "range", Offered(network)));
            return Payload.Obj("networks", networks);
        }

        /// <summary>
        /// Accepts CIDR (without the network and broadcast addresses), a dash range whose end may be
        /// the last octet alone, and a single address; an empty range means every network that
        /// GetNetworks offers. The size is checked before any address, so a huge range is refused
        /// without being listed. The messages reach the page as they are, through
        /// LiveSession.Friendly.
        /// </summary>
        public List<string> ResolveTargets(string range) {
            range = (range ?? "").Trim();
            List<Network> networks = Connected();
            List<uint[]> spans = new List<uint[]>();
            if (range.Length > 0) spans.Add(Span(range));
            // Two addresses on one network offer the same range; it is scanned once.
            else foreach (string offered in networks.Select(Offered).Distinct()) spans.Add(Span(offered));
            if (spans.Count == 0) throw new InvalidOperationException("Nenhuma rede local conectada foi encontrada neste computador.");
            long count = spans.Sum(delegate(uint[] span) { return (long)span[1] - span[0] + 1; });
            if (count > MaxTargets) throw new InvalidOperationException(string.Format("A faixa tem {0} endereços; o limite por varredura é {1}.", count, MaxTargets));
            List<string> targets = new List<string>();
            HashSet<uint> seen = new HashSet<uint>();
            foreach (uint[] span in spans) {
                for (long number = span[0]; number <= span[1]; number++) {
                    uint address = (uint)number;
                    if (!Private(address)) throw new InvalidOperationException("Use apenas IPs de redes privadas (10.x, 172.16 a 172.31.x ou 192.168.x).");
                    if (!networks.Any(delegate(Network network) { return Inside(network, address); }))
                        throw new InvalidOperationException("A faixa precisa estar dentro da rede local conectada a este computador.");
                    if (seen.Add(address)) targets.Add(Text(address));
                }
            }
            return targets;
        }

        /// <summary>
        /// Only the canonical dotted form passes, so "010.0.0.1" or "10.1" can't name an address
        /// other than the one the user reads.
        /// </summary>
        public bool IsLocalTarget(string ip) {
            uint address;
            return Parse(ip, out address) && Private(address) && Connected().Any(delegate(Network network) { return Inside(network, address); });
        }

        /// <summary>
        /// The scan's form: discovery is anonymous, a password is only sent later through connect.
        /// </summary>
        public Task DiscoverAsync(List<string> targets, Func<string, string, CancellationToken, Task<Dictionary<string, object>>> probe,
            Action<int, int, Dictionary<string, object>> progress, CancellationToken token) {
            return DiscoverAsync(targets, delegate(string ip, CancellationToken cancel) { return probe(ip, null, cancel); }, progress, token);
        }

        /// <summary>
        /// A fixed set of workers takes the targets in order. progress runs on the worker that
        /// finished a probe, one call at a time so done only grows; the caller posts to its UI
        /// itself. Every worker has ended before this returns or throws, so no progress call comes
        /// late. A cancelled token always ends in OperationCanceledException, even when every
        /// probe swallowed it, because the caller tells a partial scan by that exception.
        /// </summary>
        public async Task DiscoverAsync(List<string> targets, Func<string, CancellationToken, Task<Dictionary<string, object>>> probe,
            Action<int, int, Dictionary<string, object>> progress, CancellationToken token) {
            int next = -1, done = 0, total = targets.Count;
            object order = new object();
            Func<Task> worker = async delegate {
                int index;
                while ((index = Interlocked.Increment(ref next)) < total) {
                    token.ThrowIfCancellationRequested();
                    Dictionary<string, object> result = await probe(targets[index], token).ConfigureAwait(false);
                    lock (order) progress(++done, total, result);
                }
            };
            // Task.Run keeps the probes off the caller's UI thread.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(ProbesInFlight, total)).Select(delegate(int slot) { return Task.Run(worker); })).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// IPv4Mask rather than PrefixLength, which Mono does not implement.
        /// </summary>
        private static List<Network> Connected() {
            List<Network> networks = new List<Network>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses) {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
                    uint address = Number(unicast.Address), mask = Number(unicast.IPv4Mask);
                    if (!Private(address)) continue;
                    int prefix = 0;
                    while (prefix < 32 && (mask & (0x80000000u >> prefix)) != 0) prefix++;
                    networks.Add(new Network { Name = adapter.Name, Address = address, Mask = MaskOf(prefix), Prefix = prefix });
                }
            }
            return networks;
        }

        private static string Offered(Network network) {
            int prefix = network.Prefix < WidestOffered ? 24 : network.Prefix;
            return Text(network.Address & MaskOf(prefix)) + "/" + prefix.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// First and last address of a range text. "10.0.0.5/24" is read as its network. A /31 or
        /// /32 has no network or broadcast address to leave out.
        /// </summary>
        private static uint[] Span(string range) {
            uint first, last;
            int slash = range.IndexOf('/'), dash = range.IndexOf('-');
            if (slash >= 0) {
                int prefix;
                if (!Parse(range.Substring(0, slash).Trim(), out first) ||
                    !int.TryParse(range.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix > 32)
                    throw new InvalidOperationException(Malformed);
                uint mask = MaskOf(prefix);
                first &= mask; last = first | ~mask;
                if (prefix < 31) { first++; last--; }
            } else if (dash >= 0) {
                string start = range.Substring(0, dash).Trim(), end = range.Substring(dash + 1).Trim();
                // "10.77.0.10-20" keeps the first three octets of the start.
                if (end.IndexOf('.') < 0) end = start.Substring(0, start.LastIndexOf('.') + 1) + end;
                if (!Parse(start, out first) || !Parse(end, out last) || last < first) throw new InvalidOperationException(Malformed);
            } else {
                if (!Parse(range, out first)) throw new InvalidOperationException(Malformed);
                last = first;
            }
            return new[] { first, last };
        }

        private static bool Parse(string text, out uint address) {
            IPAddress parsed;
            address = 0;
            if (text == null || !IPAddress.TryParse(text, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || parsed.ToString() != text) return false;
            address = Number(parsed);
            return true;
        }
        private static bool Private(uint address) {
            return (address >> 24) == 10 || (address >> 20) == 0xAC1 || (address >> 16) == 0xC0A8;
        }
        private static bool Inside(Network network, uint address) { return (address & network.Mask) == (network.Address & network.Mask); }
        private static uint MaskOf(int prefix) { return prefix == 0 ? 0u : uint.MaxValue << (32 - prefix); }
        private static uint Number(IPAddress address) {
            return address.GetAddressBytes().Aggregate(0u, delegate(uint current, byte part) { return current * 256u + part; });
        }
        private static string Text(uint address) {
            return string.Join(".", new[] { address >> 24, (address >> 16) & 255, (address >> 8) & 255, address & 255 });
        }
    }
}
