/*
 * Produces a Bitcoin hashprice in reais per TH/s per day by multiplying the network's daily BTC
 * yield per TH/s by a BRL spot price. GetAsync runs one caller at a time behind a single-slot
 * semaphore and returns the cached dictionary for five minutes. After a recognized failure it
 * refuses new fetches for twenty seconds. The block list and the mempool price are fetched
 * concurrently; the Mercado Bitcoin ticker is queried only when the mempool price is missing,
 * stale or not positive. Upstream problems surface as InvalidOperationException with one
 * user-facing message, while cancellation and unrecognized exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalleVan.Live
{
    internal sealed class MarketQuote
    {
        internal const string Source = "mempool.space";

        private const string PricesUrl = "https://mempool.space/api/v1/prices";
        private const string BlocksUrl = "https://mempool.space/api/v1/blocks";
        private const string MercadoBitcoinUrl = "https://api.mercadobitcoin.net/api/v4/tickers?symbols=BTC-BRL";
        private const string Unavailable = "Cotação automática de Bitcoin indisponível. Informe o hashprice manualmente ou tente novamente.";
        /// <summary>
        /// Caps both the HTTP response buffer and the JSON length accepted by the deserializer.
        /// </summary>
        private const int MaxResponseBytes = 256 * 1024;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Shared by every instance built with the parameterless constructor: redirects and cookies
        /// are disabled and only TLS 1.2 is offered.
        /// </summary>
        private static readonly HttpClient PublicHttp = CreateHttp(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            SslProtocols = SslProtocols.Tls12
        });
        private readonly HttpClient http;
        private readonly Func<DateTime> clock;
        private readonly SemaphoreSlim requestLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared cache state, read and written only while requestLock is held; retryAt starts at
        /// DateTime.MinValue, so the first call never hits the retry pause.
        /// </summary>
        private Dictionary<string, object> quote;
        private DateTime cacheUntil;
        private DateTime retryAt;

        internal MarketQuote()
            : this(PublicHttp, delegate { return DateTime.UtcNow; })
        {
        }

        /// <summary>
        /// The clock is read again at each step, so tests can advance it between the fetch and the
        /// cache stamp.
        /// </summary>
        internal MarketQuote(HttpClient http, Func<DateTime> clock)
        {
            this.http = http;
            this.clock = clock;
        }

        internal async Task<object> GetAsync(CancellationToken token)
        {
            // Serializes callers so concurrent requests reuse one fetched quote instead of each
            // hitting the endpoints.
            await requestLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                DateTime now = clock();
                if (quote != null && now < cacheUntil) return quote;
                // While the twenty-second pause is active, the call fails immediately without
                // network access.
                if (now < retryAt) throw new InvalidOperationException(Unavailable);
                try
                {
                    Task<SpotPrice> mempool = GetMempoolSpot(token);
                    Task<object> blocks = GetJson(BlocksUrl, token);
                    await Task.WhenAll(mempool, blocks).ConfigureAwait(false);
                    // If the blocks request failed, WhenAll has already thrown, so no price
                    // fallback is attempted in that case.
                    double yieldPerDayBtc = ReadNetworkYield(blocks.Result, clock());
                    // GetMempoolSpot returns null rather than throwing for recognized failures,
                    // which is what triggers the second exchange.
                    SpotPrice spot = mempool.Result ?? await GetMercadoBitcoinSpot(token).ConfigureAwait(false);
                    double hashprice = yieldPerDayBtc * spot.Brl;
                    if (!Positive(hashprice)) throw new InvalidOperationException(Unavailable);
                    quote = Payload.Obj("coin", "BTC", "hashprice", hashprice, "observedAt", spot.ObservedAt.ToString("o"), "source", spot.Source);
                    // The five-minute window is measured from after the fetch, so slow responses
                    // do not shorten it.
                    cacheUntil = clock().AddMinutes(5);
                    return quote;
                }
                catch (Exception error)
                {
                    // A cancelled token or an unrecognized exception propagates as is and leaves
                    // retryAt unchanged.
                    if (token.IsCancellationRequested || !QuoteFailure(error)) throw;
                    retryAt = clock().AddSeconds(20);
                    throw new InvalidOperationException(Unavailable, error);
                }
            }
            finally
            {
                requestLock.Release();
            }
        }

        private static HttpClient CreateHttp(HttpMessageHandler handler)
        {
            HttpClient client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8),
                MaxResponseContentBufferSize = MaxResponseBytes
            };
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return client;
        }

        private async Task<object> GetJson(string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes, RecursionLimit = 30 };
                return json.DeserializeObject(text);
            }
        }

        private async Task<SpotPrice> GetMempoolSpot(CancellationToken token)
        {
            try
            {
                // A body that is not a JSON object becomes null here.
                IDictionary<string, object> raw = await GetJson(PricesUrl, token).ConfigureAwait(false) as IDictionary<string, object>;
                return ReadSpot(Number(Payload.Value(raw, "BRL")), Number(Payload.Value(raw, "time")), Source);
            }
            catch (Exception error)
            {
                if (token.IsCancellationRequested || !QuoteFailure(error)) throw;
                return null;
            }
        }

        private async Task<SpotPrice> GetMercadoBitcoinSpot(CancellationToken token)
        {
            object[] tickers = await GetJson(MercadoBitcoinUrl, token).ConfigureAwait(false) as object[];
            // Exactly one ticker entry is accepted; an empty array or several entries fail the
            // check below.
            IDictionary<string, object> raw = tickers != null && tickers.Length == 1 ? tickers[0] as IDictionary<string, object> : null;
            // AllowDecimalPoint alone rejects signs, exponents and thousands separators, so such
            // values fail the parse and raise the error.
            if (Payload.Text(raw, "pair") != "BTC-BRL" || !double.TryParse(Payload.Text(raw, "last"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double brl)) throw new InvalidOperationException(Unavailable);
            double observedAt = Number(Payload.Value(raw, "date"));
            // Values at or above 1e15 are divided by 1e9 so that the age check compares them on
            // the same scale as seconds since the Unix epoch.
            if (observedAt >= 1000000000000000d) observedAt /= 1000000000d;
            SpotPrice spot = ReadSpot(brl, observedAt, "mempool.space + Mercado Bitcoin");
            return spot ?? throw new InvalidOperationException(Unavailable);
        }

        private SpotPrice ReadSpot(double brl, double timestamp, string source)
        {
            double unixNow = (clock() - Epoch).TotalSeconds;
            // A price is usable only if it is at most three hours old and at most five minutes in
            // the future; otherwise null is returned.
            if (!Positive(brl) || !Recent(timestamp, unixNow, 10800, 300)) return null;
            return new SpotPrice { Brl = brl, ObservedAt = Epoch.AddSeconds(timestamp), Source = source };
        }

        private static double ReadNetworkYield(object blockData, DateTime now)
        {
            double unixNow = (now - Epoch).TotalSeconds;
            object[] blocks = blockData as object[];
            if (blocks == null || blocks.Length == 0) throw new InvalidOperationException(Unavailable);
            IDictionary<string, object> tip = blocks[0] as IDictionary<string, object>;
            double difficulty = Number(Payload.Value(tip, "difficulty"));
            double tipAt = Number(Payload.Value(tip, "timestamp"));
            // Only the first block sets the difficulty, and it must be no older than six hours and
            // no more than two hours ahead.
            if (!Positive(difficulty) || !Recent(tipAt, unixNow, 21600, 7200)) throw new InvalidOperationException(Unavailable);
            List<double> rewards = new List<double>();
            foreach (object item in blocks)
            {
                IDictionary<string, object> block = item as IDictionary<string, object>;
                double timestamp = Number(Payload.Value(block, "timestamp"));
                IDictionary<string, object> extras = Payload.Value(block, "extras") as IDictionary<string, object>;
                double reward = Number(Payload.Value(extras, "reward"));
                // Each reward must come from a non-stale block from the last 24 hours, with the
                // same two-hour future allowance.
                if (!Payload.Flag(block, "stale") && Recent(timestamp, unixNow, 86400, 7200) && Positive(reward)) rewards.Add(reward);
            }
            // At least three qualifying rewards are needed before averaging.
            if (rewards.Count < 3) throw new InvalidOperationException(Unavailable);
            double rewardsSat = 0; foreach (double reward in rewards) rewardsSat += reward;
            double btcPerBlock = rewardsSat / rewards.Count / 100000000d;
            double hashesPerBlock = difficulty * 2.81474976710656e14 / 65535d;
            // Example: if hashesPerBlock is 1e21, 1 TH/s works for 1e12 * 86400 / 1e21 = 8.64e-5
            // blocks a day. With an average reward of 3.2 BTC, the yield is 2.7648e-4 BTC. At
            // 500000 BRL per BTC, the hashprice is 138.24.
            double blocksPerDayPerTerahash = 1000000000000d * 86400d / hashesPerBlock;
            return btcPerBlock * blocksPerDayPerTerahash;
        }

        private static bool QuoteFailure(Exception error)
        {
            // Defines which exceptions count as a quote failure and so trigger the fallback or the
            // retry pause. OperationCanceledException covers client timeouts when the caller's
            // token is not cancelled.
            return error is HttpRequestException || error is OperationCanceledException || error is InvalidOperationException || error is ArgumentException || error is FormatException;
        }

        private static bool Recent(double date, double unixNow, int maxAge, int maxFuture)
        {
            // Both bounds are inclusive; dates that are zero or NaN are rejected through Positive.
            return Positive(date) && date >= unixNow - maxAge && date <= unixNow + maxFuture;
        }

        private static bool Positive(double number)
        {
            // NaN fails the comparison, so missing numbers count as not positive.
            return number > 0 && !double.IsInfinity(number);
        }

        private static double Number(object value)
        {
            // Non-numeric or missing values become NaN, which the Positive and Recent checks then
            // reject.
            return value is int || value is long || value is double || value is decimal ? Convert.ToDouble(value) : double.NaN;
        }

        private sealed class SpotPrice
        {
            internal double Brl;
            internal DateTime ObservedAt;
            internal string Source;
        }
    }
}
