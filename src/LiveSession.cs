/*
 * Serves a local-network mining-rig panel: RunAsync routes each action name to a handler that
 * scans, refreshes, logs in, reads or changes pools, or sends control commands through lan and
 * api. Every handler shares the devices cache, which is keyed by IP and only accepts snapshots
 * that are not older than the stored one; the per-IP passwords; and the per-device pool credential
 * records. The fields scan, refreshing, mutating and poolReads are plain fields with no locking;
 * they keep overlapping scans, refreshes, reads and writes apart. Changing pools takes two calls:
 * previewPools stores a PendingBatch with a token, and applyPools must present that token before
 * three minutes pass, accept the confirm dialog, and pass a fresh identity check on each device
 * before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalleVan.Live
{
    internal sealed class LiveSession
    {
        /// <summary>
        /// Opened in the browser by the openVnish action.
        /// </summary>
        private const string VnishSite = "https://vnishoficial.com.br/";
        /// <summary>
        /// Used by pool reads only when neither a supplied nor a verified credential exists.
        /// Attempts are spaced at least 15 seconds apart per device, and the password is never
        /// tried again for that device once it is refused.
        /// </summary>
        private const string VnishFactoryPassword = "admin";
        /// <summary>
        /// Serves both as the error message for devices flagged readOnly and as their
        /// firmwareAdvice text.
        /// </summary>
        private const string ReadOnlyDevice = "Essa ASIC está disponível para monitoramento. Faça alterações pelo painel dela.";
        private readonly LocalDiscovery lan;
        private readonly VnishClient api;
        private readonly CancellationToken lifetime;
        /// <summary>
        /// Pushes unsolicited events to the UI; scan progress is sent through it.
        /// </summary>
        private readonly Action<Dictionary<string, object>> publish;
        /// <summary>
        /// Receives a title and a message and returns whether the user accepted; every pool write
        /// and control command waits on it.
        /// </summary>
        private readonly Func<string, string, bool> confirm;
        private readonly Action<string> openBrowser;
        /// <summary>
        /// Last snapshot per IP. Handlers call Target first, so indexing with an accepted IP does
        /// not miss.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> devices = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Panel password per IP, stored by a successful connect. It is dropped when SaveDevice
        /// sees the identity change, or when a refresh login with that same password is refused.
        /// </summary>
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the stable identity, or by ip|model|board for reads of devices without one;
        /// records which pool credentials worked or were refused.
        /// </summary>
        private readonly Dictionary<string, PoolAccess> poolAccessByDevice = new Dictionary<string, PoolAccess>();
        /// <summary>
        /// Lock owners of the pool reads in progress; a second read of the same device, and
        /// applyPools, are rejected while an entry exists.
        /// </summary>
        private readonly HashSet<string> poolReads = new HashSet<string>();
        /// <summary>
        /// Non-null only while a scan runs. Posted progress callbacks compare against it to tell
        /// whether their scan is still the current one.
        /// </summary>
        private CancellationTokenSource scan;
        private bool refreshing;
        private bool mutating;
        /// <summary>
        /// The last preview that produced changes; applyPools consumes it once.
        /// </summary>
        private PendingBatch pending;
        /// <summary>
        /// Password is the last credential that read pools successfully. RefusedSessionPassword is
        /// a stored session password that was refused, so it is skipped until a different one is
        /// stored. FactoryPasswordRefused stops factory attempts for the session, and
        /// NextFactoryAttemptAt throttles them.
        /// </summary>
        private sealed class PoolAccess { internal string Password; internal string RefusedSessionPassword; internal bool FactoryPasswordRefused; internal DateTime NextFactoryAttemptAt; }
        /// <summary>
        /// The token is a random GUID written without hyphens. Expires is set again when the batch
        /// is stored, so the three minutes count from the end of the preview.
        /// </summary>
        private sealed class PendingBatch { public string Token = Guid.NewGuid().ToString("N"); public DateTime Expires = DateTime.UtcNow.AddMinutes(3); public List<PendingDevice> Devices = new List<PendingDevice>(); }
        /// <summary>
        /// Identity is the value RecheckIdentity returned during the preview; it is checked again
        /// before writing.
        /// </summary>
        private sealed class PendingDevice { public string Ip; public string Password; public string Identity; public PoolPlan Plan; }

        public LiveSession(LocalDiscovery lan, VnishClient api, CancellationToken lifetime,
            Action<Dictionary<string, object>> publish, Func<string, string, bool> confirm, Action<string> openBrowser) {
            this.lan = lan;
            this.api = api;
            this.lifetime = lifetime;
            this.publish = publish;
            this.confirm = confirm;
            this.openBrowser = openBrowser;
        }

        /// <summary>
        /// An expired pending batch is dropped on every call, so a stale token fails even when the
        /// next action is unrelated. An action name that is not listed throws.
        /// </summary>
        public async Task<object> RunAsync(string action, Dictionary<string, object> args) {
            if (pending != null && DateTime.UtcNow >= pending.Expires) pending = null;
            // Reports whether a scan was running. The cancellation itself surfaces inside
            // ScanAsync, which then returns partial results.
            if (action == "cancelScan") { if (scan != null) scan.Cancel(); return Payload.Obj("canceled", scan != null); }
            if (action == "refresh") return await RefreshAsync(args);
            if (action == "connect") return await ConnectAsync(args);
            if (action == "guideProfile") return await ReadGuideProfileAsync(args);
            if (action == "poolInfo") return await ReadPoolInfoAsync(args);
            if (action == "pools") return await PoolsAsync(args, false);
            if (action == "previewPools") return await PoolsAsync(args, true);
            if (action == "applyPools") return await ApplyAsync(Payload.Text(args, "token"));
            if (action == "control") return await ControlAsync(args);
            if (action == "openVnish") { openBrowser(VnishSite); return Payload.Obj("opened", true); }
            // Only a local IP that is already in devices passes Target.
            if (action == "openPanel") { string ip = Target(Payload.Text(args, "ip")); openBrowser("http://" + ip + "/"); return Payload.Obj("opened", true); }
            if (action == "networks") return lan.GetNetworks();
            if (action == "scan") return await ScanAsync(Payload.Text(args, "range"));
            throw new InvalidOperationException("Ação indisponível nesta edição.");
        }

        /// <summary>
        /// Allows only one scan at a time. The progress callback can run on worker threads, so
        /// results gather in a concurrent dictionary and UI work is posted back. A progress event
        /// is published when a device answered, on every fifth probe, and on the last one; for
        /// example, 23 silent targets publish at 5, 10, 15, 20 and 23.
        /// </summary>
        private async Task<object> ScanAsync(string range) {
            if (scan != null) throw new InvalidOperationException("Já há uma varredura em andamento.");
            List<string> targets = lan.ResolveTargets(range);
            ConcurrentDictionary<string, Dictionary<string, object>> results = new ConcurrentDictionary<string, Dictionary<string, object>>();
            // When a context exists, SaveDevice and publish run on it. Without one, publish is
            // called from the callback thread with the raw result, and devices are saved only at
            // the end.
            SynchronizationContext context = SynchronizationContext.Current;
            // Linked to lifetime, so shutting down the app also stops the scan.
            using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime)) {
                scan = cancellation;
                int scanned = 0;
                Action<int, int, Dictionary<string, object>> progress = delegate(int done, int total, Dictionary<string, object> result) {
                    scanned = done;
                    if (result != null) { Decorate(result); results[Payload.Text(result, "ip")] = result; }
                    if (result == null && done % 5 != 0 && done != total) return;
                    if (context == null) publish(Payload.Obj("event", "scan-progress", "done", done, "total", total, "device", result));
                    else context.Post(delegate {
                        if (!object.ReferenceEquals(scan, cancellation)) return;
                        if (result != null) SaveDevice(result);
                        publish(Payload.Obj("event", "scan-progress", "done", done, "total", total,
                            "device", result == null ? null : devices[Payload.Text(result, "ip")]));
                    }, null);
                };
                // The exception is swallowed whenever the linked token is cancelled, whether by
                // cancelScan or by lifetime, and the partial results are returned with canceled
                // set.
                try { await lan.DiscoverAsync(targets, api.InspectAsync, progress, cancellation.Token); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                finally { scan = null; }
                // Saving again is harmless: SaveDevice rejects snapshots older than the stored
                // one, and equal observedAt values simply replace it.
                foreach (Dictionary<string, object> result in results.Values) SaveDevice(result);
                return Payload.Obj("devices", results.Keys.OrderBy(SortableIp).Select(delegate(string ip) { return devices[ip]; }).ToList(), "scanned", scanned, "canceled", cancellation.IsCancellationRequested);
            }
        }

        /// <summary>
        /// While another refresh or any mutation is running, the cached entries are returned
        /// without probing. Identities, entry references and passwords are captured before awaiting
        /// so that changes made during the refresh can be detected afterwards.
        /// </summary>
        private async Task<object> RefreshAsync(Dictionary<string, object> args) {
            List<string> targets = RequestedTargets(args);
            if (refreshing || mutating) return Payload.Obj("devices", targets.Select(delegate(string ip) { return devices[ip]; }).ToList());
            refreshing = true;
            try {
                Dictionary<string, string> identities = targets.ToDictionary(delegate(string ip) { return ip; }, delegate(string ip) { return Payload.Text(devices[ip], "identity"); });
                Dictionary<string, Dictionary<string, object>> original = targets.ToDictionary(delegate(string ip) { return ip; }, delegate(string ip) { return devices[ip]; });
                Dictionary<string, string> credentials = targets.ToDictionary(delegate(string ip) { return ip; }, delegate(string ip) { return StoredPassword(ip); });
                ConcurrentDictionary<string, string> rejected = new ConcurrentDictionary<string, string>();
                ConcurrentDictionary<string, Dictionary<string, object>> returned = new ConcurrentDictionary<string, Dictionary<string, object>>();
                await lan.DiscoverAsync(targets, async delegate(string ip, CancellationToken token) {
                    Dictionary<string, object> inspected = await api.InspectAsync(ip, null, token);
                    string password = credentials[ip];
                    // Logs in only when a stored password and a stable identity exist, the
                    // anonymous probe reports the same identity, and either authentication is
                    // required or hashrate, power or temperature is missing.
                    if (inspected != null && !string.IsNullOrEmpty(password) && identities[ip].Length > 0 &&
                        Payload.Text(inspected, "identity") == identities[ip] && (Payload.Flag(inspected, "authRequired") ||
                            Payload.Value(inspected, "hashrate") == null || Payload.Value(inspected, "powerWatts") == null || Payload.Value(inspected, "temperature") == null)) {
                        // Passes the expected identity to the login call.
                        try { return await api.ConnectAsync(ip, password, token, identities[ip]); }
                        catch (UnauthorizedAccessException) { rejected.TryAdd(ip, password); }
                        catch (Exception ex) when (ex is System.IO.IOException || ex is System.IO.InvalidDataException || ex is TimeoutException || ex is InvalidOperationException) { }
                    }
                    return inspected;
                }, delegate(int done, int total, Dictionary<string, object> result) { if (result != null) returned[Payload.Text(result, "ip")] = result; }, lifetime);
                List<Dictionary<string, object>> present = new List<Dictionary<string, object>>();
                foreach (string ip in targets) {
                    string password; Dictionary<string, object> inspected;
                    // The password is forgotten only if it is still the one that was tried and the
                    // identity has not changed, so a password entered through connect during the
                    // refresh survives.
                    if (rejected.TryGetValue(ip, out password) && StoredPassword(ip) == password && Payload.Text(devices[ip], "identity") == identities[ip]) passwords.Remove(ip);
                    if (!returned.TryGetValue(ip, out inspected)) {
                        Dictionary<string, object> saved = devices[ip];
                        // If a connect or a scan replaced the entry during the refresh, the newer
                        // entry is kept instead of being marked offline.
                        if (!object.ReferenceEquals(saved, original[ip])) { present.Add(saved); continue; }
                        // Copies the entry so the snapshot is not mutated, marks it offline,
                        // clears the live readings, and stamps observedAt with the current time so
                        // SaveDevice accepts it.
                        inspected = new Dictionary<string, object>(saved) { ["online"] = false, ["status"] = "Sem resposta", ["hashrate"] = null, ["powerWatts"] = null, ["temperature"] = null, ["chipTemperature"] = null, ["failureDescription"] = null, ["failureCode"] = null,
                            ["observedAt"] = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) };
                    } else {
                        Decorate(inspected);
                    }
                    SaveDevice(inspected);
                    // Adds whatever is stored, which may be newer than inspected if SaveDevice
                    // rejected it.
                    present.Add(devices[ip]);
                }
                return Payload.Obj("devices", present);
            } finally { refreshing = false; }
        }

        /// <summary>
        /// An empty password is refused before contacting the device. The password is kept only if
        /// SaveDevice accepted the returned snapshot.
        /// </summary>
        private async Task<object> ConnectAsync(Dictionary<string, object> args) {
            string ip = Target(Payload.Text(args, "ip")), password = Password(args);
            if (password.Length == 0) throw new InvalidOperationException("Informe a senha do painel dessa ASIC.");
            Dictionary<string, object> info = await api.ConnectAsync(ip, password, lifetime, Payload.Text(devices[ip], "identity"));
            Decorate(info);
            if (SaveDevice(info)) passwords[ip] = password;
            return Payload.Obj("device", info);
        }
        private async Task<object> ReadGuideProfileAsync(Dictionary<string, object> args) {
            string ip = Target(Payload.Text(args, "ip"));
            if (!Payload.Flag(devices[ip], "online")) throw new InvalidOperationException("A ASIC está offline. Consulte novamente quando responder.");
            // The stored password may be null here; it is passed on as is.
            return await api.ReadGuideProfileAsync(ip, StoredPassword(ip), lifetime, Payload.Text(devices[ip], "identity"));
        }
        /// <summary>
        /// Blocks a second read of the same lock owner and any read during a mutation. The
        /// credential is chosen in this order: the supplied password; then the verified credential,
        /// which is either a previous success or the stored session password unless that password
        /// was refused; then the factory password.
        /// </summary>
        private async Task<object> ReadPoolInfoAsync(Dictionary<string, object> args) {
            string ip = Target(Payload.Text(args, "ip")); Dictionary<string, object> device = devices[ip];
            if (!Payload.Flag(device, "online")) throw new InvalidOperationException("A ASIC está offline. Consulte novamente quando responder.");
            string identity = Identity(device), stable = Payload.Text(device, "identity"), lockOwner = stable.Length > 0 ? stable : ip + "|" + identity;
            if (mutating || !poolReads.Add(lockOwner)) throw new InvalidOperationException("Aguarde a conclusão da operação em andamento.");
            try {
                PoolAccess access;
                if (!poolAccessByDevice.TryGetValue(lockOwner, out access)) poolAccessByDevice[lockOwner] = access = new PoolAccess();
                // Without a stable identity the stored password is ignored, so reads of such
                // devices use only the supplied password, an earlier successful credential, or the
                // factory password.
                string suppliedPassword = Password(args), stored = stable.Length > 0 ? StoredPassword(ip) : null;
                string credential = suppliedPassword.Length > 0 ? suppliedPassword : VerifiedPoolCredential(access, stored);
                bool usingFactoryPassword = String.IsNullOrEmpty(credential);
                if (usingFactoryPassword) {
                    // Fails at once without contacting the device.
                    if (access.FactoryPasswordRefused) throw new UnauthorizedAccessException();
                    if (DateTime.UtcNow < access.NextFactoryAttemptAt) throw new InvalidOperationException("Aguarde alguns segundos antes de consultar a pool novamente.");
                    access.NextFactoryAttemptAt = DateTime.UtcNow.AddSeconds(15);
                    credential = VnishFactoryPassword;
                }
                try {
                    Dictionary<string, object> result = await api.ReadPoolInfoAsync(ip, credential, device, lifetime);
                    // Checked after the await, because a scan or refresh may have replaced the
                    // entry in the meantime.
                    if (Identity(devices[ip]) != identity) throw new InvalidOperationException("A identificação da ASIC mudou. Procure as máquinas novamente.");
                    // Successful credentials are remembered only for devices with a stable
                    // identity.
                    if (stable.Length > 0) access.Password = credential;
                    if (usingFactoryPassword) access.NextFactoryAttemptAt = DateTime.MinValue;
                    return result;
                } catch (UnauthorizedAccessException) {
                    RefusePoolCredential(access, credential, stored); throw;
                } catch (TimeoutException) {
                    // Wrapped so that Friendly passes this message through.
                    throw new InvalidOperationException("A ASIC demorou para responder à consulta da pool. Tente novamente.");
                }
            } finally { poolReads.Remove(lockOwner); }
        }
        /// <summary>
        /// Without preview, this only reads the slots of each device. With preview, destinations
        /// are parsed once, any old pending batch is cleared first so a failed preview leaves no
        /// usable token, and a plan is built per device. Errors are collected per device, while
        /// cancellation aborts the whole loop.
        /// </summary>
        private async Task<object> PoolsAsync(Dictionary<string, object> args, bool preview) {
            if (mutating) throw new InvalidOperationException("Aguarde a conclusão da operação em andamento.");
            if (preview) pending = null;
            List<string> targets = RequestedTargets(args);
            string password = Password(args);
            var output = new List<Dictionary<string, object>>();
            var batch = preview ? new PendingBatch() : null;
            var destinations = preview ? PoolPlanner.Parse(args) : null;
            mutating = true;
            try {
                foreach (string ip in targets) {
                    try {
                        Dictionary<string, object> device = devices[ip];
                        if (preview && Payload.Flag(device, "readOnly")) throw new InvalidOperationException(ReadOnlyDevice);
                        string stableIdentity = Payload.Text(device, "identity");
                        string stored = StoredPassword(ip);
                        PoolAccess access = null;
                        // Only reads that are not previews look up the pool credential record, and
                        // only for a stable identity.
                        if (!preview && stableIdentity.Length > 0) poolAccessByDevice.TryGetValue(stableIdentity, out access);
                        // Without a supplied password and with a record present, the verified
                        // credential is used, which may be null and then fails as unauthorized.
                        // Otherwise Credential returns the supplied or stored password, or throws.
                        string credential = password.Length == 0 && access != null ? VerifiedPoolCredential(access, stored) : Credential(ip, password);
                        if (String.IsNullOrEmpty(credential)) throw new UnauthorizedAccessException();
                        // Inspects the device again before reading. The read-only check applies
                        // only to previews, and the returned identity is saved with the batch
                        // entry.
                        string verified = await RecheckIdentity(ip, Identity(device), preview);
                        List<Dictionary<string, object>> current;
                        try { current = await api.ReadPoolsAsync(ip, credential, lifetime, stableIdentity); }
                        catch (UnauthorizedAccessException) { if (access != null) RefusePoolCredential(access, credential, stored); throw; }
                        if (!preview) { output.Add(Payload.Obj("ip", ip, "slots", current)); continue; }
                        PoolPlan plan = PoolPlanner.Build(current, destinations);
                        output.Add(Payload.Obj("ip", ip, "changes", plan.Items));
                        // Only devices with at least one change join the batch; devices without
                        // changes are still listed in the output.
                        if (plan.Changed > 0) batch.Devices.Add(new PendingDevice { Ip = ip, Password = credential, Identity = verified, Plan = plan });
                    } catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { output.Add(Payload.Obj("ip", ip, "error", Friendly(ex))); }
                }
                // When no device changed, pending stays null and the returned token is null.
                if (preview && batch.Devices.Count > 0) { batch.Expires = DateTime.UtcNow.AddMinutes(3); pending = batch; }
                return Payload.Obj("devices", output, "token", preview && pending != null ? pending.Token : null);
            } finally { mutating = false; }
        }
        /// <summary>
        /// The token must match and be unexpired. pending is cleared before the dialog, so a token
        /// works only once, even if the user declines.
        /// </summary>
        private async Task<object> ApplyAsync(string token) {
            if (mutating || poolReads.Count > 0) throw new InvalidOperationException("Aguarde a conclusão da operação em andamento.");
            PendingBatch batch = pending;
            if (batch == null || string.IsNullOrEmpty(token) || batch.Token != token || DateTime.UtcNow >= batch.Expires)
                throw new InvalidOperationException("Gere uma nova prévia para aplicar as alterações.");
            mutating = true;
            pending = null;
            var output = new List<Dictionary<string, object>>();
            try {
                int changes = batch.Devices.Sum(delegate(PendingDevice device) { return device.Plan.Changed; });
                // Lists at most eight IPs and appends a suffix when there are more.
                string list = string.Join(", ", batch.Devices.Take(8).Select(delegate(PendingDevice device) { return device.Ip; }));
                if (batch.Devices.Count > 8) list += " e outras";
                if (!confirm("Confirmar troca real de pools", string.Format("Alterar {0} posição(ões) em {1} ASIC(s)?\n\n{2}\n\nA gravação será conferida por máquina.", changes, batch.Devices.Count, list)))
                    return Payload.Obj("devices", output, "canceled", true);
                foreach (PendingDevice device in batch.Devices) {
                    try {
                        // Checks again against the identity recorded at preview time, including
                        // the read-only flag, before writing the planned before and after slots.
                        await RecheckIdentity(device.Ip, device.Identity, true);
                        List<Dictionary<string, object>> saved = await api.WritePoolsAsync(device.Ip, device.Password, device.Plan.Before, device.Plan.After, lifetime, Payload.Text(devices[device.Ip], "identity"));
                        // A restart is reported if any saved entry flags restartRequired or
                        // rebootRequired.
                        bool restart = saved.Any(delegate(Dictionary<string, object> entry) { return Payload.Flag(entry, "restartRequired") || Payload.Flag(entry, "rebootRequired"); });
                        string status = restart ? "Gravado e conferido. O firmware solicita reinício." : "Gravado e conferido pela API";
                        output.Add(Payload.Obj("ip", device.Ip, "changed", device.Plan.Changed, "status", status));
                    } catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { output.Add(Payload.Obj("ip", device.Ip, "changed", 0, "status", "Não confirmado", "error", Friendly(ex))); }
                }
                return Payload.Obj("devices", output);
            } finally { mutating = false; }
        }

        /// <summary>
        /// A rule-triggered command requires a stable identity equal to expectedIdentity. Only
        /// hash-stall with restart and chip-heat with pause are accepted; &amp;&amp; binds tighter
        /// than ||, so any other non-empty rule is rejected.
        /// </summary>
        private async Task<object> ControlAsync(Dictionary<string, object> args) {
            if (mutating) throw new InvalidOperationException("Aguarde a conclusão da operação em andamento.");
            string ip = Target(Payload.Text(args, "ip")), command = Payload.Text(args, "command");
            Dictionary<string, object> device = devices[ip];
            if (Payload.Flag(device, "readOnly")) throw new InvalidOperationException(ReadOnlyDevice);
            string identity = Payload.Text(device, "identity"), before = Identity(device);
            string rule = Payload.Text(args, "rule");
            if (rule.Length > 0 && (identity.Length == 0 || identity != Payload.Text(args, "expectedIdentity")))
                throw new InvalidOperationException("A identidade da ASIC mudou. Atualize o alerta da regra.");
            if (rule == "hash-stall" && command != "restart" || rule == "chip-heat" && command != "pause" || rule.Length > 0 && rule != "hash-stall" && rule != "chip-heat")
                throw new InvalidOperationException("A ação solicitada não pertence a essa regra.");
            double? chipLimit = null;
            if (rule == "chip-heat") {
                object supplied = Payload.Value(args, "limit");
                // The limit must be a boxed number; numeric text is rejected.
                if (!(supplied is int || supplied is double || supplied is long || supplied is decimal))
                    throw new InvalidOperationException("Informe o limite térmico da regra.");
                chipLimit = Convert.ToDouble(supplied);
                // NaN is rejected explicitly because comparisons with it are always false. The
                // accepted range is 1 to 150 inclusive.
                if (double.IsNaN(chipLimit.Value) || chipLimit.Value < 1 || chipLimit.Value > 150)
                    throw new InvalidOperationException("Revise o limite térmico da regra.");
            }
            // The map doubles as the whitelist of accepted commands.
            Dictionary<string, string> labels = new Dictionary<string, string>();
            labels.Add("pause", "Pausar mineração"); labels.Add("resume", "Retomar mineração");
            labels.Add("restart", "Reiniciar mineração"); labels.Add("reboot", "Reiniciar ASIC");
            labels.Add("locate", "Alternar identificação por LED");
            string label;
            if (!labels.TryGetValue(command, out label)) throw new InvalidOperationException("Comando indisponível.");
            // Resolved before mutating is set, so a missing password throws without holding the
            // lock.
            string password = Credential(ip, Password(args));
            mutating = true;
            try {
                // mutating is already set while the dialog is open, so no other mutation can
                // start.
                if (!confirm(label, label + " em " + ip + "?")) return Payload.Obj("accepted", false, "canceled", true);
                // Compares against the identity captured before the dialog.
                await RecheckIdentity(ip, before, true);
                return await api.ControlAsync(ip, password, command, lifetime, identity, rule, chipLimit);
            } finally { mutating = false; }
        }

        /// <summary>
        /// Trims the input and requires a local target. By default the device must also already be
        /// in devices. The trimmed IP is returned.
        /// </summary>
        private string Target(string ip, bool alreadyFound = true) {
            ip = (ip ?? "").Trim();
            if (!lan.IsLocalTarget(ip)) throw new InvalidOperationException("Use o IP de uma ASIC na rede local conectada.");
            if (alreadyFound && !devices.ContainsKey(ip)) throw new InvalidOperationException("Faça uma varredura ou conecte a ASIC antes dessa ação.");
            return ip;
        }
        internal Uri PanelOrigin(string ip) { return new Uri("http://" + Target(ip, true) + "/"); }
        private List<string> RequestedTargets(Dictionary<string, object> args) {
            return Payload.Array(args, "ips").Select(delegate(object raw) { return Target(raw as string); }).Distinct().ToList();
        }
        /// <summary>
        /// Allows an empty password and caps the length at 256; each caller decides what empty
        /// means.
        /// </summary>
        private static string Password(Dictionary<string, object> args) {
            string password = Payload.Text(args, "password");
            if (password.Length > 256) throw new InvalidOperationException("A senha informada é longa demais.");
            return password;
        }
        private string Credential(string ip, string supplied) {
            string credential = supplied.Length > 0 ? supplied : StoredPassword(ip);
            if (String.IsNullOrEmpty(credential)) throw new InvalidOperationException("Informe a senha nesta tela ou conecte à ASIC pelo menu Ações.");
            return credential;
        }
        /// <summary>
        /// A previous successful credential wins. Otherwise the session password is returned unless
        /// it equals the refused one; for example, Password null, stored "a" and refused "a" yield
        /// null, which leads to the factory path.
        /// </summary>
        private static string VerifiedPoolCredential(PoolAccess access, string sessionPassword) {
            if (sessionPassword == access.RefusedSessionPassword) sessionPassword = null;
            return access.Password == null ? sessionPassword : access.Password;
        }
        /// <summary>
        /// Each mark is set independently, so one refused credential can clear the remembered
        /// password and flag the session password at the same time.
        /// </summary>
        private static void RefusePoolCredential(PoolAccess access, string credential, string sessionPassword) {
            if (credential == VnishFactoryPassword) access.FactoryPasswordRefused = true;
            if (credential == access.Password) access.Password = null;
            if (credential == sessionPassword) access.RefusedSessionPassword = sessionPassword;
        }
        private string StoredPassword(string ip) { string password; return passwords.TryGetValue(ip, out password) ? password : null; }
        /// <summary>
        /// Compares observedAt strings ordinally, which orders round-trip timestamps that share an
        /// offset. An older snapshot is rejected with false. A changed identity drops the stored
        /// password for that IP.
        /// </summary>
        private bool SaveDevice(Dictionary<string, object> device) {
            string ip = Payload.Text(device, "ip");
            Dictionary<string, object> previous;
            if (devices.TryGetValue(ip, out previous)) {
                if (String.CompareOrdinal(Payload.Text(previous, "observedAt"), Payload.Text(device, "observedAt")) > 0)
                    return false;
                if (Identity(previous) != Identity(device)) passwords.Remove(ip);
            }
            devices[ip] = device;
            return true;
        }
        /// <summary>
        /// Falls back to model|board, and returns an empty string when either part is missing;
        /// RecheckIdentity skips the comparison when the expected value is empty.
        /// </summary>
        private static string Identity(Dictionary<string, object> device) {
            string stable = Payload.Text(device, "identity");
            if (stable.Length > 0) return stable;
            string model = Payload.Text(device, "modelCode");
            if (model.Length == 0) model = Payload.Text(device, "model");
            string board = Payload.Text(device, "board");
            return model.Length == 0 || board.Length == 0 ? "" : model + "|" + board;
        }
        private static uint SortableIp(string ip) {
            return System.Net.IPAddress.Parse(ip).GetAddressBytes().Aggregate(0u, (uint current, byte part) => current * 256u + part);
        }
        /// <summary>
        /// The model is reduced to lowercase letters and digits, so "Antminer S19" becomes
        /// "antminers19". Advice is chosen in order: read-only, then a brand match, then S19 on the
        /// two listed versions, then any other S19, then the default text.
        /// </summary>
        private static void Decorate(Dictionary<string, object> device) {
            string model = Payload.Text(device, "modelCode"); if (model.Length == 0) model = Payload.Text(device, "model");
            string normalized = new string(model.Where(Char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            string version = Payload.Text(device, "version"); string brand = Payload.Text(device, "brand");
            bool s19 = normalized == "s19" || normalized == "antminers19";
            if (Payload.Flag(device, "readOnly")) device["firmwareAdvice"] = ReadOnlyDevice;
            else if (brand.IndexOf("RalleVan", StringComparison.OrdinalIgnoreCase) >= 0) device["firmwareAdvice"] = "A ASIC informa build RalleVan. Confira as versões compatíveis no catálogo para atualizar.";
            else if (s19 && (version == "1.2.7" || version == "1.3.5")) device["firmwareAdvice"] = "S19 base: destino previsto RalleVan 1.2.7. Confirme a origem e a controladora no catálogo.";
            else if (s19) device["firmwareAdvice"] = "S19 base fora da regra de migração para 1.2.7. Confira o modelo antes de selecionar firmware.";
            else device["firmwareAdvice"] = "Confira no catálogo a versão indicada para este modelo e esta controladora.";
        }
        /// <summary>
        /// InvalidOperationException messages are passed through unchanged, which is why the
        /// handlers throw that type for text meant for the user. Every other type maps to a fixed
        /// message.
        /// </summary>
        internal static string Friendly(Exception error) {
            var invalid = error as InvalidOperationException; if (invalid != null) return invalid.Message;
            if (error is UnauthorizedAccessException) return "A ASIC não autorizou a operação com a senha informada.";
            if (error is FormatException || error is ArgumentException) return "Revise os dados informados e a rede selecionada.";
            if (error is TimeoutException || error is TaskCanceledException) return "A ASIC demorou para responder. Leia novamente antes de repetir uma gravação.";
            return "Não foi possível confirmar a resposta do equipamento.";
        }

        /// <summary>
        /// A null expected value falls back to the cached identity, and an empty one skips the
        /// comparison but still requires a response. When requiresControl is true, the read-only
        /// flag is checked on both the cached and the fresh snapshot. The fresh identity is
        /// returned.
        /// </summary>
        private async Task<string> RecheckIdentity(string ip, string expected, bool requiresControl) {
            Target(ip, true);
            if (requiresControl && Payload.Flag(devices[ip], "readOnly")) throw new InvalidOperationException(ReadOnlyDevice);
            expected = expected ?? Identity(devices[ip]);
            Dictionary<string, object> current = await api.InspectAsync(ip, null, lifetime);
            if (current == null || (expected.Length > 0 && Identity(current) != expected))
                throw new InvalidOperationException("A identidade da ASIC mudou ou não pôde ser conferida. Faça uma nova varredura.");
            if (requiresControl && Payload.Flag(current, "readOnly")) throw new InvalidOperationException(ReadOnlyDevice);
            return Identity(current);
        }
    }
}
