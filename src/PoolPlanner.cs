/*
 * Turns a request's pool changes into a checked plan for a device that must report exactly three
 * pool slots. Parse validates each requested slot, Stratum address and login, and stops with a
 * user-facing message at the first bad entry. Build then copies the current pools, applies each
 * destination to its slot, and records a status row per destination plus a count of real changes.
 * Parse must run first, because Build indexes by Slot without checking its range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalleVan.Live
{
    internal sealed class PoolDestination
    {
        public int Slot;
        public string Url;
        public string Login;
    }

    internal sealed class PoolPlan
    {
        public List<Dictionary<string, object>> Before;
        public List<Dictionary<string, object>> After;
        public List<Dictionary<string, object>> Items;
        public int Changed;
    }

    internal static class PoolPlanner
    {
        private static readonly string[] PoolSchemes = { "stratum", "stratum+tcp", "stratum+ssl", "stratum+tls" };
        internal static List<PoolDestination> Parse(IDictionary<string, object> args)
        {
            var result = new List<PoolDestination>();
            foreach (var item in Payload.Array(args, "changes"))
            {
                var entry = item as Dictionary<string, object>;
                int slot;
                var rawSlot = Payload.Value(entry, "slot");
                // The slot may arrive as a number or as text and is converted with invariant
                // culture; it must be 1 to 3 and not already taken, so duplicate slots are
                // rejected.
                if (!int.TryParse(Convert.ToString(rawSlot, CultureInfo.InvariantCulture), out slot) || slot < 1 || slot > 3 || result.Any(p => p.Slot == slot))
                    throw new InvalidOperationException("Selecione cada posição de pool uma única vez, de 1 a 3.");
                var url = Payload.Text(entry, "url").Trim();
                var login = Payload.Text(entry, "login").Trim();
                // A bare host:port gets the stratum+tcp scheme only for validation; the stored Url
                // stays exactly as typed.
                var uri = url.Contains("://") ? url : "stratum+tcp://" + url;
                Uri parsed;
                // Port <= 0 rejects an address without an explicit port, since Uri knows no
                // default port for these schemes; only host and port, with an optional trailing
                // slash, pass.
                if (url.Length == 0 || url.Length > 260 || url.Any(char.IsWhiteSpace) ||
                    !Uri.TryCreate(uri, UriKind.Absolute, out parsed) || !PoolSchemes.Contains(parsed.Scheme) ||
                    parsed.Host.Length == 0 || parsed.Port <= 0 || parsed.UserInfo.Length > 0 ||
                    parsed.Query.Length > 0 || parsed.Fragment.Length > 0 ||
                    (parsed.AbsolutePath != "" && parsed.AbsolutePath != "/"))
                    throw new InvalidOperationException("Informe um endereço Stratum com host e porta para a Pool " + slot + ".");
                // A dot is refused because Build keeps the worker suffix after the dot from the
                // pool already on the device.
                if (login.Length == 0 || login.Length > 200 || login.Contains(".") || login.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
                    throw new InvalidOperationException("Na Pool " + slot + ", informe apenas a carteira ou login, antes do ponto do worker.");
                result.Add(new PoolDestination { Slot = slot, Url = url, Login = login });
            }
            if (result.Count == 0) throw new InvalidOperationException("Escolha ao menos uma posição de pool para trocar.");
            return result;
        }

        internal static PoolPlan Build(List<Dictionary<string, object>> before, IEnumerable<PoolDestination> destinations)
        {
            if (before == null || before.Count != 3) throw new InvalidOperationException("O firmware não retornou três posições de pool verificáveis.");
            // After starts as a fresh url/worker copy of each slot, so replacing entries never
            // alters Before.
            var after = before.Select(pool => Payload.Obj("url", Payload.Text(pool, "url"), "worker", Payload.Text(pool, "worker"))).ToList();
            var plan = new PoolPlan { Before = before, After = after, Items = new List<Dictionary<string, object>>() };
            foreach (var destination in destinations)
            {
                var previous = after[destination.Slot - 1];
                var oldUrl = Payload.Text(previous, "url"); var oldWorker = Payload.Text(previous, "worker");
                string url = oldUrl, worker = oldWorker, state;
                // A slot with no URL on the device is left untouched even when requested.
                if (!string.IsNullOrWhiteSpace(oldUrl))
                {
                    var separator = oldWorker.IndexOf('.');
                    url = destination.Url;
                    // Keeps the old suffix from the first dot: login wallet2 with old worker
                    // wallet1.rig7 becomes wallet2.rig7; without a dot the login is used alone.
                    worker = destination.Login + (separator >= 0 ? oldWorker.Substring(separator) : "");
                    if (url != oldUrl || worker != oldWorker)
                    {
                        after[destination.Slot - 1] = Payload.Obj("url", url, "worker", worker);
                        plan.Changed++;
                        state = "Alterar";
                    }
                    else state = "Já está igual";
                }
                else state = "Posição vazia preservada";
                plan.Items.Add(Payload.Obj("slot", destination.Slot, "oldUrl", oldUrl, "newUrl", url, "oldWorker", oldWorker, "newWorker", worker, "status", state));
            }
            return plan;
        }
    }
}
