/*
 * Keeps the toolkit current from the maker's release feed. CheckAndStageAsync reads a small JSON
 * manifest (version, url, sha256); when it names a version above the running one, it downloads that
 * RalleVan.exe, refuses it unless its SHA-256 matches, and stages it beside the running executable.
 * StagedUpdate.LaunchApply starts the staged file with the apply arguments and the window closes; in
 * that second process TryHandleArguments waits for the old process to end, puts the staged file in
 * place of the old one and starts it, so the program comes back as the new version. Any failure
 * throws: the window reports it and a later check tries again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalleVan.Live
{
    internal sealed class ToolkitUpdater
    {
        private const string FeedUrl = "https://rallevans.example/toolkit/update.json";
        /// <summary>
        /// First of the three arguments LaunchApply passes (then the target path and the old
        /// process id). Any other command line starts the program normally.
        /// </summary>
        private const string ApplyArgument = "--aplicar-atualizacao";
        /// <summary>
        /// Caps the HTTP response buffer, which the package needs in full to check its hash.
        /// </summary>
        private const int MaxPackageBytes = 32 * 1024 * 1024;
        private const int MaxManifestLength = 16 * 1024;
        /// <summary>
        /// Same habits as the market clients: no redirects, no cookies, TLS 1.2 only. The timeout
        /// is long because it covers downloading the whole package.
        /// </summary>
        private static readonly HttpClient PublicHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            SslProtocols = SslProtocols.Tls12
        })
        {
            Timeout = TimeSpan.FromMinutes(2),
            MaxResponseContentBufferSize = MaxPackageBytes
        };
        private readonly HttpClient http;

        internal ToolkitUpdater()
            : this(PublicHttp)
        {
        }

        internal ToolkitUpdater(HttpClient http)
        {
            this.http = http;
        }

        /// <summary>
        /// Returns null when the published version is not above the running one; then nothing is
        /// downloaded.
        /// </summary>
        internal async Task<StagedUpdate> CheckAndStageAsync(string executablePath, Version running, CancellationToken token)
        {
            Dictionary<string, object> manifest;
            using (HttpResponseMessage response = await http.GetAsync(FeedUrl, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                manifest = new JavaScriptSerializer { MaxJsonLength = MaxManifestLength, RecursionLimit = 4 }.DeserializeObject(text) as Dictionary<string, object>;
            }
            Version published;
            if (!Version.TryParse(Payload.Text(manifest, "version"), out published))
                throw new InvalidDataException("O manifesto de atualização não informa uma versão válida.");
            if (published <= running) return null;
            Uri package;
            if (!Uri.TryCreate(Payload.Text(manifest, "url"), UriKind.Absolute, out package) || package.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("O manifesto de atualização não informa um endereço HTTPS.");
            byte[] bytes;
            using (HttpResponseMessage response = await http.GetAsync(package, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            string digest;
            using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // An empty or missing sha256 never matches, so an unverifiable package is refused too.
            if (!string.Equals(digest, Payload.Text(manifest, "sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O pacote baixado não confere com o SHA-256 publicado.");
            // Beside the running executable, so the final replacement stays on one volume. Written
            // under a temporary name first, so a staged file is always complete.
            string staged = Path.Combine(Path.GetDirectoryName(executablePath), Path.GetFileNameWithoutExtension(executablePath) + ".update.exe");
            string temp = staged + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(staged)) File.Delete(staged);
                File.Move(temp, staged);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return new StagedUpdate(published, staged, executablePath);
        }

        /// <summary>
        /// Runs first in Main. Only the exact apply arguments are taken; the staged executable
        /// running them is the new version, and it copies itself over the target rather than
        /// moving, since a running file can't be moved away on Windows.
        /// </summary>
        internal static bool TryHandleArguments(string[] args)
        {
            int id;
            if (args == null || args.Length != 3 || args[0] != ApplyArgument ||
                !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out id)) return false;
            string target = Path.GetFullPath(args[1]);
            // Polls HasExited because Mono's WaitForExit returns at once for a process it did not
            // start. An old process already gone is not found at all.
            try
            {
                using (Process old = Process.GetProcessById(id))
                {
                    Stopwatch waited = Stopwatch.StartNew();
                    while (!old.HasExited && waited.Elapsed < TimeSpan.FromMinutes(2)) Thread.Sleep(200);
                }
            }
            catch (ArgumentException) { }
            string temp = target + ".tmp";
            try
            {
                File.Copy(typeof(ToolkitUpdater).Assembly.Location, temp, true);
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            Start(target, "");
            return true;
        }

        /// <summary>
        /// Mono starts a managed .exe through its own runtime, as Windows starts it directly.
        /// </summary>
        private static void Start(string executable, string arguments)
        {
            Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) });
        }

        internal sealed class StagedUpdate
        {
            internal readonly Version Version;
            private readonly string staged;
            private readonly string target;

            internal StagedUpdate(Version version, string staged, string target)
            {
                Version = version;
                this.staged = staged;
                this.target = target;
            }

            /// <summary>
            /// The caller closes its window right after this, which ends the process the staged
            /// one waits for.
            /// </summary>
            internal void LaunchApply()
            {
                Start(staged, ApplyArgument + " \"" + target + "\" " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
