/*
 * Tracks up to 16 remote miners per session, keyed by a validated HTTPS origin. Origin turns the
 * raw host and port into that origin. AddAsync signs in through the VnishClient and records the
 * device, RefreshAsync signs in again with the stored password, and Panel returns the origin for
 * the browser window. A device must be added before RefreshAsync, Panel or Remove can find it. The
 * busy set allows one read per address at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace RalleVan.Live
{
    internal sealed class RemoteDevices
    {
        private sealed class KnownDevice
        {
            /// <summary>
            /// Password is set only when the firmware returned an identity, so a null here makes
            /// RefreshAsync refuse the device.
            /// </summary>
            internal Uri Origin; internal string Identity; internal string Password;
        }

        private readonly VnishClient api;
        private readonly CancellationToken token;
        /// <summary>
        /// Keyed by the origin's AbsoluteUri, compared without regard to case, and never holds more
        /// than 16 entries.
        /// </summary>
        private readonly Dictionary<string, KnownDevice> known = new Dictionary<string, KnownDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids with a connect or refresh in flight. Each is added before the await and removed in
        /// finally, so a second request for the same id fails instead of overlapping.
        /// </summary>
        private readonly HashSet<string> busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal RemoteDevices(VnishClient api, CancellationToken token)
        {
            this.api = api;
            this.token = token;
        }

        internal static Uri Origin(string rawHost, string rawPort)
        {
            string value = (rawHost ?? "").Trim();
            // NumberStyles.None accepts digits only, so "+443" or " 443" fail the port check.
            int port; if (value.Length == 0 || value.Length > 253 ||
                !int.TryParse(rawPort, NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
                port < 1 || port > 65535)
            {
                throw new InvalidOperationException("Informe um IP fixo ou domínio e uma porta HTTPS válida.");
            }
            foreach (char c in value)
            {
                // Only letters, digits, dots and hyphens pass, which rules out schemes, paths,
                // ports, range slashes and IPv6 colons.
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '.' && c != '-') {
                    throw new InvalidOperationException("Informe apenas o IP ou domínio, sem URL ou faixa de rede.");
                }
            }
            IPAddress address;
            if (IPAddress.TryParse(value, out address))
            {
                // Requiring the canonical text rejects shorthand that TryParse accepts, such as
                // "10.1", which parses to 10.0.0.1.
                if (address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != value) {
                    throw new InvalidOperationException("Informe um IPv4 fixo válido.");
                }
                byte[] bytes = address.GetAddressBytes();
                // Rejects a first octet of 0, loopback 127, 224 and above, and link-local 169.254.
                // Private ranges such as 10.x still pass.
                if (bytes[0] == 0 || bytes[0] == 127 || bytes[0] >= 224 || (bytes[0] == 169 && bytes[1] == 254)) {
                    throw new InvalidOperationException("Informe o endereço externo ou da VPN da ASIC.");
                }
            }
            else if (Uri.CheckHostName(value) != UriHostNameType.Dns || !value.Contains(".") || value.EndsWith(".", StringComparison.Ordinal) || value.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Informe um IPv4 fixo ou o domínio do certificado HTTPS.");
            }
            return new UriBuilder(Uri.UriSchemeHttps, value, port, "/").Uri;
        }

        internal async Task<object> AddAsync(Dictionary<string, object> args)
        {
            Uri origin = Origin(Payload.Text(args, "host"), Payload.Text(args, "port"));
            // The id is the normalized origin text, so the same host and port entered twice map to
            // one entry.
            string id = origin.AbsoluteUri;
            string secret = Payload.Text(args, "password");
            if (secret.Length == 0 || secret.Length > 256) {
                throw new InvalidOperationException("Informe a senha VNISH da ASIC externa.");
            }
            // Reconnecting an address that is already tracked is allowed even when 16 are held.
            // New addresses still connecting count too, so two overlapping connects can't pass 16.
            if (!known.ContainsKey(id) && known.Count + busy.Count(pending => !known.ContainsKey(pending)) >= 16) {
                throw new InvalidOperationException("O Toolkit acompanha até 16 conexões externas por sessão.");
            }
            if (!busy.Add(id)) {
                throw new InvalidOperationException("Aguarde a leitura atual desse endereço.");
            }
            try
            {
                KnownDevice previous;
                known.TryGetValue(id, out previous);
                // Passes the identity stored by an earlier connect to this id, or null on the
                // first connect. The await resumes on the caller's thread, because known and busy
                // are plain collections that the window's other requests touch there.
                Dictionary<string, object> device = await api.ConnectRemoteAsync(origin, secret, token, previous == null ? null : previous.Identity);
                string identity = Payload.Text(device, "identity");
                // The password is kept only when an identity came back, and autoRefresh below
                // reports the same condition.
                known[id] = new KnownDevice { Origin = origin, Identity = identity, Password = identity.Length > 0 ? secret : null };
                return Payload.Obj("id", id, "host", origin.Host, "port", origin.Port, "device", device, "autoRefresh", identity.Length > 0);
            }
            finally { busy.Remove(id); }
        }

        internal async Task<object> RefreshAsync(string id)
        {
            KnownDevice device = Find(id);
            if (string.IsNullOrEmpty(device.Password)) {
                throw new InvalidOperationException("Informe a senha novamente para consultar este equipamento.");
            }
            if (!busy.Add(id)) {
                throw new InvalidOperationException("Aguarde a leitura atual desse endereço.");
            }
            try
            {
                try
                {
                    Dictionary<string, object> detail = await api.ConnectRemoteAsync(device.Origin, device.Password, token, device.Identity);
                    return Payload.Obj("id", id, "device", detail);
                }
                catch (UnauthorizedAccessException)
                {
                    // An authentication failure drops the entry, so later calls ask for a new
                    // connect instead of reusing the stored password.
                    known.Remove(id);
                    throw;
                }
            }
            finally { busy.Remove(id); }
        }

        internal object Remove(string id)
        {
            // Refused while this id is being read. The result tells whether an entry existed.
            if (busy.Contains(id)) {
                throw new InvalidOperationException("Aguarde a leitura atual desse endereço.");
            }
            return Payload.Obj("removed", known.Remove(id));
        }

        internal Uri Panel(string id)
        {
            return Find(id).Origin;
        }

        private KnownDevice Find(string id)
        {
            KnownDevice device;
            if (!known.TryGetValue(id, out device)) {
                throw new InvalidOperationException("Conecte a ASIC externa para continuar.");
            }
            return device;
        }
    }
}
