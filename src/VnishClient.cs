/*
 * Talks JSON over HTTP to a mining machine's panel API under api/v1 and turns the loosely typed
 * replies into flat dictionaries for the UI. Each public entry point builds a Session for a
 * private IPv4 or an HTTPS origin. It then reads the info endpoint to check the firmware, model
 * and hashed identity, unlocks with the password when it needs to, and finally reads or writes.
 * Every request passes through RequestAsync, which adds the auth headers and cookies, applies a
 * per-call timeout and maps failures to a small set of exception types. ReadJsonAsync caps and
 * strictly decodes the response bodies. Pool writes compare against an earlier preview, post the
 * whole raw pool list, then read it back to confirm the change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalleVan.Live {
    /// <summary>
    /// Shares one HttpClient across all sessions. Dispose only disposes that client.
    /// </summary>
    internal sealed class VnishClient : IDisposable {
        /// <summary>
        /// Equals 2,097,152 bytes. It caps both the streamed response size and the serializer's
        /// MaxJsonLength.
        /// </summary>
        private const int MaxResponseBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Timeouts in milliseconds, passed to CancelAfter. Discovery probes and reads made without
        /// a password use the shorter value; authenticated reads and all writes use PanelTimeout.
        /// </summary>
        private const int DiscoveryTimeout = 1500;
        private const int PanelTimeout = 6500;

        /// <summary>
        /// No BOM, and throwOnInvalidBytes is set. Malformed UTF-8 therefore throws an
        /// ArgumentException-derived error, which ReadJsonAsync turns into InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches digits, a dot and digits anywhere in the text. For example "1.2.6" passes and
        /// "beta" fails.
        /// </summary>
        private static readonly Regex FirmwareVersion = new Regex(@"\d+\.\d+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Strict model pattern used by IsVnish. An optional brand word with a separator is
        /// followed by one of s, t, l or z plus a digit (e.g. "S19j"), or by u plus digits and at
        /// least one more alphanumeric. An optional suffix may follow after a separator.
        /// </summary>
        private static readonly Regex MinerModel = new Regex(
            @"^(?:antminer[\s_-]+)?(?:[stlz][0-9][a-z0-9]*|u[0-9]+[a-z0-9]+)(?:[\s_+.-][\w\s+.-]*)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Looser pattern used for display and model matching. The brand separator is optional, a
        /// separator may split a u-model, and the suffix may contain parentheses, so "S19j Pro
        /// (110T)" matches.
        /// </summary>
        private static readonly Regex ReadableModel = new Regex(
            @"^(?:antminer[\s_-]*)?(?:[stlz][0-9][a-z0-9]*|u[0-9]+[\s_-]*[a-z0-9]+)" +
            @"(?:[\s_+.-][\w\s()+.-]*)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Canonical hashrate units. HashrateUnit matches reported text against these ignoring case
        /// and returns the spelling listed here.
        /// </summary>
        private static readonly string[] Units = {
            "H/s", "kH/s", "MH/s", "GH/s", "TH/s", "PH/s", "EH/s", "Sol/s", "kSol/s", "MSol/s", "GSol/s" };
        /// <summary>
        /// Fan or board statuses that block a hash-stall action in CheckRuleReading. They are
        /// compared ignoring case after Trim.
        /// </summary>
        private static readonly HashSet<string> RuleFaultStates = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "lost", "failed", "failure", "fault", "error", "offline", "dead", "missing", "falha", "erro" };

        /// <summary>
        /// Per-connection state. Token comes from UnlockAsync. LegacyHeader is set by ReadAsync
        /// after a 401/403 so the token is sent without the Bearer prefix. Cookies are collected by
        /// hand from Set-Cookie because the handler has UseCookies off.
        /// </summary>
        private sealed class Session {
            internal readonly string Ip;
            internal readonly Uri Origin;
            internal string Token;
            internal bool LegacyHeader;
            internal readonly CookieContainer Cookies = new CookieContainer();

            /// <summary>
            /// Only reached through CreateSession, which has already checked that ip is a private
            /// dotted IPv4.
            /// </summary>
            internal Session(string ip) {
                Ip = ip;
                Origin = new Uri("http://" + ip + "/");
            }

            /// <summary>
            /// Authority keeps any non-default port, so devices reached remotely are reported under
            /// host:port.
            /// </summary>
            internal Session(Uri origin) {
                Ip = origin.Authority;
                Origin = origin;
            }
        }

        /// <summary>
        /// Timeout is infinite at this level because RequestAsync gives each request its own linked
        /// cancellation with a deadline.
        /// </summary>
        private readonly HttpClient http;

        /// <summary>
        /// Default handler settings. Proxies and redirects are off, so a 3xx becomes an IOException
        /// in RequestAsync. Cookies are handled by hand per Session, and HTTPS origins are limited
        /// to TLS 1.2.
        /// </summary>
        internal VnishClient() : this(new HttpClientHandler {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            SslProtocols = SslProtocols.Tls12
        }) { }

        /// <summary>
        /// HttpClient takes ownership of the given handler, so disposing this client disposes the
        /// handler too.
        /// </summary>
        internal VnishClient(HttpMessageHandler handler) {
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Discovery probe for one address. It returns null when the address is unreachable or is
        /// not the expected firmware and model. The password is optional. An auth failure still
        /// yields a device dictionary, with authRequired set and no telemetry.
        /// </summary>
        internal async Task<Dictionary<string, object>> InspectAsync(
                string ip, string password, CancellationToken token) {
            Session session = CreateSession(ip);
            Dictionary<string, object> info;
            try {
                // Passing includeMetrics true asks the model endpoint to fill in any missing unit,
                // algorithm or platform.
                info = await ReadDiscoveryInfoAsync(session, DiscoveryTimeout, token, true)
                    .ConfigureAwait(false);
            } catch (Exception error) {
                // Panel errors (I/O, bad data, timeout, unauthorized) mean "not a usable device".
                // Cancellation and argument errors still propagate.
                if (!IsPanelError(error)) { throw; }
                return null;
            }
            if (info == null) { return null; }
            bool authRequired = false;
            Dictionary<string, object> details = null;
            try {
                if (!string.IsNullOrEmpty(password)) {
                    await UnlockAsync(session, password, token).ConfigureAwait(false);
                }
                // Without a password the summary read is a quick probe on the short timeout. With
                // one it gets the full panel timeout.
                details = await ReadAsync(
                    session,
                    "summary",
                    string.IsNullOrEmpty(password) ? DiscoveryTimeout : PanelTimeout,
                    token).ConfigureAwait(false);
            } catch (UnauthorizedAccessException) {
                authRequired = true;
            } catch (Exception error) {
                if (!IsPanelError(error)) { throw; }
            }
            // When the summary read failed, details is null and Unwrap returns null.
            // ReadFailureDetailsAsync then does nothing, and Device reports a fallback status
            // text.
            Dictionary<string, object> summary = Unwrap(details, "miner", "summary");
            // May add the description and failure code into summary in place before Device
            // reads them.
            await ReadFailureDetailsAsync(session, summary, token).ConfigureAwait(false);
            return Device(session.Ip, info, summary, authRequired);
        }

        internal Task<Dictionary<string, object>> ConnectAsync(
                string ip, string password, CancellationToken token,
                string expectedIdentity) {
            return ConnectSessionAsync(CreateSession(ip), password, token, expectedIdentity);
        }

        internal Task<Dictionary<string, object>> ConnectRemoteAsync(
                Uri origin, string password, CancellationToken token,
                string expectedIdentity) {
            if (origin == null || origin.Scheme != Uri.UriSchemeHttps ||
                    origin.AbsolutePath != "/" || origin.UserInfo.Length > 0) {
                throw new ArgumentException("A conexão externa requer HTTPS.");
            }
            return ConnectSessionAsync(new Session(origin), password, token, expectedIdentity);
        }

        /// <summary>
        /// Unlike InspectAsync, failures to verify the info, to unlock or to authenticate the
        /// summary propagate here. Only non-auth panel errors on the summary are tolerated, which
        /// yields a device without telemetry.
        /// </summary>
        private async Task<Dictionary<string, object>> ConnectSessionAsync(
                Session session, string password, CancellationToken token,
                string expectedIdentity) {
            Dictionary<string, object> info = await ReadVerifiedInfoAsync(session,
                expectedIdentity, token, false, true).ConfigureAwait(false);
            await UnlockAsync(session, password, token).ConfigureAwait(false);
            Dictionary<string, object> details = null;
            try {
                details = await ReadAsync(session, "summary", PanelTimeout, token)
                    .ConfigureAwait(false);
            } catch (Exception error) {
                // UnauthorizedAccessException is an IsPanelError type, so it is rethrown
                // explicitly to keep an auth failure from looking like missing telemetry.
                if (error is UnauthorizedAccessException || !IsPanelError(error)) { throw; }
            }
            Dictionary<string, object> summary = Unwrap(details, "miner", "summary");
            await ReadFailureDetailsAsync(session, summary, token).ConfigureAwait(false);
            return Device(session.Ip, info, summary, false);
        }

        /// <summary>
        /// Fills in a missing failure description or code from the status endpoint. This runs only
        /// when the summary's state is "failure" and at least one of the two is absent. Lookup
        /// errors are swallowed, and only the missing fields are written.
        /// </summary>
        private async Task ReadFailureDetailsAsync(
                Session session, Dictionary<string, object> summary,
                CancellationToken token) {
            Dictionary<string, object> miner = Map(Value(summary, "miner"));
            // A new empty map stands in when miner_status is missing, so the writes below have a
            // target.
            Dictionary<string, object> minerStatus = Map(Value(miner, "miner_status")) ??
                new Dictionary<string, object>();
            if (!string.Equals(MinerState(miner, minerStatus), "failure", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            bool missingDescription = string.IsNullOrWhiteSpace(Text(minerStatus, "description"));
            bool missingCode = Number(Value(minerStatus, "failure_code")) == null;
            if (!missingDescription && !missingCode) { return; }
            Dictionary<string, object> detailed;
            try {
                Dictionary<string, object> status = await RequestAsync(
                        session, "status", null, DiscoveryTimeout, token).ConfigureAwait(false);
                detailed = Unwrap(status, "miner_state", "status");
            } catch (Exception error) {
                if (!IsPanelError(error)) { throw; }
                return;
            }
            // The status endpoint's data is used only when it also reports failure, so details
            // from a different state are never mixed in.
            if (!string.Equals(Text(detailed, "miner_state"), "failure",
                    StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            string description = Text(detailed, "description").Trim();
            double? code = Number(Value(detailed, "failure_code"));
            if (missingDescription && description.Length > 0) {
                minerStatus["description"] = description;
            }
            if (missingCode && code.HasValue) { minerStatus["failure_code"] = code; }
            // Reattaches minerStatus because it may be the new map created above. Device then
            // finds it under miner.miner_status. When miner itself is null the method has already
            // returned, because the state would be empty.
            miner["miner_status"] = minerStatus;
        }

        /// <summary>
        /// Reads the active tuning profile. It first tries perf-summary without unlocking. On
        /// 401/403 it unlocks and retries, but only when both a password and an expected identity
        /// are given; otherwise the auth error propagates.
        /// </summary>
        internal async Task<Dictionary<string, object>> ReadGuideProfileAsync(
                string ip, string password,
                CancellationToken token, string expectedIdentity) {
            Session session = CreateSession(ip);
            await ReadVerifiedInfoAsync(session, expectedIdentity, token).ConfigureAwait(false);
            Dictionary<string, object> current = null;
            try {
                try {
                    current = await ReadAsync(session, "perf-summary",
                            PanelTimeout, token).ConfigureAwait(false);
                } catch (UnauthorizedAccessException) {
                    if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(expectedIdentity)) {
                        throw;
                    }
                }
                if (current == null) {
                    await UnlockAsync(session, password, token).ConfigureAwait(false);
                    current = await ReadAsync(session, "perf-summary",
                            PanelTimeout, token).ConfigureAwait(false);
                }
            } catch (NotSupportedException) {
                return Payload.Obj(
                    "ip", ip,
                    "profileSupported", false,
                    "observedAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            // Takes the current_preset object at the top level, or under perf_summary or data.
            Dictionary<string, object> profile = Map(Value(
                Unwrap(current, "current_preset", "perf_summary"), "current_preset"));
            // Prefers the "pretty" label and falls back to "name". Both blank gives a null
            // activeProfile.
            string activeProfile = Text(profile, "pretty").Trim();
            if (activeProfile.Length == 0) { activeProfile = Text(profile, "name").Trim(); }
            // Only the values "tuned" and "untuned" are passed through. Any other status becomes
            // null.
            string calibration = Text(profile, "status");
            return new Dictionary<string, object> {
                { "ip", ip },
                { "profileSupported", true },
                { "activeProfile", activeProfile.Length == 0 ? null : activeProfile },
                { "profileCalibration", calibration == "tuned" || calibration == "untuned" ? calibration : null },
                { "observedAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Needs a password, since AuthorizedSessionAsync throws before any traffic without one.
        /// The result is always three public slots.
        /// </summary>
        internal async Task<List<Dictionary<string, object>>> ReadPoolsAsync(
                string ip, string password, CancellationToken token,
                string expectedIdentity = null) {
            Session session = await AuthorizedSessionAsync(ip, password, token, expectedIdentity)
                .ConfigureAwait(false);
            return PublicPools(await ReadRawPoolsAsync(session, token).ConfigureAwait(false));
        }

        /// <summary>
        /// expected is a device dictionary produced earlier by Device. When it carries an identity,
        /// ReadVerifiedInfoAsync compares the hashed identity. Otherwise the model code and board
        /// must still match what the device reports now.
        /// </summary>
        internal async Task<Dictionary<string, object>> ReadPoolInfoAsync(
                string ip, string password, Dictionary<string, object> expected,
                CancellationToken token) {
            Session session = CreateSession(ip);
            string expectedIdentity = Text(expected, "identity");
            Dictionary<string, object> current = await ReadVerifiedInfoAsync(session,
                expectedIdentity, token).ConfigureAwait(false);
            string modelCode = Text(expected, "modelCode");
            string currentModel = ModelCode(current);
            // Without a stored model code, the stored display model is compared with ModelName of
            // the current info instead.
            if (modelCode.Length == 0) {
                modelCode = Text(expected, "model");
                currentModel = ModelName(current);
            }
            string board = Text(expected, "board");
            if (expectedIdentity.Length == 0 && (
                (modelCode.Length > 0 && modelCode != currentModel) ||
                (board.Length > 0 && board != Text(current, "platform").Trim().ToUpperInvariant()))) {
                throw new InvalidOperationException("A identificação da ASIC mudou. Procure as máquinas novamente.");
            }
            await UnlockAsync(session, password, token).ConfigureAwait(false);
            List<Dictionary<string, object>> pools = PublicPools(
                await ReadRawPoolsAsync(session, token).ConfigureAwait(false));
            Dictionary<string, object> summary = null;
            try {
                summary = await ReadAsync(session, "summary", PanelTimeout, token)
                    .ConfigureAwait(false);
            } catch (Exception error) {
                if (!IsPanelError(error)) { throw; }
            }
            // A failed summary leaves summary null and produces an empty stats list.
            // allowUnclassified also keeps reports that have no pool_type, up to 24 of them, for
            // the fallback match below.
            List<Dictionary<string, object>> poolStats = PoolStats(Map(Value(
                Unwrap(summary, "miner", "summary"), "miner")), true);
            List<Dictionary<string, object>> enriched = new List<Dictionary<string, object>>();
            // Numbers slots 1 to 3 on the returned public pools. Each configured slot is then
            // paired with exactly one stats report, and any slot that cannot be paired without
            // ambiguity gets no stats.
            for (int index = 0; index < pools.Count; index++) {
                Dictionary<string, object> slot = pools[index];
                slot["slot"] = index + 1;
                if (Text(slot, "url").Length == 0) { continue; }
                // The count includes the slot itself, so 1 means no other slot points at the same
                // endpoint and worker. A hidden URL placeholder fails ValidPoolUrl, which gives a
                // count of 0 and skips the slot.
                if (pools.Count(other => SamePoolReport(slot, other)) != 1) { continue; }
                // Matches on scheme, host, port and worker. Take(2) is enough to tell a unique
                // match from an ambiguous one.
                List<Dictionary<string, object>> matches = poolStats.Where(report =>
                        !IsUnclassifiedPool(report) && SamePoolReport(slot, report)).Take(2).ToList();
                // Falls back to untyped reports only when a worker is set, and then requires the
                // URL and worker text to be exactly equal.
                if (matches.Count == 0 && Text(slot, "worker").Length > 0) {
                    matches = poolStats.Where(report => IsUnclassifiedPool(report) &&
                        SameSlot(slot, report)).Take(2).ToList();
                }
                if (matches.Count != 1) { continue; }
                Dictionary<string, object> match = matches[0];
                // The internal marker is removed so it never reaches the caller. The report is
                // tagged with the slot it was paired with.
                match.Remove("unclassified");
                match["slot"] = index + 1;
                enriched.Add(match);
            }
            return Payload.Obj(
                "ip", ip,
                "pools", pools,
                "poolStats", enriched,
                "observedAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Rewrites pool URLs and workers. It checks both lists, authorizes with the strict write
        /// check, and rereads the raw pools and compares them to the preview the caller saw. It
        /// edits only the changed fields in the raw slot dictionaries, posts the full list, then
        /// rereads to confirm both the result and the stored passwords.
        /// </summary>
        internal async Task<List<Dictionary<string, object>>> WritePoolsAsync(
                string ip, string password,
                IList<Dictionary<string, object>> expected,
                IList<Dictionary<string, object>> replacement,
                CancellationToken token, string expectedIdentity = null) {
            ValidateSlots(expected);
            ValidateSlots(replacement);
            Session session = await AuthorizedSessionAsync(ip, password, token,
                expectedIdentity, true).ConfigureAwait(false);
            List<Dictionary<string, object>> current = await ReadRawPoolsAsync(session, token)
                .ConfigureAwait(false);
            List<Dictionary<string, object>> visible = PublicPools(current);
            // Optimistic concurrency check. If the device's public view differs from the preview,
            // nothing is written.
            if (!SamePools(visible, expected)) {
                throw new InvalidOperationException("As pools mudaram desde a leitura. Gere outra prévia.");
            }
            bool changed = false;
            // Both lists hold exactly three entries here: PublicPools pads visible, and
            // ValidateSlots has checked replacement.
            for (int index = 0; index < 3; index++) {
                if (SameSlot(visible[index], replacement[index])) { continue; }
                string beforeUrl = Text(visible[index], "url");
                // Padded slots that are missing from the raw list, and configured slots without a
                // URL, cannot be filled in this way. Only existing entries are edited.
                if (index >= current.Count || string.IsNullOrWhiteSpace(beforeUrl)) {
                    throw new InvalidOperationException("A posição " + (index + 1) + " está vazia e não pode ser preenchida por esta operação.");
                }
                string afterUrl = Text(replacement[index], "url");
                string worker = Text(replacement[index], "worker");
                // A slot shown with the hidden-URL placeholder can only be left unchanged, because
                // the placeholder contains spaces and fails ValidPoolUrl.
                if (!ValidPoolUrl(afterUrl) || !ValidWorker(worker)) {
                    throw new InvalidOperationException("A URL Stratum ou o worker da posição " + (index + 1) + " é inválido.");
                }
                // Edits the raw dictionaries in place, so their other fields (such as pass and
                // pool_type) are posted back as read. The worker is stored under the raw key
                // "user".
                if (afterUrl != beforeUrl) { current[index]["url"] = afterUrl; }
                if (worker != Text(visible[index], "worker")) { current[index]["user"] = worker; }
                changed = true;
            }
            // With nothing changed, the device is not written and the just-read public view is
            // returned.
            if (!changed) { return visible; }
            // Every configured slot goes back in the post, including unchanged ones, so each must
            // expose a readable pass value. For example a pass of "***" refuses the whole write.
            if (current.Any(slot => !CanPreserveConfiguredPoolPassword(slot))) {
                throw new InvalidOperationException(
                    "A API não informou a senha de uma pool configurada. Use o painel VNISH para preservar a credencial ao alterar as pools.");
            }
            // Serializes to {"miner":{"pools":[...]}} with the edited raw slots.
            var body = new { miner = new { pools = current } };
            try {
                Dictionary<string, object> response = await RequestAsync(
                    session, "settings", body, PanelTimeout, token, false).ConfigureAwait(false);
                List<Dictionary<string, object>> saved = await ReadRawPoolsAsync(session, token)
                    .ConfigureAwait(false);
                List<Dictionary<string, object>> savedVisible = PublicPools(saved);
                // The write counts as confirmed only if the reread public view equals the
                // replacement exactly and every configured slot kept its pass string unchanged.
                if (!SamePools(savedVisible, replacement) || !SameConfiguredPoolPasswords(current, saved)) {
                    throw new InvalidOperationException("A ASIC não confirmou as pools gravadas. Releia os dados antes de tentar novamente.");
                }
                // Either restart flag in the settings response marks every returned slot, so the
                // UI can prompt for a restart.
                if (Value(response, "restart_required") as bool? == true ||
                        Value(response, "reboot_required") as bool? == true) {
                    foreach (Dictionary<string, object> report in savedVisible) {
                        report["restartRequired"] = true;
                    }
                }
                return savedVisible;
            } catch (Exception error) {
                if (!IsPanelError(error)) { throw; }
                throw new InvalidOperationException("A gravação das pools não pôde ser confirmada. Releia os dados da ASIC antes de tentar novamente.");
            }
        }

        /// <summary>
        /// Maps a command name to its endpoint and authorizes with the strict write check. It reads
        /// a fresh summary, rechecks the rule's condition when a rule is given, and then posts with
        /// an empty body.
        /// </summary>
        internal async Task<Dictionary<string, object>> ControlAsync(
                string ip, string password, string command,
                CancellationToken token, string expectedIdentity = null,
                string rule = null, double? limit = null) {
            string endpoint;
            switch (command) {
            case "pause": endpoint = "mining/pause"; break;
            case "resume": endpoint = "mining/resume"; break;
            case "restart": endpoint = "mining/restart"; break;
            case "reboot": endpoint = "system/reboot"; break;
            case "locate": endpoint = "locate-miner"; break;
            default: throw new ArgumentException("Comando VNISH não reconhecido.");
            }
            Session session = await AuthorizedSessionAsync(ip, password, token, expectedIdentity, true).ConfigureAwait(false);
            // The summary is read before the action even when no rule is given, so a device that
            // cannot be read fails before any command is sent.
            Dictionary<string, object> before = await ReadAsync(session, "summary", PanelTimeout, token).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(rule)) { CheckRuleReading(before, rule, limit); }
            Dictionary<string, object> response = await RequestAsync(session, endpoint, null, PanelTimeout, token, true).ConfigureAwait(false);
            // "seconds" comes from the response's non-negative "after" value. "led" is the first
            // of the three boolean fields present, or null when none is.
            return new Dictionary<string, object> {
                { "accepted", true },
                { "command", command },
                { "seconds", NonNegative(Value(response, "after")) },
                { "led", Value(response, "is_enabled") as bool? ?? Value(response, "find_miner") as bool? ?? Value(response, "enabled") as bool? }
            };
        }

        /// <summary>
        /// Rechecks an automatic rule's trigger on the fresh summary before acting. The state must
        /// be "mining" ignoring case. Any rule other than "hash-stall" or "chip-heat" always
        /// throws.
        /// </summary>
        private static void CheckRuleReading(Dictionary<string, object> summary, string rule, double? limit) {
            Dictionary<string, object> miner = Unwrap(summary, "miner", "summary");
            Dictionary<string, object> device = Map(Value(miner, "miner"));
            Dictionary<string, object> minerStatus = Map(Value(device, "miner_status"));
            string state = FirstText(minerStatus, "miner_state", "state");
            if (state.Length == 0) { state = Text(device, "miner_state"); }
            if (!string.Equals(state, "mining", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("A ASIC mudou de estado. Confira a leitura antes de executar a ação.");
            }
            double? chip = DeviceChipTemperature(device);
            if (rule == "hash-stall") {
                // Prefers the realtime hashrate and falls back to the instant one. Both missing
                // gives null.
                double? current = NonNegative(Value(device, "hr_realtime")) ??
                    NonNegative(Value(device, "instant_hashrate"));
                // The lifted comparison null != 0 is true, so a missing reading throws just like a
                // non-zero one. Only an exact 0 with no failure text passes.
                if (current != 0 || FirstText(minerStatus, "description", "failure_description").Length > 0) {
                    throw new InvalidOperationException("A nova leitura não confirmou a condição de hashrate zero.");
                }
                // A stall action also needs a plausible chip temperature, above 0 and at most 150,
                // and no fan or board in a RuleFaultStates status. Boards gets an empty unit
                // because only statuses are read here.
                if (!chip.HasValue || chip.Value <= 0 || chip.Value > 150 ||
                        Fans(device, miner).Any(fan => RuleFaultStates.Contains(Text(fan, "status").Trim())) ||
                        Boards(device, "").Any(board => RuleFaultStates.Contains(Text(board, "status").Trim()))) {
                    throw new InvalidOperationException("A nova leitura indica falha de hardware ou temperatura indisponível. Confira a ASIC antes de reiniciar.");
                }
            } else if (rule != "chip-heat" || !limit.HasValue || !chip.HasValue || chip.Value < limit.Value) {
                throw new InvalidOperationException("A leitura atual dos chips não confirmou o limite da regra.");
            }
        }

        private static Session CreateSession(string ip) {
            IPAddress address;
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out address) ||
                    address.AddressFamily != AddressFamily.InterNetwork ||
                    address.ToString() != ip) {
                throw new ArgumentException("Informe um IPv4 local válido.");
            }
            byte[] bytes = address.GetAddressBytes();
            bool privateAddress = bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                (bytes[0] == 192 && bytes[1] == 168);
            if (!privateAddress) {
                throw new ArgumentException("Selecione um IPv4 de uma rede privada local.");
            }
            return new Session(ip);
        }

        /// <summary>
        /// Checks for a password before any network call. It verifies the device's info and
        /// identity before sending the password to unlock.
        /// </summary>
        private async Task<Session> AuthorizedSessionAsync(
                string ip, string password, CancellationToken token,
                string expectedIdentity, bool forWrite = false) {
            if (string.IsNullOrEmpty(password)) {
                throw new UnauthorizedAccessException("Informe a senha da ASIC na sessão atual.");
            }
            Session session = CreateSession(ip);
            await ReadVerifiedInfoAsync(session, expectedIdentity, token, forWrite).ConfigureAwait(false);
            await UnlockAsync(session, password, token).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// For writes, the raw info must pass the strict IsVnish check. Reads use discovery, which
        /// may fill fields from the model endpoint and accept loosely matched models. A given
        /// identity must equal the hashed identity exactly; a null hash always mismatches.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadVerifiedInfoAsync(
                Session session, string expectedIdentity,
                CancellationToken token,
                bool forWrite = false, bool includeMetrics = false) {
            Dictionary<string, object> info;
            if (forWrite) {
                info = await ReadInfoAsync(session, PanelTimeout, token).ConfigureAwait(false);
            } else {
                info = await ReadDiscoveryInfoAsync(
                    session, PanelTimeout, token, includeMetrics).ConfigureAwait(false);
            }
            if (info == null || (forWrite && !IsVnish(info))) {
                throw new InvalidOperationException("A API VNISH deste modelo não pôde ser verificada para esta operação.");
            }
            if (!string.IsNullOrEmpty(expectedIdentity) && !string.Equals(expectedIdentity,
                    Identity(info, Map(Value(info, "system"))), StringComparison.Ordinal)) {
                throw new InvalidOperationException("A identidade da ASIC mudou. Procure as máquinas novamente.");
            }
            return info;
        }

        /// <summary>
        /// Unwrap finds fw_name at the top level or up to two levels inside "info" or "data"
        /// wrappers.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadInfoAsync(
            Session session, int timeout, CancellationToken token) {
            return Unwrap(
                await RequestAsync(session, "info", null, timeout, token).ConfigureAwait(false),
                "fw_name", "info");
        }

        /// <summary>
        /// Returns null for unrecognized firmware. When includeMetrics is set, the info must also
        /// give a unit, an algorithm and a platform. If the info already names a readable model and
        /// has the metrics it returns at once; otherwise the model endpoint fills only the missing
        /// fields.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadDiscoveryInfoAsync(
                Session session, int timeout, CancellationToken token,
                bool includeMetrics) {
            Dictionary<string, object> info = await ReadInfoAsync(session, timeout, token)
                .ConfigureAwait(false);
            if (!HasVnishFirmware(info)) { return null; }
            bool hasModelIdentity = IsVnish(info);
            bool suppliesMetric = !includeMetrics ||
                (HashrateUnit(info).Length > 0 && HasAlgorithm(info) &&
                    Text(info, "platform").Trim().Length > 0);
            bool hasReadableModel = IdentifiesModel(info);
            if (hasReadableModel && suppliesMetric) {
                info["toolkit_read_only"] = !hasModelIdentity;
                return info;
            }
            try {
                Dictionary<string, object> modelData = Unwrap(await RequestAsync(
                    session, "model", null, timeout, token).ConfigureAwait(false), "full_name", "model");
                // Model data is merged only if it names a model and either the info had none or
                // both report the same model.
                if (IdentifiesModel(modelData) && (!hasReadableModel || SameReportedModel(info, modelData))) {
                    if (!hasReadableModel) { info["miner"] = ModelName(modelData); }
                    if (ModelCode(info).Length == 0) { info["model"] = ModelCode(modelData); }
                    if (Text(info, "platform").Trim().Length == 0) { info["platform"] = Text(modelData, "platform"); }
                    if (!HasAlgorithm(info)) { info["algorithm"] = Text(modelData, "algorithm"); }
                    if (HashrateUnit(info).Length == 0) {
                        info["hr_measure"] = HashrateUnit(modelData);
                    }
                    hasReadableModel = true;
                }
            } catch (Exception error) {
                if (!IsPanelError(error)) { throw; }
            }
            // A device matching neither the strict nor the readable model pattern is not treated
            // as a miner.
            if (!hasModelIdentity && !hasReadableModel) { return null; }
            // Marks devices whose model matched only the loose pattern, here and in the early
            // return above. Device reports this as readOnly.
            info["toolkit_read_only"] = !hasModelIdentity;
            return info;
        }

        /// <summary>
        /// Posts {"pw":password}. A token is kept only if, after an optional "Bearer " prefix is
        /// removed, it is 1 to 8192 printable ASCII characters with no spaces. Cookies stored by
        /// RequestAsync during the unlock call also count as authentication.
        /// </summary>
        private async Task UnlockAsync(
                Session session, string password, CancellationToken token) {
            Dictionary<string, object> response = await RequestAsync(
                session, "unlock", new { pw = password }, PanelTimeout, token).ConfigureAwait(false);
            string raw = Text(response, "token");
            if (raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) {
                raw = raw.Substring(7).Trim();
            }
            if (raw.Length > 0 && raw.Length <= 8192 && raw.All(c => c >= '!' && c <= '~')) {
                session.Token = raw;
            }
            if (session.Token == null && session.Cookies.Count == 0) {
                throw new UnauthorizedAccessException("A ASIC não confirmou a autenticação.");
            }
        }

        /// <summary>
        /// Retries a read once after 401/403, but only when a token exists and the legacy form has
        /// not been tried yet. The retry sends the raw token without "Bearer". The flag stays set
        /// for later requests in this session.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadAsync(
                Session session, string endpoint, int timeout, CancellationToken token) {
            try {
                return await RequestAsync(session, endpoint, null, timeout, token).ConfigureAwait(false);
            } catch (UnauthorizedAccessException) {
                if (session.Token == null || session.LegacyHeader) { throw; }
            }
            session.LegacyHeader = true;
            return await RequestAsync(session, endpoint, null, timeout, token).ConfigureAwait(false);
        }

        private async Task<Dictionary<string, object>> RequestAsync(
                Session session, string endpoint, object body, int timeout,
                CancellationToken callerToken, bool post = false) {
            Uri uri = new Uri(session.Origin, "api/v1/" + endpoint);
            // The linked source cancels on either the caller's token or the per-request timeout.
            // The catch below tells the two apart.
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(callerToken))
            using (HttpRequestMessage request = new HttpRequestMessage(
                    (post || body != null) ? HttpMethod.Post : HttpMethod.Get, uri)) {
                deadline.CancelAfter(timeout);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Origin and Referer are set to the device's own panel address.
                request.Headers.TryAddWithoutValidation(
                    "Origin", session.Origin.GetLeftPart(UriPartial.Authority));
                request.Headers.Referrer = new Uri(session.Origin, "dashboard");
                if (session.Token != null) {
                    request.Headers.TryAddWithoutValidation(
                        "Authorization", (session.LegacyHeader ? "" : "Bearer ") + session.Token);
                }
                string cookie = session.Cookies.GetCookieHeader(uri);
                if (cookie.Length > 0) { request.Headers.TryAddWithoutValidation("Cookie", cookie); }
                if (body != null) {
                    request.Content = new StringContent(
                        Serializer().Serialize(body), Encoding.UTF8, "application/json");
                }
                try {
                    // ResponseHeadersRead leaves the body to ReadJsonAsync, which enforces the
                    // size cap while streaming.
                    using (HttpResponseMessage response = await http.SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead,
                            deadline.Token).ConfigureAwait(false))
                    using (CancellationTokenRegistration cancelRead =
                            deadline.Token.Register(response.Dispose)) {
                        // For unlock, a 400 is treated as a rejected password rather than a
                        // generic HTTP error.
                        if (response.StatusCode == HttpStatusCode.Unauthorized ||
                                response.StatusCode == HttpStatusCode.Forbidden ||
                                (endpoint == "unlock" && response.StatusCode == HttpStatusCode.BadRequest)) {
                            throw new UnauthorizedAccessException("A API solicitou autenticação ou recusou a senha fornecida.");
                        }
                        // Only perf-summary maps these statuses to "unsupported". For other
                        // endpoints they become IOException below.
                        if (endpoint == "perf-summary" && (response.StatusCode == HttpStatusCode.NotFound ||
                                response.StatusCode == HttpStatusCode.MethodNotAllowed ||
                                response.StatusCode == HttpStatusCode.NotImplemented)) {
                            throw new NotSupportedException("Este firmware não disponibiliza a consulta do perfil ativo.");
                        }
                        // Covers 3xx too, because redirects are not followed.
                        if (!response.IsSuccessStatusCode) {
                            throw new IOException("A ASIC respondeu com HTTP " + (int)response.StatusCode + ".");
                        }
                        IEnumerable<string> cookies;
                        // Cookies are stored per session against the request URI. Cookie headers
                        // that cannot be parsed are skipped.
                        if (response.Headers.TryGetValues("Set-Cookie", out cookies)) {
                            foreach (string cookieHeader in cookies) {
                                try { session.Cookies.SetCookies(uri, cookieHeader); }
                                catch (CookieException) { }
                            }
                        }
                        Dictionary<string, object> envelope = await ReadJsonAsync(
                            response.Content, deadline.Token).ConfigureAwait(false);
                        // The envelope counts as a refusal when success is false or when error or
                        // err holds anything other than null, false or "".
                        if (Value(envelope, "success") as bool? == false ||
                                HasError(Value(envelope, "error")) ||
                                HasError(Value(envelope, "err"))) {
                            if (endpoint == "unlock") {
                                throw new UnauthorizedAccessException("A ASIC recusou a senha fornecida.");
                            }
                            throw new InvalidDataException("A ASIC recusou a operação solicitada.");
                        }
                        return envelope;
                    }
                } catch (Exception error) {
                    // Errors thrown after the linked token fired are cancellation effects. A
                    // caller cancellation surfaces as OperationCanceledException; otherwise the
                    // deadline ran out and TimeoutException is thrown.
                    if (deadline.IsCancellationRequested &&
                            (error is OperationCanceledException || error is HttpRequestException ||
                             error is IOException || error is ObjectDisposedException)) {
                        callerToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("A ASIC não respondeu no tempo esperado.");
                    }
                    // Connection failures become IOException so IsPanelError treats them as device
                    // problems.
                    if (error is HttpRequestException) {
                        throw new IOException("Não foi possível conectar à API da ASIC.");
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns an empty map for a missing or empty body. It rejects bodies over 2 MiB, first by
        /// Content-Length and then while copying in 8 KiB chunks, and decodes strict UTF-8 with any
        /// leading BOM removed.
        /// </summary>
        private static async Task<Dictionary<string, object>> ReadJsonAsync(
            HttpContent content, CancellationToken token) {
            if (content == null) { return new Dictionary<string, object>(); }
            long? length = content.Headers.ContentLength;
            if (length > MaxResponseBytes) { throw new InvalidDataException("A resposta da ASIC excedeu 2 MiB."); }
            Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            using (stream)
            using (MemoryStream memory = new MemoryStream()) {
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
                    if (memory.Length + read > MaxResponseBytes) {
                        throw new InvalidDataException("A resposta da ASIC excedeu 2 MiB.");
                    }
                    memory.Write(buffer, 0, read);
                }
                if (memory.Length == 0) { return new Dictionary<string, object>(); }
                try {
                    string raw = StrictUtf8.GetString(memory.ToArray()).TrimStart('\uFEFF');
                    // The top level must be a JSON object. Arrays and scalars fail Map and are
                    // rejected along with parse and decoding errors.
                    Dictionary<string, object> output = Map(Serializer().DeserializeObject(raw));
                    if (output != null) { return output; }
                } catch (ArgumentException) { } catch (InvalidOperationException) { }
                throw new InvalidDataException("A ASIC retornou uma resposta incompatível com a API VNISH.");
            }
        }

        /// <summary>
        /// Returns the raw settings pool dictionaries, which WritePoolsAsync later edits and posts
        /// back. It requires a list of at most three objects, each with no pool_type or with
        /// "UserPool".
        /// </summary>
        private async Task<List<Dictionary<string, object>>> ReadRawPoolsAsync(
                Session session, CancellationToken token) {
            Dictionary<string, object> settings = Unwrap(await ReadAsync(
                session, "settings", PanelTimeout, token).ConfigureAwait(false), "miner", "settings");
            IList source = Value(Map(Value(settings, "miner")), "pools") as IList;
            if (source == null || source.Count > 3) {
                throw new InvalidDataException("O firmware não retornou as pools em um formato compatível.");
            }
            List<Dictionary<string, object>> pools = new List<Dictionary<string, object>>();
            foreach (object item in source) {
                Dictionary<string, object> pool = Map(item);
                if (pool == null || (Text(pool, "pool_type").Length > 0 &&
                        !string.Equals(Text(pool, "pool_type"), "UserPool", StringComparison.OrdinalIgnoreCase))) {
                    throw new InvalidDataException("O firmware retornou uma posição de pool incompatível.");
                }
                pools.Add(pool);
            }
            return pools;
        }

        /// <summary>
        /// Always yields three public slots. Missing ones get an empty URL and worker, URLs pass
        /// through PublicUrl, and the worker comes from the raw "user" key.
        /// </summary>
        private static List<Dictionary<string, object>> PublicPools(
                IList<Dictionary<string, object>> source) {
            List<Dictionary<string, object>> pools = new List<Dictionary<string, object>>();
            for (int index = 0; index < 3; index++) {
                Dictionary<string, object> slot = index < source.Count ? source[index] : null;
                pools.Add(new Dictionary<string, object> {
                    { "url", PublicUrl(Text(slot, "url")) },
                    { "worker", Text(slot, "user") }
                });
            }
            return pools;
        }

        /// <summary>
        /// Needs exactly three slots whose url and worker values are strings. Empty strings are
        /// allowed.
        /// </summary>
        private static void ValidateSlots(IList<Dictionary<string, object>> slots) {
            if (slots == null || slots.Count != 3 || slots.Any(slot =>
                     !(Value(slot, "url") is string) || !(Value(slot, "worker") is string))) {
                throw new ArgumentException("Envie as três posições de pools da prévia.");
            }
        }

        /// <summary>
        /// Exact ordinal comparison of the URL and worker text.
        /// </summary>
        private static bool SameSlot(
            Dictionary<string, object> first, Dictionary<string, object> second) {
            return Text(first, "url") == Text(second, "url") &&
                Text(first, "worker") == Text(second, "worker");
        }

        private static bool SamePoolReport(
            Dictionary<string, object> slot, Dictionary<string, object> report) {
            string slotUrl = Text(slot, "url");
            string reportUrl = Text(report, "url");
            if (Text(slot, "worker") != Text(report, "worker") ||
                    !ValidPoolUrl(slotUrl) || !ValidPoolUrl(reportUrl)) {
                return false;
            }
            Uri left = new Uri(slotUrl.Contains("://") ? slotUrl : "stratum+tcp://" + slotUrl);
            Uri right = new Uri(reportUrl.Contains("://") ? reportUrl : "stratum+tcp://" + reportUrl);
            return left.Scheme == right.Scheme && left.Host == right.Host && left.Port == right.Port;
        }

        private static bool SamePools(
                IList<Dictionary<string, object>> first,
                IList<Dictionary<string, object>> second) {
            // Zip stops at the shorter list, so the count check keeps a shorter list from passing
            // as equal.
            return first.Zip(second, SameSlot).All(same => same) && first.Count == second.Count;
        }

        private static bool ValidPoolUrl(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 ||
                    value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) {
                return false;
            }
            Uri uri;
            if (!Uri.TryCreate(value.Contains("://") ? value : "stratum+tcp://" + value,
                    UriKind.Absolute, out uri)) {
                return false;
            }
            bool scheme = uri.Scheme == "stratum+tcp" || uri.Scheme == "stratum+ssl" ||
                uri.Scheme == "stratum+tls" || uri.Scheme == "stratum";
            if (scheme && !string.IsNullOrEmpty(uri.Host) && uri.Port > 0 &&
                    string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) &&
                    string.IsNullOrEmpty(uri.Fragment) && (uri.AbsolutePath == "/" || uri.AbsolutePath.Length == 0)) {
                return value.IndexOf('\\') < 0;
            }
            return false;
        }

        private static bool ValidWorker(string worker) {
            return !string.IsNullOrWhiteSpace(worker) && worker.Length <= 512 &&
                !worker.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
        }

        /// <summary>
        /// Unconfigured slots always pass. A configured slot needs a string pass that is not three
        /// or more characters made only of '*' or '•'. For example "" and "**" pass, but "****"
        /// does not.
        /// </summary>
        private static bool CanPreserveConfiguredPoolPassword(Dictionary<string, object> slot) {
            if (string.IsNullOrWhiteSpace(Text(slot, "url"))) {
                return true;
            }
            string password = Value(slot, "pass") as string;
            return password != null && (password.Length < 3 ||
                !password.All(character =>
                    character == '*' || character == '•'));
        }

        /// <summary>
        /// For each configured slot in the posted list, the reread slot must exist, have a readable
        /// pass, and hold the same pass string.
        /// </summary>
        private static bool SameConfiguredPoolPasswords(
                IList<Dictionary<string, object>> expected,
                IList<Dictionary<string, object>> actual) {
            for (int index = 0; index < expected.Count; index++) {
                if (string.IsNullOrWhiteSpace(Text(expected[index], "url"))) {
                    continue;
                }
                if (index >= actual.Count ||
                        !CanPreserveConfiguredPoolPassword(actual[index]) ||
                        !string.Equals(Value(expected[index], "pass") as string,
                            Value(actual[index], "pass") as string, StringComparison.Ordinal)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// URLs containing '@', '?' or '#' are replaced by fixed placeholder text, so credentials
        /// or parameters are never shown.
        /// </summary>
        private static string PublicUrl(string raw) {
            return raw.IndexOfAny(new[] { '@', '?', '#' }) >= 0
                ? "Endereço oculto por conter credenciais ou parâmetros" : raw;
        }

        /// <summary>
        /// The firmware or build name, lower-cased alphanumerics only, must start with one of the
        /// accepted prefixes, and fw_version must contain a dotted number.
        /// </summary>
        private static bool HasVnishFirmware(Dictionary<string, object> info) {
            string firmware = Normalize(Text(info, "fw_name"));
            string build = Normalize(Text(info, "build_name"));
            return (firmware.StartsWith("vnish", StringComparison.Ordinal) ||
                firmware.StartsWith("rallevan", StringComparison.Ordinal) ||
                build.StartsWith("rallevan", StringComparison.Ordinal)) &&
                FirmwareVersion.IsMatch(Text(info, "fw_version"));
        }

        /// <summary>
        /// Strict check: recognized firmware plus a model or miner field matching MinerModel, or a
        /// miner name starting with the brand word and a space.
        /// </summary>
        private static bool IsVnish(Dictionary<string, object> info) {
            string model = FirstText(info, "model", "model_code");
            string miner = FirstText(info, "miner", "miner_type");
            return HasVnishFirmware(info) &&
                (MinerModel.IsMatch(model) || MinerModel.IsMatch(miner) ||
                miner.StartsWith("Antminer ", StringComparison.OrdinalIgnoreCase));
        }

        private static string ModelCode(Dictionary<string, object> info) {
            return FirstText(info, "model", "model_code").Trim();
        }

        /// <summary>
        /// Picks the first non-empty label, in key order, that matches ReadableModel. If none
        /// matches it takes the first non-empty label, or "".
        /// </summary>
        private static string ModelName(Dictionary<string, object> info) {
            string[] labels = new[] { "miner", "full_name", "miner_type", "model", "model_code" }
                .Select(key => Text(info, key).Trim()).Where(label => label.Length > 0).ToArray();
            return labels.FirstOrDefault(label => ReadableModel.IsMatch(label)) ??
                labels.FirstOrDefault() ?? "";
        }

        private static bool IdentifiesModel(Dictionary<string, object> info) {
            return ReadableModel.IsMatch(ModelCode(info)) || ReadableModel.IsMatch(ModelName(info));
        }

        /// <summary>
        /// Turns "+" into "plus", keeps lower-case alphanumerics and drops a leading brand word.
        /// For example "S19j Pro+" becomes "s19jproplus".
        /// </summary>
        private static string MatchableModel(string value) {
            string model = Normalize(value.Replace("+", "plus"));
            return model.StartsWith("antminer", StringComparison.Ordinal)
                ? model.Substring("antminer".Length) : model;
        }

        /// <summary>
        /// Compares model codes when both are readable and otherwise falls back to the display
        /// names. Two unreadable names never match.
        /// </summary>
        private static bool SameReportedModel(
            Dictionary<string, object> info, Dictionary<string, object> model) {
            string left = ModelCode(info), right = ModelCode(model);
            if (ReadableModel.IsMatch(left) && ReadableModel.IsMatch(right)) {
                return MatchableModel(left) == MatchableModel(right);
            }
            left = ModelName(info);
            right = ModelName(model);
            return ReadableModel.IsMatch(left) && ReadableModel.IsMatch(right) &&
                MatchableModel(left) == MatchableModel(right);
        }

        private static bool HasAlgorithm(Dictionary<string, object> info) {
            string algorithm = Normalize(Text(info, "algorithm"));
            // Placeholders such as "Unknown" or "N/A" (normalized to "na") count as no algorithm.
            return algorithm.Length > 0 && algorithm != "unknown" && algorithm != "na";
        }

        /// <summary>
        /// Builds the UI's device record from the info and the summary, which may be null. When the
        /// summary is null, telemetry fields come out null or empty and the status text says
        /// whether authentication or telemetry is missing.
        /// </summary>
        private static Dictionary<string, object> Device(
                string ip, Dictionary<string, object> info,
                Dictionary<string, object> summary, bool authRequired) {
            Dictionary<string, object> miner = Map(Value(summary, "miner"));
            Dictionary<string, object> status = Map(Value(miner, "miner_status"));
            string state = MinerState(miner, status);
            string detail = Text(status, "description").Trim();
            Dictionary<string, object> cooling = Map(Value(Map(Value(
                miner, "cooling")), "settings"));
            string mode = Text(Map(Value(cooling, "mode")), "name").Trim().ToLowerInvariant();
            if (mode != "auto" && mode != "manual" && mode != "immersion") { mode = null; }
            double? hashrate = NonNegative(Value(miner, "hr_realtime"));
            // Sources are searched from last to first, so a unit on the miner object wins over the
            // summary and the info.
            string unit = HashrateUnit(info, summary, miner);
            // Boards keep the originally reported unit. When it is empty, board hashrates are null
            // even if the fallback below applies.
            string boardUnit = unit;
            string algorithm = Text(info, "algorithm").Trim();
            string normalized = Normalize(algorithm);
            bool equihash = normalized.StartsWith("equihash", StringComparison.Ordinal) ||
                unit.EndsWith("Sol/s", StringComparison.Ordinal);
            if (normalized == "sha256d" || normalized == "sha256") { algorithm = "SHA-256"; }
            double? average = unit.Length > 0 ? NonNegative(Value(miner, "hr_average")) : null;
            // Without a realtime value and a known unit, instant_hashrate is taken as MH/s, along
            // with average_hashrate. For example, instant_hashrate 95000 with no unit gives 95000
            // MH/s. Equihash devices get no fallback.
            if (!hashrate.HasValue || unit.Length == 0) {
                hashrate = equihash ? null : NonNegative(Value(miner, "instant_hashrate"));
                unit = hashrate.HasValue ? "MH/s" : "";
                average = hashrate.HasValue ? NonNegative(Value(miner, "average_hashrate")) : null;
            }
            List<Dictionary<string, object>> boards = Boards(miner, boardUnit);
            double? chipTemperature = DeviceChipTemperature(miner);
            double? temperature = chipTemperature;
            if (!temperature.HasValue && boards.Count > 0) {
                // The maximum of the board chip temperatures. Nulls are ignored, and the result
                // stays null if every board lacks a reading.
                temperature = boards.Select(board => board["temperature"] as double?).Max();
            }
            string buildName = Text(info, "build_name");
            Dictionary<string, object> system = Map(Value(info, "system"));
            string identity = Identity(info, system);
            return new Dictionary<string, object> {
                { "ip", ip },
                { "online", true },
                { "model", ModelName(info) },
                { "modelCode", ModelCode(info) },
                { "board", Text(info, "platform").Trim().ToUpperInvariant() },
                { "readOnly", Value(info, "toolkit_read_only") as bool? == true },
                { "brand", Normalize(buildName + Text(info, "fw_name")).Contains("rallevan") ? "RalleVan" : "VNISH" },
                { "version", Text(info, "fw_version") },
                { "buildName", buildName },
                { "installType", Text(info, "install_type") },
                { "algorithm", algorithm },
                { "identity", identity },
                { "hashrate", NonNegative(hashrate) },
                { "hashrateUnit", unit },
                { "averageHashrate", NonNegative(average) },
                { "powerWatts", NonNegative(Value(miner, "power_consumption")) },
                { "temperature", temperature },
                { "chipTemperature", chipTemperature },
                { "coolingMode", mode },
                { "failureDescription", detail.Length > 0 ? detail : null },
                { "failureCode", Number(Value(status, "failure_code")) },
                { "fans", Fans(miner, summary) },
                { "boards", boards },
                { "poolStats", PoolStats(miner) },
                { "uptimeSeconds", NonNegative(Value(system, "uptime")) },
                { "restartCount", NonNegative(Value(miner, "restart_count")) },
                { "status", state.Length > 0 ? state : (authRequired ? "Autenticação necessária" : "Telemetria indisponível") },
                { "authRequired", authRequired },
                { "observedAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Builds a stable identity: a MAC from network_status, else from the info, else the
        /// serial, normalized to lower-case alphanumerics. Bases shorter than 5 characters, all
        /// zeros, "unknown" or "notavailable" give null. Otherwise the result is the uppercase hex
        /// SHA-256 of the base, 64 characters.
        /// </summary>
        private static string Identity(Dictionary<string, object> info, Dictionary<string, object> system) {
            string serial = Text(info, "serial");
            Dictionary<string, object> networkStatus = Map(Value(system, "network_status"));
            string mac = FirstText(networkStatus, "mac", "mac_addr", "mac_address");
            if (mac.Length == 0) { mac = FirstText(info, "mac", "mac_addr", "mac_address"); }
            string basis = mac.Length > 0 ? Normalize(mac) : Normalize(serial);
            if (basis.Length < 5 || basis.All(c => c == '0') || basis == "unknown" || basis == "notavailable") { return null; }
            using (SHA256 digest = SHA256.Create()) {
                return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(basis))).Replace("-", "");
            }
        }

        /// <summary>
        /// Takes the first fan source present. An object source contributes its values and a list
        /// contributes its items, at most 32 of either. A bare number counts as rpm. Entries with
        /// neither an rpm nor a status are skipped.
        /// </summary>
        private static List<Dictionary<string, object>> Fans(
            Dictionary<string, object> miner, Dictionary<string, object> summary) {
            object source = Value(Map(Value(miner, "cooling")), "fans") ?? Value(miner, "fans") ??
                Value(miner, "fan_speeds") ?? Value(summary, "fans");
            Dictionary<string, object> map = Map(source);
            IEnumerable<object> items = map != null ? map.Values.Cast<object>() : Items(source);
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            foreach (object entry in items.Take(32)) {
                Dictionary<string, object> item = Map(entry);
                double? rpm = NonNegative(item != null ? Value(item, "rpm") ?? Value(item, "speed") ?? Value(item, "fan_speed") : entry);
                string status = Text(item, "status");
                if (!rpm.HasValue && status.Length == 0) { continue; }
                output.Add(new Dictionary<string, object> {
                    { "id", Identifier(Value(item, "id")) },
                    { "rpm", rpm },
                    { "status", status }
                });
            }
            return output;
        }

        /// <summary>
        /// Reads at most 16 chain objects. Temperature keys are tried in a fixed order, and Peak
        /// reduces each to one value. Board hashrate is reported only when a unit is known.
        /// </summary>
        private static List<Dictionary<string, object>> Boards(
                Dictionary<string, object> miner, string hashrateUnit) {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> chain in Items(Value(miner, "chains")).Select(Map)
                    .Where(item => item != null).Take(16)) {
                Dictionary<string, object> temps = Map(Value(chain, "temps") ?? Value(chain, "temperatures"));
                Dictionary<string, object> chipStatus = Map(Value(chain, "chip_statuses"));
                Dictionary<string, object> boardStatus = Map(Value(chain, "status"));
                string state = FirstText(boardStatus, "state", "chain_status", "status");
                if (state.Length == 0) { state = Text(chain, "status"); }
                string detail = Text(boardStatus, "description").Trim();
                double? temperature = Peak(Value(chain, "temp_chip")) ?? Peak(Value(chain, "chip_temp")) ??
                    Peak(Value(temps, "temp_chip")) ?? Peak(Value(temps, "chip_temp")) ?? Peak(Value(temps, "chip"));
                double? pcb = Peak(Value(chain, "temp_pcb")) ?? Peak(Value(chain, "pcb_temp")) ??
                    Peak(Value(temps, "pcb_temp")) ?? Peak(Value(temps, "pcb"));
                output.Add(new Dictionary<string, object> {
                    { "id", Identifier(Value(chain, "id")) },
                    { "temperature", temperature },
                    { "pcbTemperature", pcb },
                    { "hashrate", hashrateUnit.Length > 0 ? NonNegative(Value(
                        chain, "hashrate_rt") ?? Value(chain, "hr_realtime") ??
                        Value(chain, "hashrate")) : null },
                    { "hashrateUnit", hashrateUnit },
                    { "status", state },
                    { "failureDescription", detail.Length > 0 ? detail : null },
                    { "hardwareErrors", NonNegative(Value(chain, "hw_errors")) },
                    { "chipStatuses", chipStatus == null ? null : new Dictionary<string, object> {
                        { "red", NonNegative(Value(chipStatus, "red")) },
                        { "orange", NonNegative(Value(chipStatus, "orange")) },
                        { "grey", NonNegative(Value(chipStatus, "grey")) }
                    } }
                });
            }
            return output;
        }

        private static bool IsUnclassifiedPool(Dictionary<string, object> pool) {
            return Value(pool, "unclassified") as bool? == true;
        }

        /// <summary>
        /// Keeps "UserPool" reports, plus untyped ones when allowed, which are tagged
        /// "unclassified". It stops after 3 reports, or 24 when untyped ones are allowed.
        /// </summary>
        private static List<Dictionary<string, object>> PoolStats(
                Dictionary<string, object> miner, bool allowUnclassified = false) {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> pool in Items(Value(miner, "pools"))
                    .Select(Map).Where(item => item != null)) {
                string type = Text(pool, "pool_type");
                if (string.Equals(type, "UserPool", StringComparison.OrdinalIgnoreCase) ||
                    (allowUnclassified && type.Length == 0)) {
                    Dictionary<string, object> report = new Dictionary<string, object> {
                        { "id", Identifier(Value(pool, "id")) },
                        { "url", PublicUrl(Text(pool, "url")) },
                        { "worker", Text(pool, "user") },
                        { "status", Text(pool, "status") },
                        { "accepted", NonNegative(Value(pool, "accepted")) },
                        { "rejected", NonNegative(Value(pool, "rejected")) },
                        { "stale", NonNegative(Value(pool, "stale")) },
                        { "pingMs", NonNegative(Value(pool, "ping")) },
                        { "difficulty", Text(pool, "diff") },
                        { "lastShare", Text(pool, "ls_time") }
                    };
                    if (type.Length == 0) { report["unclassified"] = true; }
                    output.Add(report);
                    if (output.Count == (allowUnclassified ? 24 : 3)) { break; }
                }
            }
            return output;
        }

        /// <summary>
        /// If member is missing, descends into the wrapper key or else "data", at most twice.
        /// {"data":{"info":{"fw_name":...}}} reaches the inner map. The last map reached is
        /// returned even if member was never found.
        /// </summary>
        private static Dictionary<string, object> Unwrap(
            Dictionary<string, object> source, string member, string wrapper) {
            for (int depth = 0; source != null && !source.ContainsKey(member) && depth < 2; depth++) {
                Dictionary<string, object> inner = Map(Value(source, wrapper)) ?? Map(Value(source, "data"));
                if (inner == null) { break; }
                source = inner;
            }
            return source;
        }

        private static string HashrateUnit(
                params Dictionary<string, object>[] sources) {
            foreach (Dictionary<string, object> source in sources.Reverse()) {
                string reported = FirstText(source, "hr_measure", "hr_unit").Trim();
                string unit = Units.FirstOrDefault(candidate =>
                    string.Equals(candidate, reported, StringComparison.OrdinalIgnoreCase));
                if (unit != null) { return unit; }
            }
            return "";
        }

        private static double? DeviceChipTemperature(Dictionary<string, object> miner) {
            return Peak(Value(miner, "chip_temp")) ?? Peak(Value(miner, "temp_chip"));
        }

        private static string MinerState(Dictionary<string, object> miner, Dictionary<string, object> minerStatus) {
            string state = FirstText(minerStatus, "miner_state", "state");
            return state.Length > 0 ? state : Text(miner, "miner_state");
        }

        /// <summary>
        /// Reduces a reading to one number: the "max" of an object, else a plain number, else the
        /// largest numeric item in a list. For example [61, 63.5, "x"] gives 63.5; null if nothing
        /// is numeric.
        /// </summary>
        private static double? Peak(object value) {
            Dictionary<string, object> map = Map(value);
            double? maximum = Number(Value(map, "max"));
            if (maximum.HasValue) { return maximum; }
            double? scalar = Number(value);
            return scalar ?? Items(value).Select(Number).Max();
        }

        private static IEnumerable<object> Items(object value) {
            IList list = value as IList;
            return list != null ? list.Cast<object>() : Enumerable.Empty<object>();
        }

        private static double? NonNegative(object value) {
            double? output = Number(value);
            return output.HasValue && output.Value >= 0 ? output : null;
        }

        /// <summary>
        /// Only numeric CLR types count, so numeric strings are never parsed. NaN and infinities
        /// become null.
        /// </summary>
        private static double? Number(object value) {
            if (!(value is int || value is long || value is decimal || value is double || value is float)) { return null; }
            double output = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsNaN(output) || double.IsInfinity(output) ? (double?)null : output;
        }

        /// <summary>
        /// Keeps string ids up to 64 characters and numeric ids. Anything else becomes null.
        /// </summary>
        private static object Identifier(object value) {
            return value is string && ((string)value).Length <= 64 ? value : Number(value);
        }

        private static string FirstText(Dictionary<string, object> source, params string[] keys) {
            return keys.Select(key => Text(source, key)).FirstOrDefault(text => text.Length > 0) ?? "";
        }

        /// <summary>
        /// Returns "" for missing, non-string or over-8192-character values, so callers can use
        /// Length and Trim without null checks.
        /// </summary>
        private static string Text(Dictionary<string, object> source, string key) {
            string output = Value(source, key) as string;
            return output != null && output.Length <= 8192 ? output : "";
        }

        private static string Normalize(string text) {
            return new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Null, false and "" mean no error. Any other value counts as an error, including true,
        /// text, numbers such as 0, and objects.
        /// </summary>
        private static bool HasError(object value) {
            return value != null && (!(value is bool) || (bool)value) && (!(value is string) || ((string)value).Length > 0);
        }

        private static object Value(Dictionary<string, object> source, string key) {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, object> Map(object value) {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// A new serializer per call. MaxJsonLength matches the byte cap and nesting is limited to
        /// 32 levels.
        /// </summary>
        private static JavaScriptSerializer Serializer() {
            return new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes, RecursionLimit = 32 };
        }

        /// <summary>
        /// Errors that mean the device or panel could not serve the request. Cancellation, argument
        /// errors and InvalidOperationException are not included, so callers let them propagate.
        /// </summary>
        private static bool IsPanelError(Exception error) {
            return error is IOException || error is InvalidDataException ||
                error is TimeoutException || error is UnauthorizedAccessException;
        }
    }
}
