/*
 * Opens a miner's web panel in an embedded WebView2 that can only reach that one origin, using a
 * browser profile folder under the given data directory. A status label covers the browser until
 * the first navigation succeeds, and it shows an error text if loading fails. When the form is
 * shown, the browser is set up with web messages and host objects off. New windows are suppressed,
 * and navigations or requests to any other origin are cancelled or answered with 403.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalleVan.Live
{
    internal sealed class PanelWindow : Form
    {
        private readonly Uri origin;
        private readonly string profile;
        private readonly WebView2 panel = new WebView2 { Dock = DockStyle.Fill };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = System.Drawing.Color.WhiteSmoke, BackColor = System.Drawing.Color.FromArgb(13, 22, 31), Text = "Abrindo painel VNISH…" };

        internal PanelWindow(Uri origin, string data)
        {
            this.origin = origin;
            this.profile = Path.Combine(data, "PanelBrowserProfile");
            Text = "VNISH · " + origin.Authority;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(1030, 720);
            MinimumSize = new System.Drawing.Size(480, 340);
            Controls.Add(panel);
            Controls.Add(status);
            status.BringToFront();
            Shown += Open;
        }

        private bool SameOrigin(string address)
        {
            Uri requested;
            return Uri.TryCreate(address, UriKind.Absolute, out requested)
                && Uri.Compare(origin, requested, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
        private async void Open(object sender, EventArgs args)
        {
            try
            {
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--disable-background-networking");
                var environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
                // The window can close while the environment is loading, so this stops before
                // touching disposed controls.
                if (IsDisposed) { return; }
                await panel.EnsureCoreWebView2Async(environment);
                if (IsDisposed) { return; }
                var browser = panel.CoreWebView2;
                browser.Settings.IsWebMessageEnabled = false;
                browser.Settings.AreHostObjectsAllowed = false;
                // Marking the request handled without supplying a window means no popup opens.
                browser.NewWindowRequested += delegate(object source, CoreWebView2NewWindowRequestedEventArgs child) { child.Handled = true; };
                browser.NavigationStarting += delegate(object source, CoreWebView2NavigationStartingEventArgs page) { page.Cancel = !SameOrigin(page.Uri); };
                // These filters catch every http and https request, so the handler below can
                // answer cross-origin subresources with 403 before they are sent.
                browser.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
                browser.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
                browser.WebResourceRequested += delegate(object source, CoreWebView2WebResourceRequestedEventArgs resource) {
                    if (!SameOrigin(resource.Request.Uri)) {
                        resource.Response = environment.CreateWebResourceResponse(null, 403, "Other origin", "");
                    }
                };
                browser.NavigationCompleted += delegate(object source, CoreWebView2NavigationCompletedEventArgs page) {
                    if (page.IsSuccess) { status.Hide(); }
                    else { status.Text = "O painel VNISH não respondeu ou o certificado HTTPS não foi aceito."; }
                };
                // Navigation starts only after all handlers are attached, so the first page load
                // is checked too.
                browser.Navigate(origin.AbsoluteUri);
            }
            catch (Exception) { if (!IsDisposed) { status.Text = "Não foi possível abrir a janela VNISH."; } }
        }
    }
}
