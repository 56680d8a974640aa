using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    // Quotes, coin ranking, rates and pool accounts, each through its HttpClient constructor with
    // a handler that answers from the test's data, so the clock and every answer are the test's.
    public class MarketTests
    {
        private const string Prices = "https://mempool.space/api/v1/prices";
        private const string Blocks = "https://mempool.space/api/v1/blocks";
        private const string BtcTicker = "https://api.mercadobitcoin.net/api/v4/tickers?symbols=BTC-BRL";
        private const string UsdtTicker = "https://api.mercadobitcoin.net/api/v4/tickers?symbols=USDT-BRL";
        private const string Kryptex = "https://pool.kryptex.com/btc/api/";
        private const string Wallet = "bc1qlabwallet01";
        private const string QuoteDown = "Cotação automática de Bitcoin indisponível. Informe o hashprice manualmente ou tente novamente.";
        private const string RankDown = "A comparação de moedas SHA-256 está indisponível. Tente novamente.";
        private static readonly DateTime T0 = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        private static readonly CancellationToken None = CancellationToken.None;

        // Answers each address from Routes (an object is sent as JSON, a status code alone as
        // that status, a missing address as 404) and records what was asked.
        private sealed class Answers : HttpMessageHandler
        {
            internal readonly Dictionary<string, object> Routes = new Dictionary<string, object>();
            internal readonly List<string> Asked = new List<string>();
            internal HttpClient Client { get { return new HttpClient(this); } }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                string url = request.RequestUri.AbsoluteUri;
                object body;
                lock (Asked) { Asked.Add(url); Routes.TryGetValue(url, out body); }
                var status = body == null ? HttpStatusCode.NotFound : body as HttpStatusCode? ?? HttpStatusCode.OK;
                string text = body == null || body is HttpStatusCode ? "" : new JavaScriptSerializer().Serialize(body);
                return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") });
            }
        }

        private static long Unix(DateTime at) { return (long)(at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        private static object Ticker(string pair, string last, long date) { return new[] { new { pair, last, date } }; }

        // A chain whose tip is a minute old, a block every ten minutes; staleAt marks one block as
        // orphaned.
        private static object Chain(DateTime now, double difficulty, long reward, int count, int staleAt = -1)
        {
            return Enumerable.Range(0, count).Select(i => new { timestamp = Unix(now) - 60 - 600 * i, difficulty, stale = i == staleAt, extras = new { reward } }).ToArray();
        }

        private static double Hashprice(double difficulty, long reward, double brl)
        {
            return reward / 1e8 * 1e12 * 86400 / (difficulty * 2.81474976710656e14 / 65535) * brl;
        }

        private static object Mining(DateTimeOffset at, params object[] coins)
        {
            return new { api = "coin-spectrum", endpoint = "mining", generated_at = at.ToString("o"), coins };
        }

        private static object Coin(string symbol, string algorithm, double price, double perHash, bool merged = false, bool quiet = false)
        {
            return new { symbol, name = symbol + " coin", algorithm, hashrate_unit = "H/s", price_usd = price, usd_per_unit_day = perHash, hashrate = 1e18, merge_mined = merged, quiet };
        }

        private static object Fx(DateTimeOffset at, double perUsd)
        {
            return new { generated_at = at.ToString("o"), fx = new[] { new { code = "EUR", perUsd = 0.9 }, new { code = "BRL", perUsd } } };
        }

        private static Answers Market(DateTime now)
        {
            var web = new Answers();
            web.Routes[Prices] = new { USD = 100000, BRL = 550000, time = Unix(now) - 30 };
            web.Routes[Blocks] = Chain(now, 1.1e14, 314000000, 6);
            web.Routes[UsdtTicker] = Ticker("USDT-BRL", "5.52", Unix(now) - 10);
            web.Routes[MarketRank.MiningUrl] = Mining(now, Coin("BTC", "SHA-256", 100000, 5e-14));
            web.Routes[MarketRank.FxUrl] = Fx(now, 5.5);
            return web;
        }

        private static void Account(Answers web, string account, double confirmed)
        {
            web.Routes[Kryptex + "v3/miner/workers/" + account] = new { count = 3, results = new object[] {
                new { worker = "s19-01", scheme = "fpps", hashrate = 1.1e14, shares = 1820, last_share = 1797350000 },
                new { worker = "", scheme = "fpps", hashrate = 1e14, shares = 1, last_share = 1797350000 } } };
            web.Routes[Kryptex + "v1/miner/balance/" + account] = new { confirmed, unconfirmed = 0.00002, threshold = 0.005 };
            web.Routes[Kryptex + "v1/miner/payouts/" + account + "/stats"] = new { paid = 0.0187 };
        }

        [Fact]
        public async Task MarketQuoteIsTheNetworkYieldTimesTheMempoolPrice()
        {
            var web = Market(T0);
            var quote = (Dictionary<string, object>)await new MarketQuote(web.Client, () => T0).GetAsync(None);
            Assert.Equal(Hashprice(1.1e14, 314000000, 550000), (double)quote["hashprice"], 9);
            Assert.Equal("mempool.space", quote["source"]);
            Assert.Equal(T0.AddSeconds(-30).ToString("o"), quote["observedAt"]);
            Assert.DoesNotContain(BtcTicker, web.Asked);
        }

        [Fact]
        public async Task MarketQuoteRefusesWhenTheServicesFail()
        {
            var web = new Answers { Routes = { [Prices] = HttpStatusCode.ServiceUnavailable, [Blocks] = HttpStatusCode.ServiceUnavailable } };
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketQuote(web.Client, () => T0).GetAsync(None));
            Assert.Equal(QuoteDown, error.Message);
        }

        [Fact]
        public async Task MarketRankRanksSha256CoinsByEarningsInReais()
        {
            var web = Market(T0);
            web.Routes[MarketRank.MiningUrl] = Mining(T0.AddMinutes(-3), Coin("BCH", "SHA-256", 480, 4.8e-14), Coin("BTC", "SHA-256", 100000, 4e-14),
                Coin("BTC", "SHA-256d", 100000, 5e-14), Coin("NMC", "SHA-256", 1.1, 1e-16, merged: true), Coin("LTC", "Scrypt", 90, 3e-9),
                Coin("QQQ", "SHA-256", 1, 9e-14, quiet: true));
            var rank = (Dictionary<string, object>)await new MarketRank(web.Client, () => T0).GetAsync(None);
            Assert.Equal("BRL", rank["currency"]);
            Assert.Equal(3, rank["count"]);
            Assert.False((bool)rank["stale"]);
            var coins = (Dictionary<string, object>[])rank["coins"];
            Assert.Equal(new[] { "BTC", "BCH", "NMC" }, coins.Select(c => c["coin"]));
            Assert.Equal(0.275, (double)coins[0]["hashprice"], 9);
            Assert.Equal(550000, (double)coins[0]["price"], 6);
            Assert.True((bool)coins[2]["mergeMined"]);
            Assert.Equal(new DateTimeOffset(T0.AddMinutes(-3)).ToString("o"), rank["observedAt"]);
        }

        [Fact]
        public async Task MarketRankRefusesWhenTheMiningFeedFails()
        {
            var web = Market(T0);
            web.Routes[MarketRank.MiningUrl] = HttpStatusCode.BadGateway;
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketRank(web.Client, () => T0).GetAsync(None));
            Assert.Equal(RankDown, error.Message);
        }

        [Fact]
        public async Task RevenueRatesGivesBitcoinDollarAndTetherInReais()
        {
            var web = Market(T0);
            var rates = (Dictionary<string, object>)await new RevenueRates(web.Client, () => T0).GetAsync(None);
            Assert.Equal(550000d, rates["btcBrl"]);
            Assert.Equal(5.5, (double)rates["usdBrl"], 9);
            Assert.Equal(5.52, rates["usdtBrl"]);
            Assert.Equal("mempool.space + Mercado Bitcoin", rates["source"]);
            Assert.Equal(T0.AddSeconds(-30).ToString("o"), rates["observedAt"]);
            Assert.DoesNotContain(BtcTicker, web.Asked);
        }

        [Fact]
        public async Task RevenueRatesLeavesEveryRateEmptyWhenNoServiceAnswers()
        {
            var rates = (Dictionary<string, object>)await new RevenueRates(new Answers().Client, () => T0).GetAsync(None);
            Assert.Equal(new object[] { null, null, null, null, "" }, new[] { "btcBrl", "usdBrl", "usdtBrl", "observedAt", "source" }.Select(k => rates[k]));
        }

        [Fact]
        public async Task KryptexPoolReadsWorkersBalanceAndPayouts()
        {
            var web = new Answers();
            Account(web, Wallet, 0.0004);
            var pool = await new KryptexPool(web.Client).ReadAsync(" BTC ", Wallet, None);
            Assert.Equal("btc", pool["coin"]);
            var workers = (List<Dictionary<string, object>>)pool["workers"];
            Assert.Equal("s19-01", Assert.Single(workers)["name"]);
            Assert.Equal(1.1e14, workers[0]["hashrateHs"]);
            Assert.Equal(3d, pool["workersTotal"]);
            foreach (var (key, value) in new[] { ("confirmed", 0.0004), ("unconfirmed", 0.00002), ("threshold", 0.005), ("paid", 0.0187) })
                Assert.Equal(value, (double)pool[key], 9);
        }

        [Fact]
        public async Task KryptexPoolRefusesAnUnknownAccountAndABadCoin()
        {
            var web = new Answers();
            var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => new KryptexPool(web.Client).ReadAsync("btc", "ninguem01", None));
            Assert.StartsWith("A Kryptex não retornou dados para este cadastro.", unknown.Message);
            Assert.Equal(3, web.Asked.Count);
            var coin = await Assert.ThrowsAsync<InvalidOperationException>(() => new KryptexPool(web.Client).ReadAsync("ltc", Wallet, None));
            Assert.Equal("Informe a moeda e o endereço de mineração ou nome de usuário Kryptex.", coin.Message);
            Assert.Equal(3, web.Asked.Count);
            // One route that answers is enough: the balance alone gives a result without workers.
            web.Routes[Kryptex + "v1/miner/balance/ninguem01"] = new { confirmed = 0.1 };
            var partial = await new KryptexPool(web.Client).ReadAsync("btc", "ninguem01", None);
            Assert.False((bool)partial["workersAnswered"]);
            Assert.Empty((List<Dictionary<string, object>>)partial["workers"]);
            Assert.Equal(0.1, (double)partial["confirmed"], 9);
        }

        [Fact]
        public async Task StaleQuotesAreRefused()
        {
            // A tip over six hours old, or fewer than three usable rewards (an orphaned block
            // counts for none), gives no hashprice.
            var web = Market(T0);
            web.Routes[Blocks] = Chain(T0.AddHours(-6).AddMinutes(-2), 1.1e14, 314000000, 6);
            await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketQuote(web.Client, () => T0).GetAsync(None));
            web.Routes[Blocks] = Chain(T0, 1.1e14, 314000000, 3, staleAt: 1);
            await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketQuote(web.Client, () => T0).GetAsync(None));
            // A mining feed over eighteen hours old ranks nothing.
            web.Routes[MarketRank.MiningUrl] = Mining(T0.AddHours(-18).AddMinutes(-1), Coin("BTC", "SHA-256", 100000, 5e-14));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketRank(web.Client, () => T0).GetAsync(None));
            // Rates over three hours old are dropped, one by one.
            web.Routes[UsdtTicker] = Ticker("USDT-BRL", "5.52", Unix(T0.AddHours(-3).AddMinutes(-1)));
            var rates = (Dictionary<string, object>)await new RevenueRates(web.Client, () => T0).GetAsync(None);
            Assert.Null(rates["usdtBrl"]);
            Assert.Equal("mempool.space", rates["source"]);
        }

        [Fact]
        public async Task MissingPricesFallBackToMercadoBitcoinOrDollars()
        {
            // A stale mempool price gives way to Mercado Bitcoin's ticker, whose date may come in
            // nanoseconds; a stale ticker too leaves no quote.
            var web = Market(T0);
            web.Routes[Prices] = new { USD = 100000, BRL = 550000, time = Unix(T0.AddHours(-3).AddMinutes(-1)) };
            web.Routes[BtcTicker] = Ticker("BTC-BRL", "600000.5", (Unix(T0) - 20) * 1000000000);
            var quote = (Dictionary<string, object>)await new MarketQuote(web.Client, () => T0).GetAsync(None);
            Assert.Equal(Hashprice(1.1e14, 314000000, 600000.5), (double)quote["hashprice"], 9);
            Assert.Equal("mempool.space + Mercado Bitcoin", quote["source"]);
            web.Routes[BtcTicker] = Ticker("BTC-BRL", "600000.5", Unix(T0.AddHours(-4)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new MarketQuote(web.Client, () => T0).GetAsync(None));
            // Without mempool's real price the rates take the ticker's (dated in milliseconds) and
            // still derive the dollar from mempool's dollar price.
            web.Routes[Prices] = new { USD = 100000, time = Unix(T0) - 30 };
            web.Routes[BtcTicker] = Ticker("BTC-BRL", "560000", (Unix(T0) - 20) * 1000);
            var rates = (Dictionary<string, object>)await new RevenueRates(web.Client, () => T0).GetAsync(None);
            Assert.Equal(560000d, rates["btcBrl"]);
            Assert.Equal(5.6, (double)rates["usdBrl"], 9);
            Assert.Equal(T0.AddSeconds(-30).ToString("o"), rates["observedAt"]);
            // Without a real rate the ranking stays in dollars.
            web.Routes[MarketRank.FxUrl] = Fx(T0.AddDays(-3).AddMinutes(-1), 5.5);
            var rank = (Dictionary<string, object>)await new MarketRank(web.Client, () => T0).GetAsync(None);
            Assert.Equal("USD", rank["currency"]);
            Assert.Null(rank["fxAt"]);
            Assert.Equal(0.05, (double)((Dictionary<string, object>[])rank["coins"])[0]["hashprice"], 9);
        }

        [Fact]
        public async Task CachesAndRetryPausesHoldBackRequests()
        {
            var now = T0;
            var web = Market(T0);
            int asked = 0;
            // Counts the requests from the start of each call, so quiet tells whether a call asked nothing.
            Func<Func<Task<object>>, Task<Dictionary<string, object>>> ask = async call => { asked = web.Asked.Count; return (Dictionary<string, object>)await call(); };
            Func<bool> quiet = () => web.Asked.Count == asked;

            // MarketQuote: five minutes of cache, then twenty seconds of pause after a failure.
            var market = new MarketQuote(web.Client, () => now);
            var first = await ask(() => market.GetAsync(None));
            web.Routes[Prices] = new { USD = 100000, BRL = 600000, time = Unix(T0) };
            now = T0.AddMinutes(4.9);
            Assert.Same(first, await ask(() => market.GetAsync(None)));
            Assert.True(quiet());
            now = T0.AddMinutes(5.1);
            Assert.Equal(Hashprice(1.1e14, 314000000, 600000), (double)(await ask(() => market.GetAsync(None)))["hashprice"], 9);
            web.Routes[Blocks] = HttpStatusCode.InternalServerError;
            now = T0.AddMinutes(10.2);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ask(() => market.GetAsync(None)));
            now = now.AddSeconds(19);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ask(() => market.GetAsync(None)));
            Assert.True(quiet());
            now = now.AddSeconds(2);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ask(() => market.GetAsync(None)));
            Assert.False(quiet());

            // MarketRank: ten minutes in reais (two in dollars); a failed refresh serves the last
            // ranking marked stale and pauses a minute.
            web = Market(T0);
            now = T0;
            var rank = new MarketRank(web.Client, () => new DateTimeOffset(now));
            await ask(() => rank.GetAsync(None));
            web.Routes[MarketRank.MiningUrl] = HttpStatusCode.ServiceUnavailable;
            now = T0.AddMinutes(9.9);
            Assert.False((bool)(await ask(() => rank.GetAsync(None)))["stale"]);
            Assert.True(quiet());
            now = T0.AddMinutes(10.1);
            Assert.True((bool)(await ask(() => rank.GetAsync(None)))["stale"]);
            Assert.False(quiet());
            now = T0.AddMinutes(11);
            Assert.True((bool)(await ask(() => rank.GetAsync(None)))["stale"]);
            Assert.True(quiet());
            web.Routes[MarketRank.MiningUrl] = Mining(T0, Coin("BTC", "SHA-256", 100000, 5e-14));
            web.Routes.Remove(MarketRank.FxUrl);
            now = T0.AddMinutes(11.2);
            Assert.Equal("USD", (await ask(() => rank.GetAsync(None)))["currency"]);
            now = T0.AddMinutes(13.1);
            await ask(() => rank.GetAsync(None));
            Assert.True(quiet());
            now = T0.AddMinutes(13.3);
            await ask(() => rank.GetAsync(None));
            Assert.False(quiet());

            // RevenueRates: five minutes with every rate, one minute when one is missing.
            web = Market(T0);
            now = T0;
            var rates = new RevenueRates(web.Client, () => now);
            await ask(() => rates.GetAsync(None));
            web.Routes.Remove(UsdtTicker);
            now = T0.AddMinutes(4.9);
            Assert.Equal(5.52, (await ask(() => rates.GetAsync(None)))["usdtBrl"]);
            Assert.True(quiet());
            now = T0.AddMinutes(5.1);
            Assert.Null((await ask(() => rates.GetAsync(None)))["usdtBrl"]);
            now = T0.AddMinutes(6);
            await ask(() => rates.GetAsync(None));
            Assert.True(quiet());
            now = T0.AddMinutes(6.2);
            await ask(() => rates.GetAsync(None));
            Assert.False(quiet());

            // KryptexPool: twenty seconds per account, on the real clock.
            web = new Answers();
            Account(web, Wallet, 0.0004);
            Account(web, "rallevan02", 0.1);
            var pool = new KryptexPool(web.Client);
            var account = await pool.ReadAsync("btc", Wallet, None);
            asked = web.Asked.Count;
            Assert.Same(account, await pool.ReadAsync("btc", Wallet, None));
            Assert.True(quiet());
            Assert.Equal(0.1, (double)(await pool.ReadAsync("btc", "rallevan02", None))["confirmed"], 9);
        }
    }
}
