/*
 * Stand-in for the WebView2 runtime (the browser engine, absent here) that drives Debian's
 * Chromium: the environment finds Chromium and keeps the profile folder and the extra browser
 * arguments that each CoreWebView2 hands to the Chromium it starts; then the settings, event
 * arguments and enums that the program's handlers read or set. Only the members it uses are here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        internal readonly string AdditionalBrowserArguments;

        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        internal readonly string Browser;
        internal readonly string UserDataFolder;
        internal readonly string Arguments;

        private CoreWebView2Environment(string browser, string userDataFolder, string arguments)
        {
            Browser = browser;
            UserDataFolder = userDataFolder;
            Arguments = arguments;
        }

        // The runtime here is Debian's Chromium: looked up in browserExecutableFolder when one is
        // given, else on PATH. The arguments of WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS follow those
        // of the options, as the real runtime reads that variable too.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var folders = browserExecutableFolder != null
                ? new[] { browserExecutableFolder }
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            var browser = folders.Where(folder => folder.Length > 0).Select(folder => Path.Combine(folder, "chromium")).FirstOrDefault(File.Exists);
            if (browser == null)
                throw new WebView2RuntimeNotFoundException("Chromium was not found; install the chromium package.");
            // Without a folder the real runtime keeps its profile beside the program.
            var program = AppDomain.CurrentDomain.BaseDirectory;
            var profile = Path.GetFullPath(userDataFolder ?? Path.Combine(program, AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
            var arguments = (options?.AdditionalBrowserArguments ?? "") + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            return Task.FromResult(new CoreWebView2Environment(browser, profile, arguments.Trim()));
        }

        // headers is raw HTTP header text ("Name: value" lines); content may be null.
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers ?? "" };
        }
    }

    // What the page receives instead of the network's answer.
    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase;
        internal string Headers;
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebResourceContext
    {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
        EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved,
        OperationCanceled, RedirectFailed, UnexpectedError
    }

    // Headless Chromium has neither DevTools windows nor context menus, so only
    // IsWebMessageEnabled changes what a page gets (from its next navigation on).
    public class CoreWebView2Settings
    {
        internal Action Changed;
        private bool webMessages = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled
        {
            get { return webMessages; }
            set { webMessages = value; Changed?.Invoke(); }
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }
}
