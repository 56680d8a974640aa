/*
 * Fetches a miner's workers, balance and payout totals from three pool routes in parallel and
 * merges them into one loosely typed dictionary. ReadAsync checks the coin and account, then
 * serves a 20-second cache keyed by both or calls ReadJsonAsync once per route. Any route that
 * fails, answers with a status other than 200, or returns something that is not a JSON object
 * becomes null instead of an error. Number keeps only finite, non-negative numeric values. A
 * semaphore allows one read at a time, so the cache fields are never written concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalleVan.Live {
    // Read-only Kryptex adapter over the pool's public read endpoints.
    internal sealed class KryptexPool {
        private const string Origin = "https://pool.kryptex.com/";
        /// <summary>
        /// Caps both the buffered response body and the deserializer's JSON length at 2 MiB.
        /// </summary>
        private const int ResponseLimit = 2 * 1024 * 1024;
        /// <summary>
        /// The shared static client is already initialized before any instance constructor runs, so
        /// every default instance reuses one connection pool.
        /// </summary>
        internal KryptexPool() : this(PublicClient) { }
        private readonly HttpClient http;
        /// <summary>
        /// Lets one ReadAsync at a time pass. A second caller for the same key waits, then gets the
        /// freshly cached dictionary instead of issuing another three requests.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private Dictionary<string, object> cached;
        private string cachedKey;
        private DateTime cachedThrough;
        private static readonly HashSet<string> Coins = new HashSet<string>(new[] { "btc", "bch", "bsv", "fb", "quai-sha256", "xec", "dgb" }, StringComparer.Ordinal);
        /// <summary>
        /// Requires 5 to 128 characters that start with a letter or digit, so an empty or
        /// whitespace-only account is rejected.
        /// </summary>
        private static readonly Regex AddressPattern = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9:_-]{4,127}\z", RegexOptions.CultureInvariant);
        private static readonly HttpClient PublicClient = CreateClient();

        internal KryptexPool(HttpClient http) { this.http = http; }
        private static HttpClient CreateClient() {
            // Redirects are not followed, so a 3xx answer fails the status-200 check in
            // ReadJsonAsync and yields null.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, SslProtocols = SslProtocols.Tls12, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = ResponseLimit };
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json"); return client;
        }
        internal async Task<Dictionary<string, object>> ReadAsync(string coin, string account, CancellationToken token) {
            coin = (coin ?? "").Trim().ToLowerInvariant(); account = (account ?? "").Trim();
            if (!Coins.Contains(coin) || !AddressPattern.IsMatch(account)) throw new InvalidOperationException("Informe a moeda e o endereço de mineração ou nome de usuário Kryptex.");
            string key = coin + ":" + account;
            await gate.WaitAsync(token).ConfigureAwait(false);
            try {
                // The cached dictionary instance itself is returned while UtcNow is before
                // cachedThrough.
                if (cached != null && cachedKey == key && DateTime.UtcNow < cachedThrough) return cached;
                string owner = Uri.EscapeDataString(account);
                Task<IDictionary<string, object>> workersTask = ReadJsonAsync(coin + "/api/v3/miner/workers/" + owner, token);
                Task<IDictionary<string, object>> balanceTask = ReadJsonAsync(coin + "/api/v1/miner/balance/" + owner, token);
                Task<IDictionary<string, object>> payoutsTask = ReadJsonAsync(coin + "/api/v1/miner/payouts/" + owner + "/stats", token);
                // ReadJsonAsync turns expected failures into null, so one bad route leaves the
                // other two results usable. Only a rethrown exception makes WhenAll fault.
                await Task.WhenAll(workersTask, balanceTask, payoutsTask).ConfigureAwait(false);
                IDictionary<string, object> workers = await workersTask.ConfigureAwait(false); IDictionary<string, object> balance = await balanceTask.ConfigureAwait(false); IDictionary<string, object> payouts = await payoutsTask.ConfigureAwait(false);
                var rows = new List<Dictionary<string, object>>();
                object[] results = Payload.Value(workers, "results") as object[];
                // Keeps workers whose name has 1 to 180 characters and stops adding at 1000 rows,
                // so workersTotal, taken from "count", can exceed the list length.
                if (results != null) foreach (object row in results) { IDictionary<string, object> worker = row as IDictionary<string, object>; string name = Payload.Text(worker, "worker"); if (name.Length > 0 && name.Length <= 180 && rows.Count < 1000) rows.Add(Payload.Obj("name", name, "scheme", Payload.Text(worker, "scheme"), "hashrateHs", Number(worker, "hashrate"), "shares", Number(worker, "shares"), "lastShare", Number(worker, "last_share"))); }
                double? confirmed = Number(balance, "confirmed"), unconfirmed = Number(balance, "unconfirmed"), threshold = Number(balance, "threshold"), paid = Number(payouts, "paid");
                // Fails only when every source is empty. A balance-only answer still yields a
                // result, with an empty worker list and workersAnswered false.
                if (results == null && !confirmed.HasValue && !unconfirmed.HasValue && !threshold.HasValue && !paid.HasValue) throw new InvalidOperationException("A Kryptex não retornou dados para este cadastro. Confira a moeda e o identificador e tente novamente.");
                cached = Payload.Obj("coin", coin, "workers", rows, "workersAnswered", results != null, "workersTotal", Number(workers, "count"), "confirmed", confirmed, "unconfirmed", unconfirmed, "threshold", threshold, "paid", paid, "observedAt", DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                // The 20-second cache lifetime starts after all three requests have finished.
                cachedKey = key; cachedThrough = DateTime.UtcNow.AddSeconds(20);
                return cached;
            } finally { gate.Release(); }
        }
        private async Task<IDictionary<string, object>> ReadJsonAsync(string route, CancellationToken token) {
            try {
                using (HttpResponseMessage response = await http.GetAsync(Origin + route, token).ConfigureAwait(false)) {
                    if (response.StatusCode != HttpStatusCode.OK || (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > ResponseLimit)) return null;
                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = ResponseLimit, RecursionLimit = 25 };
                    return serializer.DeserializeObject(raw) as IDictionary<string, object>;
                }
            } catch (Exception ex) {
                // Caller cancellation always propagates. An HttpClient timeout surfaces as
                // OperationCanceledException while the token is not cancelled, so it becomes null
                // like a malformed body. Other exception types propagate.
                if (token.IsCancellationRequested || !(ex is HttpRequestException || ex is OperationCanceledException || ex is InvalidOperationException || ex is ArgumentException || ex is FormatException)) throw;
                return null;
            }
        }
        private static double? Number(IDictionary<string, object> data, string key) {
            object value = Payload.Value(data, key);
            // Only boxed numeric types count. A quoted value such as "12.5" arrives as a string
            // and yields null.
            if (!(value is int || value is double || value is long || value is decimal)) return null;
            double number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            // Negative, NaN and infinite values become null, so -3 reads as absent rather than
            // zero.
            return !double.IsInfinity(number) && !double.IsNaN(number) && number >= 0 ? (double?)number : null;
        }
    }
}
