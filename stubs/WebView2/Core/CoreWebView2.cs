/*
 * Stand-in for the WebView2 runtime that drives Debian's Chromium: one page, in a window of its own,
 * of the headless Chromium that the controls on one profile folder share, with the WebView2 members
 * the program uses. Every request of the page is held by the DevTools
 * Fetch domain, so navigations can be cancelled, filtered requests answered by the handlers and
 * virtual host names served from their folders. Events are raised on the control's UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Microsoft.Web.WebView2.Core.DevTools;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private const string Binding = "__webviewPost";
        // window.chrome.webview, set up before the page's own scripts: postMessage goes out through
        // the DevTools binding, and what the host posts arrives as a 'message' event whose data is
        // the parsed object.
        private const string Bridge = @"(() => {
  const post = window." + Binding + @";
  delete window." + Binding + @";
  const target = new EventTarget();
  window.chrome = window.chrome || {};
  Object.defineProperty(window.chrome, 'webview', { enumerable: true, value: {
    postMessage: message => post(JSON.stringify(message)),
    addEventListener: (type, listener, options) => target.addEventListener(type, listener, options),
    removeEventListener: (type, listener, options) => target.removeEventListener(type, listener, options)
  } });
  Object.defineProperty(window, '__webviewDeliver', { value: data => target.dispatchEvent(new MessageEvent('message', { data })) });
})();";
        private static readonly object AutoAttach = new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true };
        private readonly DevTools devTools;
        private Action<string, Dictionary<string, object>, string> events;
        private string target;
        private string session;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Tuple<Regex, CoreWebView2WebResourceContext>> filters = new List<Tuple<Regex, CoreWebView2WebResourceContext>>();
        private readonly HashSet<string> popups = new HashSet<string>();
        // Sessions of the frames, workers and windows attached under this control's page.
        private readonly HashSet<string> children = new HashSet<string>();
        private bool bridge;
        private string bridgeScript;
        private string source = "about:blank";
        // Set once the page has left the blank page it starts on.
        private bool started;
        private object mainContext;
        // Network id of the main document being loaded, null when no navigation is open.
        private string navigation;
        private int navigationStatus;
        internal Action<byte[]> Frame;

        private CoreWebView2(DevTools devTools)
        {
            this.devTools = devTools;
            Settings.Changed = () => _ = ApplyBridge();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Starts Chromium for the control; post runs an action on the control's UI thread.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, Action<Action> post, int width, int height, int background)
        {
            var devTools = await DevTools.OpenAsync(environment, width, height);
            var core = new CoreWebView2(devTools);
            try
            {
                core.events = (method, data, session) => post(() => core.OnEvent(method, data, session));
                devTools.Event += core.events;
                // A window of its own keeps the page shown and painted beside the other controls'.
                core.target = Text(await devTools.Send("Target.createTarget", new { url = "about:blank", newWindow = true, width, height }), "targetId");
                core.session = Text(await devTools.Send("Target.attachToTarget", new { targetId = core.target, flatten = true }), "sessionId");
                var page = core.session;
                await Task.WhenAll(
                    devTools.Send("Page.enable", null, page),
                    devTools.Send("Network.enable", null, page),
                    devTools.Send("Runtime.enable", null, page),
                    devTools.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } }, page),
                    devTools.Send("Emulation.setFocusEmulationEnabled", new { enabled = true }, page),
                    devTools.Send("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = (background >> 16) & 255, g = (background >> 8) & 255, b = background & 255, a = 1 } }, page),
                    core.Resize(width, height),
                    devTools.Send("Page.startScreencast", new { format = "jpeg", quality = 90 }, page),
                    // New windows attach paused, so none loads anything before NewWindowRequested.
                    devTools.Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true, filter = new[] { new { type = "page" } } }),
                    // Frames of other sites run apart from the page: they attach paused too.
                    devTools.Send("Target.setAutoAttach", AutoAttach, page),
                    // Chromium saves no download: the program's handlers cancel every one.
                    devTools.Send("Browser.setDownloadBehavior", new { behavior = "deny", eventsEnabled = true }));
                await core.ApplyBridge();
                return core;
            }
            catch { core.Close(); throw; }
        }

        internal Task Resize(int width, int height)
        {
            return devTools.Send("Emulation.setDeviceMetricsOverride", new { width, height, deviceScaleFactor = 1, mobile = false }, session);
        }

        internal void Input(string method, object parameters)
        {
            _ = devTools.Send(method, parameters, session);
        }

        // The page goes with its control; Chromium ends when no other control uses it.
        internal void Close()
        {
            devTools.Event -= events;
            if (target != null) _ = devTools.Send("Target.closeTarget", new { targetId = target });
            devTools.Release();
        }

        // Like the real setting, a change reaches the page from its next navigation on.
        private async Task ApplyBridge()
        {
            if (bridge == Settings.IsWebMessageEnabled || session == null) return;
            bridge = Settings.IsWebMessageEnabled;
            if (!bridge)
            {
                _ = devTools.Send("Runtime.removeBinding", new { name = Binding }, session);
                _ = devTools.Send("Page.removeScriptToEvaluateOnNewDocument", new { identifier = bridgeScript }, session);
                return;
            }
            _ = devTools.Send("Runtime.addBinding", new { name = Binding }, session);
            bridgeScript = Text(await devTools.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }, session), "identifier");
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            filters.Add(Tuple.Create(new Regex(pattern, RegexOptions.IgnoreCase), resourceContext));
        }

        public void Navigate(string uri)
        {
            _ = devTools.Send("Page.navigate", new { url = new Uri(uri).AbsoluteUri }, session);
        }

        // The result comes back as JSON text, as JSON.stringify gives it in the page; undefined,
        // a value without JSON form and a thrown error give "null".
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var evaluated = await devTools.Send("Runtime.evaluate", new { expression = javaScript }, session);
            if (evaluated.ContainsKey("exceptionDetails")) return "null";
            var result = Get(evaluated, "result");
            var argument = new Dictionary<string, object>();
            foreach (var key in new[] { "objectId", "unserializableValue", "value" })
                if (result.ContainsKey(key)) { argument[key] = result[key]; break; }
            var json = await devTools.Send("Runtime.callFunctionOn", new {
                executionContextId = mainContext,
                functionDeclaration = "function (value) { const json = JSON.stringify(value); return json === undefined ? 'null' : json; }",
                arguments = new[] { argument },
                returnByValue = true
            }, session);
            return Text(Get(json, "result"), "value") ?? "null";
        }

        // Delivered to the current document as the parsed object, when it has the bridge.
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            var expression = "window.__webviewDeliver && window.__webviewDeliver(JSON.parse(" + DevTools.Json().Serialize(webMessageAsJson) + "))";
            _ = devTools.Send("Runtime.evaluate", new { expression }, session);
        }

        // Every control on the browser hears all of its events: each keeps to its own page, what is
        // attached under it and the windows its page opens; nothing is its own before its page is.
        private bool Mine(string method, Dictionary<string, object> data, string from)
        {
            if (target == null) return false;
            if (from != null) return from == session || children.Contains(from);
            if (method == "Target.attachedToTarget") return Text(Get(data, "targetInfo"), "openerId") == target;
            return method == "Browser.downloadWillBegin" && Text(data, "frameId") == target;
        }

        private void OnEvent(string method, Dictionary<string, object> data, string from)
        {
            // A page that no page opened is one a control made itself: it runs even when another
            // control's auto-attach holds it paused.
            if (from == null && method == "Target.attachedToTarget" && Text(Get(data, "targetInfo"), "openerId") == null)
                _ = devTools.Send("Runtime.runIfWaitingForDebugger", null, Text(data, "sessionId"));
            if (!Mine(method, data, from)) return;
            switch (method)
            {
                case "Fetch.requestPaused":
                    Paused(data, from);
                    break;
                case "Page.screencastFrame":
                    Frame?.Invoke(Convert.FromBase64String(Text(data, "data")));
                    _ = devTools.Send("Page.screencastFrameAck", new { sessionId = data["sessionId"] }, session);
                    break;
                case "Page.frameNavigated":
                    var frame = Get(data, "frame");
                    if (Text(frame, "id") != target) break;
                    source = Text(frame, "url") + Text(frame, "urlFragment");
                    // The control's history begins with its first page, as in WebView2: going back
                    // never reaches the blank page the stand-in starts on.
                    if (started || source == "about:blank") break;
                    started = true;
                    _ = devTools.Send("Page.resetNavigationHistory", null, session);
                    break;
                case "Page.navigatedWithinDocument":
                    if (Text(data, "frameId") == target) source = Text(data, "url");
                    break;
                case "Runtime.executionContextCreated":
                    var context = Get(data, "context");
                    var aux = Get(context, "auxData");
                    if (from == session && Text(aux, "frameId") == target && aux.ContainsKey("isDefault") && (bool)aux["isDefault"]) mainContext = context["id"];
                    break;
                case "Runtime.bindingCalled":
                    // Only the top document talks to the host, as with the real control.
                    if (from == session && bridge && Text(data, "name") == Binding && Equals(data["executionContextId"], mainContext))
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = Text(data, "payload") });
                    break;
                case "Network.responseReceived":
                    if (Text(data, "requestId") == navigation) navigationStatus = (int)Get(data, "response")["status"];
                    break;
                case "Network.loadingFailed":
                    if (Text(data, "requestId") == navigation) Complete(Status(Text(data, "errorText")));
                    break;
                case "Page.loadEventFired":
                    // As with the real control, a 4xx answer is no success.
                    if (from == session) Complete(navigationStatus / 100 == 4 ? CoreWebView2WebErrorStatus.Unknown : (CoreWebView2WebErrorStatus?)null);
                    break;
                case "Target.attachedToTarget":
                    Attached(data);
                    break;
                case "Browser.downloadWillBegin":
                    DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
                    break;
            }
        }

        private void Complete(CoreWebView2WebErrorStatus? error)
        {
            if (navigation == null) return;
            navigation = null;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = error == null, WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown });
        }

        // Chromium's net error names, by the parts that tell the WebView2 status, first match wins.
        private static readonly string[][] Errors = {
            new[] { "HostNameNotResolved", "NAME_NOT_RESOLVED" }, new[] { "Timeout", "TIMED_OUT" },
            new[] { "CertificateCommonNameIsIncorrect", "CERT_COMMON_NAME" }, new[] { "CertificateExpired", "CERT_DATE" },
            new[] { "CertificateIsInvalid", "CERT_" }, new[] { "CannotConnect", "CONNECTION_REFUSED", "UNREACHABLE" },
            new[] { "ConnectionReset", "CONNECTION_RESET" }, new[] { "ConnectionAborted", "CONNECTION_CLOSED" },
            new[] { "OperationCanceled", "ERR_ABORTED" }
        };

        private static CoreWebView2WebErrorStatus Status(string error)
        {
            var match = Errors.FirstOrDefault(names => names.Skip(1).Any((error ?? "").Contains));
            return match == null ? CoreWebView2WebErrorStatus.Unknown : (CoreWebView2WebErrorStatus)Enum.Parse(typeof(CoreWebView2WebErrorStatus), match[0]);
        }

        // Another page is a window the page opened: it is reported and closed, since this control
        // shows one page only. Frames and workers go on, their requests held like the page's own.
        private void Attached(Dictionary<string, object> data)
        {
            var info = Get(data, "targetInfo");
            var child = Text(data, "sessionId");
            if (Text(info, "targetId") == target) return;
            var window = Text(info, "type") == "page";
            children.Add(child);
            if (window)
            {
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = Text(info, "url") });
                popups.Add(child);
            }
            // The new window is let run (it may share the opener's paused renderer), but all its
            // requests fail in Paused until it is closed.
            _ = devTools.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } }, child);
            if (!window) _ = devTools.Send("Target.setAutoAttach", AutoAttach, child);
            _ = devTools.Send("Runtime.runIfWaitingForDebugger", null, child);
            if (window) _ = devTools.Send("Target.closeTarget", new { targetId = Text(info, "targetId") });
        }

        private void Paused(Dictionary<string, object> data, string from)
        {
            var id = Text(data, "requestId");
            var request = Get(data, "request");
            var url = Text(request, "url");
            var type = Text(data, "resourceType");
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = url + Text(request, "urlFragment") };
            var main = from == session && type == "Document" && Text(data, "frameId") == target;
            if (main) NavigationStarting?.Invoke(this, starting);
            if (popups.Contains(from) || starting.Cancel)
            {
                _ = devTools.Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }, from);
                if (starting.Cancel) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            if (main)
            {
                navigation = Text(data, "networkId");
                navigationStatus = 200;
            }
            CoreWebView2WebResourceContext context;
            if (!Enum.TryParse(type == "XHR" ? "XmlHttpRequest" : type, true, out context) || context == CoreWebView2WebResourceContext.All)
                context = CoreWebView2WebResourceContext.Other;
            if (filters.Any(filter => (filter.Item2 == CoreWebView2WebResourceContext.All || filter.Item2 == context) && filter.Item1.IsMatch(url)))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = url } };
                WebResourceRequested?.Invoke(this, requested);
                var response = requested.Response;
                if (response != null)
                {
                    var body = new MemoryStream();
                    response.Content?.CopyTo(body);
                    var headers = response.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(line => line.Contains(':'))
                        .Select(line => new { name = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim() });
                    Fulfill(id, from, response.StatusCode, response.ReasonPhrase, headers.ToArray(), body.ToArray());
                    return;
                }
            }
            Uri uri;
            string folder;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https") && folders.TryGetValue(uri.Host, out folder))
            {
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                if (!path.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(path))
                    Fulfill(id, from, 404, "Not Found", new object[0], new byte[0]);
                else
                    Fulfill(id, from, 200, "OK", new[] { new { name = "Content-Type", value = Mime(path) } }, File.ReadAllBytes(path));
                return;
            }
            _ = devTools.Send("Fetch.continueRequest", new { requestId = id }, from);
        }

        private void Fulfill(string id, string from, int status, string reason, object[] headers, byte[] body)
        {
            var fulfilled = new Dictionary<string, object> { ["requestId"] = id, ["responseCode"] = status, ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body) };
            if (!string.IsNullOrEmpty(reason)) fulfilled["responsePhrase"] = reason;
            _ = devTools.Send("Fetch.fulfillRequest", fulfilled, from);
        }

        private static readonly Dictionary<string, string> Types = new Dictionary<string, string> {
            [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".css"] = "text/css; charset=utf-8",
            [".json"] = "application/json", [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".ico"] = "image/x-icon"
        };

        private static string Mime(string path)
        {
            string type;
            return Types.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out type) ? type : "application/octet-stream";
        }
    }
}
