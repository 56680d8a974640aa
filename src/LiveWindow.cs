/*
 * Hosts a local web interface inside a WebView2 control and bridges its JSON messages to native
 * actions: market and pool queries, remote devices, device panels, notices, voice, Windows startup
 * and updates. The page is served from a folder mapped to a virtual host, and the browser may not
 * navigate anywhere else. Each request from the page carries an id and an action. Receive
 * validates the request, RunCompleteAction routes it, and every reply or event goes back through
 * Send. A background updater waits until no request is running before it applies a staged version
 * and closes the window. When an environment variable is set, the window runs a scripted self test
 * instead, writes PASS or FAIL to a file and exits.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RalleVan.Live {
    /// <summary>
    /// Main window. The constructor only builds controls. The browser, the session and the timers
    /// are created once the form is first shown, so most fields stay null or stopped until
    /// InitializeWebView has finished.
    /// </summary>
    internal sealed class LiveWindow : Form {
        private const string ApplicationHost = "toolkit-rallevan.test";
        /// <summary>
        /// The only URI the browser may navigate to, the only request it may load without a 403,
        /// and the only source whose messages are accepted.
        /// </summary>
        private const string Page = "https://" + ApplicationHost + "/app.html";
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr handle,
            int attribute,
            ref int value,
            int size
        );
        /// <summary>
        /// Folder for the browser profile and the self-test result file; it is also handed to every
        /// panel window.
        /// </summary>
        private readonly string data;
        /// <summary>
        /// Folder that is served under ApplicationHost.
        /// </summary>
        private readonly string web;
        /// <summary>
        /// Cancelled when the form closes. Every pending network call and delay sees this token,
        /// and Send stops posting once it is cancelled.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly VnishClient api = new VnishClient();
        private readonly MarketQuote market = new MarketQuote();
        private readonly MarketRank marketRank = new MarketRank();
        private readonly AlertVoice alertVoice = new AlertVoice();
        private readonly KryptexPool kryptex = new KryptexPool();
        private readonly ToolkitUpdater updater = new ToolkitUpdater();
        /// <summary>
        /// 1800000 ms is 30 minutes between automatic update checks.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 1800000 };
        /// <summary>
        /// Fires every 20 s, but the page only hears about it while this window is minimized or not
        /// active.
        /// </summary>
        private readonly System.Windows.Forms.Timer backgroundTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        private readonly RemoteDevices remote;
        /// <summary>
        /// Self-test mode is on only when the variable is exactly "1".
        /// </summary>
        private readonly bool selfTest = Environment.GetEnvironmentVariable("RALLEVAN_LIVE_SELF_TEST") == "1";
        private readonly LocalDiscovery lan = new LocalDiscovery();
        private readonly Label loading;
        private readonly WebView2 view;
        private LiveSession session;
        private DesktopNotice desktopNotice;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first notice is never grouped.
        /// </summary>
        private DateTime lastNoticeAt;
        private bool checkingUpdate;
        /// <summary>
        /// Number of page requests still being handled. BeginUpdate will not apply an update while
        /// this is above zero.
        /// </summary>
        private int pendingRequests;

        public LiveWindow(string data, string web) {
            this.data = data;
            this.web = web;
            remote = new RemoteDevices(api, closing.Token);
            // Each tick calls BeginUpdate, whose own guard skips the tick if a check is already
            // running.
            updateTimer.Tick += (sender, args) => BeginUpdate();
            backgroundTimer.Tick += (sender, args) => {
                if (WindowState == FormWindowState.Minimized || ActiveForm != this) {
                    Send(Payload.Obj("event", "background-tick"));
                }
            };
            var background = Color.FromArgb(11, 17, 24);
            Text = Program.Title;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1250, 840);
            MinimumSize = new Size(570, 470);
            BackColor = background;
            // The icon is cloned because the stream and the icon loaded from it are disposed when
            // the using blocks end.
            using (var stream = Program.Resource("rallevan.ico")) using (var icon = new Icon(stream))
                Icon = (Icon)icon.Clone();

            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = background };
            loading = new Label {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = background,
                ForeColor = Color.FromArgb(0xff, 0xbf, 0x67),
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Text = "Iniciando RalleVan…"
            };
            Controls.Add(view);
            // The label is added after the view and brought to front, so it covers the browser
            // until a successful navigation hides it.
            Controls.Add(loading);
            loading.BringToFront();
            // Browser setup waits for Shown, so the window is visible with the loading text while
            // WebView2 starts.
            Shown += InitializeWebView;
        }

        protected override void OnHandleCreated(EventArgs args) {
            base.OnHandleCreated(args);
            var useDarkMode = 1;
            // Runs on every handle creation, so the attribute is set again if WinForms recreates
            // the handle.
            DwmSetWindowAttribute(Handle, 20, ref useDarkMode, sizeof(int));
        }

        protected override void OnFormClosed(FormClosedEventArgs args) {
            // Cancellation comes first, so in-flight requests, the update wait loop and Send stop
            // before the timers and clients are disposed.
            closing.Cancel();
            updateTimer.Dispose();
            backgroundTimer.Dispose();
            alertVoice.Dispose();
            if (desktopNotice != null && !desktopNotice.IsDisposed) desktopNotice.Close();
            api.Dispose();
            base.OnFormClosed(args);
        }

        /// <summary>
        /// async void event handler: every failure must be caught here. Each await may finish after
        /// the user has closed the window, hence the IsDisposed checks.
        /// </summary>
        private async void InitializeWebView(object sender, EventArgs args) {
            try {
                var options = new CoreWebView2EnvironmentOptions("--disable-background-networking");
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "BrowserProfile"), options);
                if (IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                var core = view.CoreWebView2;
                // DenyCors lets the page read its own files from the mapped folder.
                core.SetVirtualHostNameToFolderMapping(ApplicationHost, web, CoreWebView2HostResourceAccessKind.DenyCors);
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsWebMessageEnabled = true;
                // Marking new windows as handled and opening nothing keeps popups from leaving the
                // single page.
                core.NewWindowRequested += (source, request) => request.Handled = true;
                // Any navigation except the exact Page URI is cancelled, including reloads that
                // add a query or fragment.
                core.NavigationStarting += (source, request) => request.Cancel = request.Uri != Page;
                core.DownloadStarting += (source, request) => request.Cancel = true;
                core.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
                core.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (source, request) => {
                    // Every http or https request whose URI is not exactly Page gets a 403
                    // response built here instead of reaching the network.
                    if (request.Request.Uri != Page)
                        request.Response = environment.CreateWebResourceResponse(null, 403, "Local interface", "");
                };
                // The session is given Send for replies and events, Confirm for yes/no dialogs,
                // and OpenBrowser for links. It must exist before any message arrives, so it is
                // created before WebMessageReceived is hooked.
                session = new LiveSession(
                    lan,
                    api,
                    closing.Token,
                    Send,
                    Confirm,
                    uri => OpenBrowser(uri)
                );
                core.WebMessageReceived += Receive;
                core.NavigationCompleted += async (source, navigation) => {
                    // On failure the loading label stays visible with the error text, and in
                    // self-test mode the result file is written.
                    if (!navigation.IsSuccess) {
                        loading.Text = "Erro ao carregar a interface do Toolkit.";
                        if (selfTest) FinishTest("FAIL: " + navigation.WebErrorStatus);
                        return;
                    }
                    loading.Hide();
                    // In self-test mode the timers and update checks never start.
                    if (selfTest) await RunTest(core);
                    else {
                        updateTimer.Start();
                        backgroundTimer.Start();
                        // Checks for updates at once instead of waiting 30 minutes for the first
                        // timer tick.
                        BeginUpdate();
                    }
                };
                core.Navigate(Page);
            } catch (WebView2RuntimeNotFoundException) {
                loading.Text = "Instale o Microsoft Edge WebView2 Runtime para abrir o Toolkit RalleVan.";
                if (selfTest) FinishTest("FAIL: " + loading.Text);
            } catch (Exception error) {
                // Closing the window during setup can make the awaits throw; in that case nothing
                // is shown.
                if (IsDisposed) return;
                loading.Text = "Não foi possível carregar o Toolkit.\n" + error.Message;
                if (selfTest) FinishTest("FAIL: " + error);
            }
        }

        /// <summary>
        /// async void bridge entry point. Messages from any other source, or after disposal, are
        /// ignored without a reply.
        /// </summary>
        private async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs message) {
            if (message.Source != Page || IsDisposed) return;
            var json = message.WebMessageAsJson;
            // The length is checked before parsing, and the serializer limits repeat the check
            // along with nesting depth.
            if (json.Length > 65536) return;
            object id = null;
            var active = false;
            try {
                var serializer = new JavaScriptSerializer {
                    MaxJsonLength = 65536,
                    RecursionLimit = 16
                };
                var envelope = serializer.DeserializeObject(json) as Dictionary<string, object>;
                id = Payload.Value(envelope, "id");
                // A request whose id is missing or not a string or integer gets no reply at all,
                // not even an error, because the page could not match one.
                if (!(id is string || id is int || id is long)) return;
                var action = Payload.Text(envelope, "action");
                // During the self test only a small whitelist of actions runs; any other action
                // throws and is answered with an error.
                if (selfTest && !new[] {"networks", "scan", "cancelScan", "notice", "windowsStartupStatus"}.Contains(action))
                    throw new InvalidOperationException("Comando não disponível durante o teste interno.");
                var args = Payload.Value(envelope, "args") as Dictionary<string, object>;
                // In self-test mode a scan never runs. A given range is still resolved so invalid
                // targets throw and come back as errors; otherwise an empty result with zero
                // scanned is returned.
                if (selfTest && action == "scan") {
                    if (Payload.Text(args, "range").Length > 0) lan.ResolveTargets(Payload.Text(args, "range"));
                    Send(Payload.Obj("id", id, "ok", true, "result", Payload.Obj("devices", new object[0], "scanned", 0)));
                    return;
                }
                // active records that pendingRequests was incremented, so finally decrements it
                // only for requests that got that far, failures included.
                active = true;
                pendingRequests++;
                var result = await RunCompleteAction(action, args);
                Send(Payload.Obj("id", id, "ok", true, "result", result));
            } catch (Exception error) {
                // Error replies carry a friendly message and the code "auth" for
                // UnauthorizedAccessException, "operation" for anything else. An error before the
                // id was parsed sends nothing.
                if (id != null) Send(Payload.Obj("id", id, "ok", false, "error", LiveSession.Friendly(error), "code", error is UnauthorizedAccessException ? "auth" : "operation"));
            } finally {
                if (active) pendingRequests--;
            }
        }

        /// <summary>
        /// Actions handled by the window itself are listed here; any other name is passed to the
        /// session, which decides whether it is valid.
        /// </summary>
        private async Task<object> RunCompleteAction(string action, Dictionary<string, object> args) {
            switch (action) {
                case "marketQuote": return await market.GetAsync(closing.Token);
                case "marketRank": return await marketRank.GetAsync(closing.Token);
                case "revenueRates": return await RevenueRates.Read(closing.Token);
                case "openMarketRankSource":
                    OpenBrowser("https://coin-spectrum.com/mining/");
                    return Payload.Obj("opened", true);
                case "openRalleVan":
                    OpenBrowser("https://rallevans.example/");
                    return Payload.Obj("opened", true);
                case "openMinerTester":
                    OpenBrowser("https://rallevans.example/minertester/");
                    return Payload.Obj("opened", true);
                case "kryptexPool":
                    return await kryptex.ReadAsync(Payload.Text(args, "coin"), Payload.Text(args, "account"), closing.Token);
                case "openPanelWindow":
                    // The session turns the IP into the panel origin and may throw, in which case
                    // no window opens and an error reply is sent.
                    OpenPanel(session.PanelOrigin(Payload.Text(args, "ip")));
                    return Payload.Obj("opened", true);
                case "remoteAdd":
                    return await remote.AddAsync(args);
                case "remoteRefresh":
                    return await remote.RefreshAsync(Payload.Text(args, "id"));
                case "remoteRemove":
                    return remote.Remove(Payload.Text(args, "id"));
                case "remotePanel":
                    OpenPanel(remote.Panel(Payload.Text(args, "id")));
                    return Payload.Obj("opened", true);
                case "notice":
                    return ShowNotice(args);
                case "voiceStatus":
                    return alertVoice.Status();
                case "voiceConfigure":
                    return alertVoice.Configure(Payload.Flag(args, "enabled"));
                case "windowsStartupStatus":
                    return WindowsStartup.Status();
                case "windowsStartupConfigure":
                    // The value must be a real boolean. A missing, string or numeric value gives
                    // null here and is rejected, instead of Flag quietly treating it as false.
                    if (Payload.Value(args, "enabled") as bool? == null) throw new ArgumentException("Escolha se o Toolkit deve iniciar com o Windows.");
                    return WindowsStartup.Configure(Payload.Flag(args, "enabled"));
                case "checkUpdate":
                    // Replies at once while the check runs in the background. If a check is
                    // already running, BeginUpdate does nothing and the reply still says checking.
                    BeginUpdate();
                    return Payload.Obj("checking", true);
                default:
                    return await session.RunAsync(action, args);
            }
        }

        private void OpenPanel(Uri origin) {
            // Each call opens a separate window, shown as an owned window of this form.
            var panel = new PanelWindow(origin, data);
            panel.Show(this);
        }

        /// <summary>
        /// Checks the notice, queues speech, then throttles the popup and sound. The self test
        /// stops after the checks, so no sound, voice or popup happens.
        /// </summary>
        private object ShowNotice(Dictionary<string, object> args) {
            var title = Payload.Text(args, "title");
            var detail = Payload.Text(args, "detail");
            // The title must be 1 to 100 characters and the detail at most 250; otherwise an error
            // goes back to the page.
            if (title.Length == 0 || title.Length > 100 || detail.Length > 250)
                throw new InvalidOperationException("O aviso recebido é inválido.");
            if (selfTest) return Payload.Obj("accepted", true);
            var testNotice = Payload.Flag(args, "test");
            // Speech is queued before the throttle check, so grouped notices are still handed to
            // the voice queue.
            alertVoice.Enqueue(Payload.Text(args, "speech"), testNotice);
            var now = DateTime.UtcNow;
            // Notices within 6 s of the last shown one are grouped: one shown at 0 s makes a
            // notice at 4 s grouped, and one at 7 s is shown. Grouped notices do not move the
            // window.
            if (lastNoticeAt.AddSeconds(6) > now) return Payload.Obj("accepted", true, "grouped", true);
            lastNoticeAt = now;
            if (Payload.Flag(args, "sound")) SystemSounds.Exclamation.Play();
            // A desktop popup appears only when the user is not looking at this window. A new one
            // replaces the previous one, so at most one is open.
            if (ActiveForm != this || WindowState == FormWindowState.Minimized) {
                if (desktopNotice != null && !desktopNotice.IsDisposed) desktopNotice.Close();
                var id = Payload.Text(args, "recordId");
                // Any route other than "automation" becomes "monitor", so the event sent back only
                // ever holds one of these two values.
                var route = Payload.Text(args, "route") == "automation" ? "automation" : "monitor";
                desktopNotice = new DesktopNotice(Screen.FromControl(this), title, detail, () => {
                    // Clicking the popup brings the window back and tells the page which record
                    // and route to open.
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                    Send(Payload.Obj(
                        "event", "notice-open",
                        "recordId", id,
                        "route", route,
                        "test", testNotice));
                });
                desktopNotice.Show();
            }
            return Payload.Obj("accepted", true);
        }

        private void UpdateStatus(string message) {
            Send(Payload.Obj("event", "update-status", "message", message));
        }

        /// <summary>
        /// Runs on the UI thread. checkingUpdate lets only one check run at a time, whether a
        /// timer, the page or startup started it.
        /// </summary>
        private async void BeginUpdate() {
            if (selfTest || checkingUpdate || IsDisposed) return;
            checkingUpdate = true;
            try {
                UpdateStatus("Consultando atualizações…");
                var assembly = typeof(Program).Assembly;
                var staged = await updater.CheckAndStageAsync(
                    assembly.Location,
                    assembly.GetName().Version,
                    closing.Token);
                if (staged == null) {
                    UpdateStatus("Nenhuma versão nova publicada");
                    return;
                }
                UpdateStatus("Versão " + staged.Version + " pronta. Aguardando o fim das operações.");
                // Waits at least one 1.8 s round, then keeps waiting while a page request is
                // running or another form of this application is active, such as a confirm box or
                // a panel window.
                do
                    await Task.Delay(1800, closing.Token);
                while (pendingRequests > 0 || (ActiveForm != null && ActiveForm != this));
                // The window may have been closed while waiting; then the staged update is not
                // launched.
                if (IsDisposed) return;
                staged.LaunchApply();
                // The window closes right after the apply step starts.
                Close();
            } catch (OperationCanceledException) {
            } catch (Exception) {
                // Any other failure is reported to the page, and the flag is reset so a later
                // check can run.
                UpdateStatus("Atualização indisponível · clique para tentar de novo");
            } finally {
                checkingUpdate = false;
            }
        }

        /// <summary>
        /// Can be called from any thread. Calls off the UI thread are queued to it with
        /// BeginInvoke. If the handle is already gone that throws InvalidOperationException, and
        /// the message is dropped.
        /// </summary>
        private void Send(Dictionary<string, object> payload) {
            if (IsDisposed || closing.IsCancellationRequested) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(() => Send(payload))); }
                catch (InvalidOperationException) { }
                return;
            }
            // Outgoing messages may be up to 2 MB of JSON and nest up to 30 levels, well above the
            // limits on incoming ones.
            var json = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 30 }.Serialize(payload);
            view.CoreWebView2.PostWebMessageAsJson(json);
        }

        private bool Confirm(string title, string message) {
            // Modal to this window with No as the default button, so pressing Enter declines; only
            // an explicit Yes returns true.
            return MessageBox.Show(
                this,
                message,
                title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2
            ) == DialogResult.Yes;
        }

        private static void OpenBrowser(string url) {
            // Shell execution opens the URL with the system's default handler. Mono before 6.12
            // cannot shell-execute a URL on Linux, so there the desktop's opener is started itself.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Each step runs a script in the page and compares the JSON-encoded result with the string
        /// "true"; the first failure writes its FAIL line and stops.
        /// </summary>
        private async Task RunTest(CoreWebView2 core) {
            try {
                // Gives the page time to finish its start-up views before the checks run.
                await Task.Delay(2700);
                var isRalleVan = await core.ExecuteScriptAsync(
                    "Boolean(window.chrome?.webview && document.body.innerText.includes('Procurar ASICs') && document.body.innerText.includes('VNISH'))"
                );
                if (isRalleVan != "true") {
                    FinishTest("FAIL: interface não abriu no host nativo.");
                    return;
                }
                var logoIsVisible = await core.ExecuteScriptAsync(
                    "Boolean(document.querySelector('[data-view=start]')?.hidden && document.querySelector('[data-view=launch] .tm-launch-image img')?.naturalWidth === 623 && document.querySelectorAll('[data-nav]').length === 14 && document.querySelectorAll('.tm-nav-icon > svg').length === 15)"
                );
                if (logoIsVisible != "true") {
                    FinishTest("FAIL: abertura ou menu do Completo.");
                    return;
                }
                var manualFleetIsVisible = await core.ExecuteScriptAsync(
                    "Boolean(!document.querySelector('[data-view=overview]')?.hidden && !document.querySelector('[data-ui=sidebar]')?.hidden && document.querySelector('[data-ui=manual-overview]')?.textContent.includes('Procurar ASICs'))"
                );
                if (manualFleetIsVisible != "true") {
                    FinishTest("FAIL: entrada automática após a varredura.");
                    return;
                }
                var windowsStartupIsReady = await core.ExecuteScriptAsync(
                    "Boolean(document.querySelector('[data-ui=startup-windows]')?.title && document.querySelector('[data-ui=startup-state]')?.textContent)"
                );
                if (windowsStartupIsReady != "true") {
                    FinishTest("FAIL: consulta de inicialização com o Windows.");
                    return;
                }
                var ownEarningsIsManual = await core.ExecuteScriptAsync(
                    "(()=>{const price=document.querySelector('[data-ov=hashprice]');if(!price)return false;price.value='0,125';price.dispatchEvent(new Event('input',{bubbles:true}));return price.getAttribute('aria-invalid')==='false'&&document.querySelector('[data-ov=market-status]').textContent.includes('Cotação manual')&&document.querySelector('[data-ov=daily]').textContent==='—';})()"
                );
                if (ownEarningsIsManual != "true") {
                    FinishTest("FAIL: receita estimada com entrada manual e frota vazia.");
                    return;
                }
                var launchReplays = await core.ExecuteScriptAsync(
                    "(()=>{document.querySelector('[data-ui=replay-launch]').click();const visible=!document.querySelector('[data-view=launch]').hidden;document.querySelector('[data-launch=skip]').click();return visible&&!document.querySelector('[data-view=overview]').hidden;})()"
                );
                if (launchReplays != "true") {
                    FinishTest("FAIL: repetição da abertura.");
                    return;
                }
                var poolAreaOpens = await core.ExecuteScriptAsync(
                    "(()=>{document.querySelector('[data-nav=poolinfo]').click();return !document.querySelector('[data-view=poolinfo]').hidden&&document.querySelector('[data-view=overview]').hidden;})()"
                );
                if (poolAreaOpens != "true") {
                    FinishTest("FAIL: navegação para a área Pool.");
                    return;
                }
                var automation = await core.ExecuteScriptAsync(
                    "(()=>{document.querySelector('[data-nav=automation]').click();return !document.querySelector('[data-view=automation]').hidden&&document.querySelector('[data-view=poolinfo]').hidden;})()"
                );
                if (automation != "true") {
                    FinishTest("FAIL: navegação para Regras da frota.");
                    return;
                }
                var notice = await core.ExecuteScriptAsync(
                    "(()=>{document.querySelector('[data-ui=notice-test]').click();return Boolean(document.querySelector('[data-notice-key=notice-test]')&&!document.querySelector('[data-alert=stack]').hidden);})()"
                );
                if (notice != "true") {
                    FinishTest("FAIL: cartão de aviso sobreposto.");
                    return;
                }
                var achievements = await core.ExecuteScriptAsync(
                    "(()=>{document.querySelector('[data-nav=achievements]').click();return !document.querySelector('[data-view=achievements]').hidden&&document.querySelectorAll('[data-achievement]').length===8&&document.querySelector('[data-ui=notice-voice]')!==null;})()"
                );
                if (achievements != "true") {
                    FinishTest("FAIL: conquistas ou controle de voz.");
                    return;
                }
                // Posts a real scan request through the bridge with a public target and records
                // whether the reply is an error. In self-test mode Receive passes the range to
                // ResolveTargets, so a rejected target comes back with ok false.
                await core.ExecuteScriptAsync(
                    "(()=>{window.__qaLabResult=null; const listener=e=>{if(e.data.id==='qa-scope'){window.__qaLabResult=Boolean(e.data.error&&!e.data.ok);chrome.webview.removeEventListener('message',listener);}};chrome.webview.addEventListener('message',listener);chrome.webview.postMessage({id:'qa-scope',action:'scan',args:{range:'8.8.8.8'}});})()"
                );
                // The reply must arrive within this delay, or __qaLabResult is still null and the
                // test fails.
                await Task.Delay(550);
                var bridgeIsProtected = await core.ExecuteScriptAsync("window.__qaLabResult");
                FinishTest(bridgeIsProtected == "true"
                    ? "PASS: interface WebView2, ponte nativa e bloqueio de alvo público."
                    : "FAIL: validação da ponte nativa.");
            } catch (Exception error) {
                FinishTest("FAIL: " + error.Message);
            }
        }

        /// <summary>
        /// Writes the result as UTF-8 to the data folder, replacing any earlier result, and closes
        /// the window so the test run ends.
        /// </summary>
        private void FinishTest(string output) {
            File.WriteAllText(Path.Combine(data, "native-check.txt"), output, Encoding.UTF8);
            Close();
        }
    }
}
