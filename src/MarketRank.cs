/*
 * Downloads a mining feed and a currency feed in parallel, keeps SHA-256 and SHA-256d coins, and
 * ranks them by daily earnings per TH/s, priced in reais when a recent BRL rate exists and in
 * dollars otherwise. GetAsync runs one call at a time behind a semaphore, reuses the cached result
 * until the refresh time passes, and falls back to the last result, marked stale, when a refresh
 * fails. The cached result is only served while its mining data is at most 18 hours old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalleVan.Live {
    sealed class MarketRank {
        internal const string MiningUrl = "https://coin-spectrum.com/api/v1/mining.json";
        internal const string FxUrl = "https://coin-spectrum.com/api/v1/global.json";
        const string Unavailable = "A comparação de moedas SHA-256 está indisponível. Tente novamente.";
        /// <summary>
        /// Caps both the buffered response body and the JSON length accepted by the deserializer.
        /// </summary>
        const int MaxBytes = 512 * 1024;
        static readonly TimeSpan MaxMiningAge = TimeSpan.FromHours(18);
        static readonly Regex Symbol = new Regex("^[A-Z0-9]{2,12}$", RegexOptions.CultureInvariant);
        static readonly HttpClient DefaultClient = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false, UseDefaultCredentials = false, UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            SslProtocols = SslProtocols.Tls12
        }) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = MaxBytes };
        readonly HttpClient client;
        readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Allows one GetAsync at a time, so overlapping calls never download twice or interleave
        /// writes to cache, snapshotAt, refreshAfter and stale.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        Dictionary<string, object> cache;
        DateTimeOffset snapshotAt, refreshAfter;
        bool stale;

        internal MarketRank() : this(DefaultClient, () => DateTimeOffset.UtcNow) {}
        internal MarketRank(HttpClient client, Func<DateTimeOffset> clock) { this.client = client; this.clock = clock; }
        internal async Task<object> GetAsync(CancellationToken cancellationToken) {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                var now = clock();
                // Before the throttle window ends, no request is made: the cached result is served
                // if still fresh, otherwise the call fails.
                if (now < refreshAfter) {
                    if (cache != null && Fresh(snapshotAt, now, MaxMiningAge)) return Result();
                    throw new InvalidOperationException(Unavailable);
                }
                try {
                    var miningTask = Download(MiningUrl, cancellationToken);
                    var fxTask = GetFx(cancellationToken);
                    // The mining and FX downloads run at the same time; a failed FX download does
                    // not fail this wait, because GetFx turns it into null.
                    await Task.WhenAll(miningTask, fxTask).ConfigureAwait(false);
                    cache = Build(await miningTask.ConfigureAwait(false), await fxTask.ConfigureAwait(false), clock(), out var observedAt);
                    snapshotAt = observedAt; stale = false;
                    // A BRL result is kept for 10 minutes and a USD result for 2, so a missing
                    // rate is retried sooner.
                    refreshAfter = clock().AddMinutes(Payload.Text(cache, "currency") == "BRL" ? 10 : 2);
                    return Result();
                } catch (Exception error) {
                    // Caller cancellation and errors outside the feed-error list are rethrown
                    // without touching the throttle or the stale flag.
                    if (cancellationToken.IsCancellationRequested || !FeedError(error)) throw;
                    // Any other failure blocks retries for one minute and marks later results
                    // stale until a refresh succeeds.
                    refreshAfter = clock().AddMinutes(1); stale = true;
                    if (cache != null && Fresh(snapshotAt, clock(), MaxMiningAge)) return Result();
                    throw new InvalidOperationException(Unavailable, error);
                }
            } finally { gate.Release(); }
        }
        Dictionary<string, object> Result() {
            // Returns a new top-level dictionary, so adding the stale flag never changes the
            // cached entries.
            return new Dictionary<string, object>(cache) { ["stale"] = stale };
        }
        async Task<IDictionary<string, object>> Download(string url, CancellationToken cancellationToken) {
            using (var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 32 };
                return serializer.DeserializeObject(text) as IDictionary<string, object>;
            }
        }
        async Task<IDictionary<string, object>> GetFx(CancellationToken cancellationToken) {
            try {
                return await Download(FxUrl, cancellationToken).ConfigureAwait(false);
            } catch (Exception error) {
                // FX problems return null so that ranking can continue in US dollars.
                if (cancellationToken.IsCancellationRequested || !FeedError(error)) throw;
                return null;
            }
        }
        static Dictionary<string, object> Build(IDictionary<string, object> mining, IDictionary<string, object> fx,
                                                DateTimeOffset now, out DateTimeOffset observedAt) {
            observedAt = PublishedAt(mining);
            // The mining feed must name the expected api and endpoint and be fresh; an unparseable
            // timestamp becomes MinValue and fails the freshness check.
            if (Payload.Text(mining, "api") != "coin-spectrum" || Payload.Text(mining, "endpoint") != "mining" ||
                !Fresh(observedAt, now, MaxMiningAge))
                throw new InvalidOperationException(Unavailable);
            var fxAt = PublishedAt(fx);
            // A rate is taken from the first BRL row, and only if the FX feed is under three days
            // old; otherwise it is 0, and a missing or non-numeric perUsd gives 0 or NaN, which
            // Positive rejects, so prices stay in USD.
            var rate = Fresh(fxAt, now, TimeSpan.FromDays(3))
                ? Payload.Array(fx, "fx").OfType<IDictionary<string, object>>()
                    .Where(row => Payload.Text(row, "code") == "BRL")
                    .Select(row => Number(row, "perUsd")).FirstOrDefault()
                : 0;
            bool brl = Positive(rate);
            var currency = brl ? "BRL" : "USD";
            var multiplier = brl ? rate : 1;
            var coins = new List<Dictionary<string, object>>();
            foreach (var item in Payload.Array(mining, "coins").OfType<IDictionary<string, object>>()) {
                var coin = Payload.Text(item, "symbol"); var name = Payload.Text(item, "name"); var algorithm = Payload.Text(item, "algorithm");
                if (algorithm != "SHA-256" && algorithm != "SHA-256d") continue;
                if (Payload.Text(item, "hashrate_unit") != "H/s" || Payload.Flag(item, "quiet")) continue;
                if (!Symbol.IsMatch(coin) || name.Length == 0 || name.Length > 80) continue;
                double price = Number(item, "price_usd") * multiplier;
                // The per-H/s daily value is scaled to one TH/s: 5e-14 USD becomes 0.05 USD, or
                // 0.25 at a rate of 5.
                double hashprice = Number(item, "usd_per_unit_day") * 1e12 * multiplier;
                // Number returns NaN for missing or non-numeric fields, and NaN fails Positive, so
                // such coins are skipped.
                if (!Positive(price) || !Positive(hashprice) || !Positive(Number(item, "hashrate"))) continue;
                coins.Add(Payload.Obj("coin", coin, "name", name, "price", price,
                    "hashprice", hashprice, "mergeMined", Payload.Flag(item, "merge_mined")));
            }
            // Sorting before grouping keeps, for each duplicate symbol, its highest-hashprice
            // entry, and the groups come out in the order of those best entries, so the list stays
            // ranked.
            var ranked = coins.OrderByDescending(coin => (double)coin["hashprice"])
                .ThenBy(coin => Payload.Text(coin, "coin"), StringComparer.Ordinal)
                .GroupBy(coin => Payload.Text(coin, "coin"), StringComparer.Ordinal)
                .Select(group => group.First()).ToList();
            if (ranked.Count == 0) throw new InvalidOperationException(Unavailable);
            // count is the number of distinct ranked coins, while only the top eight are returned.
            return Payload.Obj("currency", currency, "observedAt", observedAt.ToString("o"),
                "fxAt", brl ? fxAt.ToString("o") : null, "count", ranked.Count,
                "coins", ranked.Take(8).ToArray());
        }
        static DateTimeOffset PublishedAt(IDictionary<string, object> data) {
            DateTimeOffset date;
            return DateTimeOffset.TryParse(Payload.Text(data, "generated_at"),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date)
                ? date : DateTimeOffset.MinValue;
        }
        static bool Fresh(DateTimeOffset date, DateTimeOffset now, TimeSpan maxAge) {
            var age = now - date;
            // A timestamp up to ten minutes ahead of now is accepted to tolerate clock skew;
            // anything older than maxAge is rejected.
            return age >= TimeSpan.FromMinutes(-10) && age <= maxAge;
        }
        static bool FeedError(Exception error) {
            // These are the failures treated as a feed problem, including timeouts surfaced as
            // OperationCanceledException and the InvalidOperationException that Build throws.
            return error is HttpRequestException || error is OperationCanceledException ||
                   error is ArgumentException || error is InvalidOperationException ||
                   error is FormatException || error is OverflowException;
        }
        /// <summary>
        /// False for zero, negatives, NaN and infinity.
        /// </summary>
        static bool Positive(double value) { return value > 0 && !double.IsInfinity(value); }
        static double Number(IDictionary<string, object> row, string key) {
            var value = Payload.Value(row, key);
            // Only numeric JSON values convert; strings and other types give NaN rather than an
            // exception.
            return value is int || value is long || value is double || value is decimal
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }
    }
}
