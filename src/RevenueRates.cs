/*
 * Gathers a bitcoin price in reais and dollars, plus the USDT rate, from two public price services
 * and merges them into one cached dictionary. GetAsync lets one caller at a time through a
 * one-slot semaphore and returns the stored snapshot until nextRequest passes; otherwise it starts
 * the mempool.space and USDT-BRL downloads together. A Mercado Bitcoin BTC-BRL ticker is fetched
 * only when mempool.space yields no real price. Download turns network and parse failures into
 * null, and ReadTicker, ReadTime and ReadPositive reject mismatched, non-positive or out-of-window
 * values, so a missing quote becomes a null field rather than an exception.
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
	internal sealed class RevenueRates
	{
		internal const string MempoolUrl = "https://mempool.space/api/v1/prices";
		internal const string TickerUrl = "https://api.mercadobitcoin.net/api/v4/tickers?symbols=";
		/// <summary>
		/// Caps both the shared client's response buffer and the serializer's JSON length, so an
		/// oversized reply fails inside Download and is treated as missing.
		/// </summary>
		private const int MaxBytes = 49152;
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// ReadTime rejects any timestamp older than this, measured against clock.
		/// </summary>
		private static readonly TimeSpan MaxQuoteAge = TimeSpan.FromHours(3.0);
		/// <summary>
		/// Shared instance behind Read, with redirects, cookies and credentials turned off and real
		/// UTC time as its clock.
		/// </summary>
		private static readonly RevenueRates Default = new RevenueRates(new HttpClient(new HttpClientHandler{AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, SslProtocols = SslProtocols.Tls12}){Timeout = TimeSpan.FromSeconds(8.0), MaxResponseContentBufferSize = MaxBytes}, () => DateTime.UtcNow);
		private readonly HttpClient client;
		private readonly Func<DateTime> clock;
		/// <summary>
		/// Only one caller at a time checks or refreshes the snapshot, so concurrent callers wait
		/// for a refresh instead of starting their own.
		/// </summary>
		private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
		private Dictionary<string, object> snapshot;
		/// <summary>
		/// Time after which the next call downloads again.
		/// </summary>
		private DateTime nextRequest;
		internal RevenueRates(HttpClient client, Func<DateTime> clock)
		{
			this.client = client;
			this.clock = clock;
		}
		internal static Task<object> Read(CancellationToken token)
		{
			return Default.GetAsync(token);
		}
		internal async Task<object> GetAsync(CancellationToken token)
		{
			await gate.WaitAsync(token).ConfigureAwait(false);
			try
			{
				// The first call always downloads, because snapshot starts null.
				if (snapshot != null && clock() < nextRequest)
				{
					return snapshot;
				}
				else
				{
					// Both requests start before either is awaited, so they run in parallel.
					Task<object> mempoolDownload = Download(MempoolUrl, token);
					Task<Ticker> usdtRead = ReadTicker("USDT-BRL", token);
					IDictionary<string, object> mempool = await mempoolDownload.ConfigureAwait(false) as IDictionary<string, object>;
					DateTime? mempoolAt = ReadTime(Payload.Value(mempool, "time"));
					// A missing or out-of-window mempool time discards both of its prices.
					double? btc = mempoolAt.HasValue ? ReadPositive(Payload.Value(mempool, "USD")) : null;
					double? brl = mempoolAt.HasValue ? ReadPositive(Payload.Value(mempool, "BRL")) : null;
					Ticker btcTicker = brl.HasValue ? null : await ReadTicker("BTC-BRL", token).ConfigureAwait(false);
					Ticker usdtTicker = await usdtRead.ConfigureAwait(false);
					if (btcTicker != null)
					{
						brl = btcTicker.Price;
					}
					// Example: a real price of 300000 divided by a dollar price of 60000 gives 5.0
					// reais per dollar.
					double? usd = brl / btc;
					// A very small dollar price can push the quotient to infinity, which is
					// dropped here.
					if (usd.HasValue && (usd.Value <= 0.0 || double.IsInfinity(usd.Value)))
					{
						usd = null;
					}
					// mempool.space counts as a source only if its real price was used directly or
					// its dollar price fed usd.
					bool fromMempool = brl.HasValue && btcTicker == null || usd.HasValue;
					bool fromMercadoBitcoin = btcTicker != null || usdtTicker != null;
					// Collects the timestamps of the quotes actually used; after sorting,
					// observedAt is the oldest, in round-trip "o" format.
					List<DateTime> observed = new List<DateTime>();
					if (fromMempool && mempoolAt.HasValue)
					{
						observed.Add(mempoolAt.Value);
					}
					if (btcTicker != null)
					{
						observed.Add(btcTicker.At);
					}
					if (usdtTicker != null)
					{
						observed.Add(usdtTicker.At);
					}
					observed.Sort();
					// Arguments alternate key and value; source is empty when no service
					// contributed.
					snapshot = Payload.Obj(
						"btcBrl",
						brl,
						"usdBrl",
						usd,
						"usdtBrl",
						(usdtTicker != null) ? (double?)usdtTicker.Price : null,
						"observedAt",
						(observed.Count > 0) ? observed[0].ToString("o") : null,
						"source",
						(fromMempool && fromMercadoBitcoin) ? "mempool.space + Mercado Bitcoin" : (fromMempool ? "mempool.space" : (fromMercadoBitcoin ? "Mercado Bitcoin" : ""))
					);
					// All three values present gives a 5 minute refresh; any missing one retries
					// after 1 minute.
					nextRequest = clock().AddMinutes((brl.HasValue && usd.HasValue && usdtTicker != null) ? 5 : 1);
					return snapshot;
				}
			}
			finally
			{
				// Runs in finally so a failed refresh does not leave later callers blocked.
				gate.Release();
			}
		}
		private async Task<Ticker> ReadTicker(string pair, CancellationToken token)
		{
			object[] tickers = await Download(TickerUrl + pair, token).ConfigureAwait(false) as object[];
			// The reply must be an array of exactly one entry whose pair matches the requested
			// one.
			if (tickers == null || tickers.Length != 1)
			{
				return null;
			}
			IDictionary<string, object> ticker = tickers[0] as IDictionary<string, object>;
			if (Payload.Text(ticker, "pair") != pair)
			{
				return null;
			}
			double? price = ReadPositive(Payload.Value(ticker, "last"));
			DateTime? at = ReadTime(Payload.Value(ticker, "date"));
			if (!price.HasValue || !at.HasValue)
			{
				return null;
			}
			return new Ticker { Price = price.Value, At = at.Value };
		}
		private async Task<object> Download(string url, CancellationToken token)
		{
			try
			{
				using (HttpResponseMessage response = await client.GetAsync(url, token).ConfigureAwait(false))
				{
					// A non-success status throws HttpRequestException, which the catch below
					// turns into null.
					response.EnsureSuccessStatusCode();
					string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 20 };
					return serializer.DeserializeObject(text);
				}
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				// If the caller's token is cancelled, the exception propagates. Otherwise
				// timeouts, HTTP and parsing errors return null, and anything else is rethrown.
				if (!(ex is HttpRequestException || ex is OperationCanceledException || ex is InvalidOperationException || ex is ArgumentException || ex is FormatException || ex is OverflowException))
				{
					throw;
				}
				return null;
			}
		}
		private DateTime? ReadTime(object value)
		{
			double? number = ReadPositive(value);
			if (!number.HasValue)
			{
				return null;
			}
			double seconds = number.Value;
			// Converts to seconds: values of at least 1e17 are divided by 1e9, and values of at
			// least 1e12 by 1e3, so 1.2e12 becomes 1.2e9.
			if (seconds >= 1E+17)
			{
				seconds /= 1000000000.0;
			}
			else if (seconds >= 1E+12)
			{
				seconds /= 1000.0;
			}
			double now = (clock() - Epoch).TotalSeconds;
			// Accepts times from three hours before the clock up to 300 seconds after it.
			if (seconds < now - MaxQuoteAge.TotalSeconds || seconds > now + 300.0)
			{
				return null;
			}
			return Epoch.AddSeconds(seconds);
		}
		private static double? ReadPositive(object value)
		{
			double number;
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			// Only digits and a decimal point parse, so "12.5" passes while "-1" or "1e3" give
			// null, as do zero and infinity.
			if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number) || !(number > 0.0) || double.IsInfinity(number))
			{
				return null;
			}
			return number;
		}
		/// <summary>
		/// The validated price and time of one ticker.
		/// </summary>
		private sealed class Ticker
		{
			internal double Price;
			internal DateTime At;
		}
	}
}
