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
		private static readonly RevenueRates Default = new RevenueRates(new HttpClient(new HttpClientHandler{AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, SslProtocols = SslProtocols.Tls12}){Timeout = TimeSpan.FromSeconds(8.0), MaxResponseContentBufferSize = RevenueRates.MaxBytes}, () => DateTime.UtcNow);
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
			await this.gate.WaitAsync(token).ConfigureAwait(false);
			Dictionary<string, object> dictionary;
			try
			{
				// The first call always downloads, because snapshot starts null.
				if (this.snapshot != null && this.clock() < this.nextRequest)
				{
					dictionary = this.snapshot;
				}
				else
				{
					// Both requests start before either is awaited, so they run in parallel.
					Task<object> t = this.Download("https://mempool.space/api/v1/prices", token);
					Task<RevenueRates.Ticker> t2 = this.ReadTicker("USDT-BRL", token);
					IDictionary<string, object> dictionary2 = await t.ConfigureAwait(false) as IDictionary<string, object>;
					DateTime? dateTime = this.ReadTime(Payload.Value(dictionary2, "time"));
					// A missing or out-of-window mempool time discards both of its prices.
					double? btc = dateTime.HasValue ? RevenueRates.ReadPositive(Payload.Value(dictionary2, "USD")) : null;
					double? brl = dateTime.HasValue ? RevenueRates.ReadPositive(Payload.Value(dictionary2, "BRL")) : null;
					RevenueRates.Ticker tbtc;
					if (brl.HasValue)
					{
						tbtc = null;
					}
					else
					{
						tbtc = await this.ReadTicker("BTC-BRL", token).ConfigureAwait(false);
					}
					RevenueRates.Ticker tbtc2 = tbtc;
					RevenueRates.Ticker t2usdt = await t2.ConfigureAwait(false);
					RevenueRates.Ticker tusdt = t2usdt;
					if (tbtc2 != null)
					{
						brl = new double?(tbtc2.Price);
					}
					double? num = brl;
					double? num2 = btc;
					double? num3;
					// Example: a real price of 300000 divided by a dollar price of 60000 gives 5.0
					// reais per dollar.
					if (!(num.HasValue & num2.HasValue))
					{
						num = null;
						num3 = num;
					}
					else
					{
						num3 = num / num2;
					}
					double? usd = num3;
					// A very small dollar price can push the quotient to infinity, which is
					// dropped here.
					if (usd.HasValue && (usd.Value <= 0.0 || double.IsInfinity(usd.Value)))
					{
						usd = null;
					}
					// mempool.space counts as a source only if its real price was used directly or
					// its dollar price fed usd.
					bool flag3 = brl.HasValue && tbtc2 == null || usd.HasValue;
					bool flag4 = tbtc2 != null || tusdt != null;
					// Collects the timestamps of the quotes actually used; after sorting,
					// observedAt is the oldest, in round-trip "o" format.
					List<DateTime> list = new List<DateTime>();
					if (flag3 && dateTime.HasValue)
					{
						list.Add(dateTime.Value);
					}
					if (tbtc2 != null)
					{
						list.Add(tbtc2.At);
					}
					if (tusdt != null)
					{
						list.Add(tusdt.At);
					}
					list.Sort();
					// Arguments alternate key and value; source is empty when no service
					// contributed.
					this.snapshot = Payload.Obj(new object[]
					{
						"btcBrl",
						brl,
						"usdBrl",
						usd,
						"usdtBrl",
						(tusdt != null) ? new double?(tusdt.Price) : null,
						"observedAt",
						(list.Count > 0) ? list[0].ToString("o") : null,
						"source",
						(flag3 && flag4) ? "mempool.space + Mercado Bitcoin" : (flag3 ? "mempool.space" : (flag4 ? "Mercado Bitcoin" : ""))
					});
					// All three values present gives a 5 minute refresh; any missing one retries
					// after 1 minute.
					this.nextRequest = this.clock().AddMinutes((double)((brl.HasValue && usd.HasValue && tusdt != null) ? 5 : 1));
					dictionary = this.snapshot;
				}
			}
			finally
			{
				// Runs in finally so a failed refresh does not leave later callers blocked.
				this.gate.Release();
			}
			return dictionary;
		}
		private async Task<RevenueRates.Ticker> ReadTicker(string pair, CancellationToken token)
		{
			object[] array = await this.Download("https://api.mercadobitcoin.net/api/v4/tickers?symbols=" + pair, token).ConfigureAwait(false) as object[];
			RevenueRates.Ticker result;
			// The reply must be an array of exactly one entry whose pair matches the requested
			// one.
			if (array == null || array.Length != 1)
			{
				result = null;
			}
			else
			{
				IDictionary<string, object> dictionary = array[0] as IDictionary<string, object>;
				if (Payload.Text(dictionary, "pair") != pair)
				{
					result = null;
				}
				else
				{
					double? num = RevenueRates.ReadPositive(Payload.Value(dictionary, "last"));
					DateTime? dateTime = this.ReadTime(Payload.Value(dictionary, "date"));
					RevenueRates.Ticker ticker;
					if (!num.HasValue || !dateTime.HasValue)
					{
						ticker = null;
					}
					else
					{
						RevenueRates.Ticker ticker2 = new RevenueRates.Ticker();
						ticker2.Price = num.Value;
						ticker2.At = dateTime.Value;
						ticker = ticker2;
					}
					result = ticker;
				}
			}
			return result;
		}
		private async Task<object> Download(string url, CancellationToken token)
		{
			try
			{
				HttpResponseMessage response = await this.client.GetAsync(url, token).ConfigureAwait(false);
				object result2;
				try
				{
					// A non-success status throws HttpRequestException, which the catch below
					// turns into null.
					response.EnsureSuccessStatusCode();
					string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					string input = text;
					JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
					javaScriptSerializer.MaxJsonLength = 49152;
					javaScriptSerializer.RecursionLimit = 20;
					result2 = javaScriptSerializer.DeserializeObject(input);
				}
				finally
				{
					if (response != null)
					{
						((IDisposable)response).Dispose();
					}
				}
				return result2;
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				Exception ex2 = ex;
				// If the caller's token is cancelled, the exception propagates. Otherwise
				// timeouts, HTTP and parsing errors return null, and anything else is rethrown.
				bool flag = ex2 is HttpRequestException || ex2 is OperationCanceledException || ex2 is InvalidOperationException || ex2 is ArgumentException || ex2 is FormatException;
				if (!flag)
				{
					flag = (ex2 is OverflowException);
				}
				if (!flag)
				{
					throw;
				}
				return null;
			}
		}
		private DateTime? ReadTime(object value)
		{
			double? num = RevenueRates.ReadPositive(value);
			if (!num.HasValue)
			{
				return null;
			}
			double num2 = num.Value;
			// Converts to seconds: values of at least 1e17 are divided by 1e9, and values of at
			// least 1e12 by 1e3, so 1.2e12 becomes 1.2e9.
			if (num2 >= 1E+17)
			{
				num2 /= 1000000000.0;
			}
			else if (num2 >= 1E+12)
			{
				num2 /= 1000.0;
			}
			double totalSeconds = (this.clock() - RevenueRates.Epoch).TotalSeconds;
			// Accepts times from three hours before the clock up to 300 seconds after it.
			if (num2 < totalSeconds - RevenueRates.MaxQuoteAge.TotalSeconds || num2 > totalSeconds + 300.0)
			{
				return null;
			}
			return new DateTime?(RevenueRates.Epoch.AddSeconds(num2));
		}
		private static double? ReadPositive(object value)
		{
			double num;
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			// Only digits and a decimal point parse, so "12.5" passes while "-1" or "1e3" give
			// null, as do zero and infinity.
			if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out num) || !(num > 0.0) || double.IsInfinity(num))
			{
				return null;
			}
			return new double?(num);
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
