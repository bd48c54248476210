/*
 * Calls a signed JSON HTTP API. Each verb method serializes the body, if any, and has
 * PrepareRequest add the app id, timestamp, request id and an MD5 signature to the query. It then
 * sends the request through a logging handler and passes the response text to PrepareResponse.
 * PrepareResponse throws ServerApiException when the reply carries errorId or error, and otherwise
 * the JSON is converted to T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Obmevia.Application;
using Obmevia.Collections;
using Obmevia.Times;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obmevia.Http
{
	public class ApiClientConfig
	{
		public string AppId { get; set; }
		public string AppSecret { get; set; }
		public string RootUrl { get; set; }
		public int? TimeoutMilliseconds { get; set; }
	}

	public class ServerApiClient
	{
		private readonly ILoggerFactory _loggerFactory;
		private readonly HttpClient _http;
		private readonly ApiClientConfig _config;
		/// <summary>
		/// One hash instance is shared by all requests, so PrepareRequest locks it; hash algorithm
		/// objects cannot be used concurrently.
		/// </summary>
		private readonly MD5 _md5 = MD5.Create();

		public ServerApiClient(ApiClientConfig config, ILoggerFactory loggerFactory)
		{
			_config = config;
			_loggerFactory = loggerFactory;
			_http = CreateHttpClient();
		}

		private HttpClient CreateHttpClient()
		{
			HttpClient http = new HttpClient(new HttpLoggingHandler(_loggerFactory, new HttpClientHandler())
			{
				ShouldLog = () => DetailedLoggingEnabled
			});
			if (_config.TimeoutMilliseconds != null)
			{
				http.Timeout = TimeSpan.FromMilliseconds(_config.TimeoutMilliseconds.Value);
			}

			return http;
		}

		public bool DetailedLoggingEnabled { get; set; }

		public async Task<T> Get<T>(string url, Dictionary<string, string> query = null)
		{
			string request = PrepareRequest(url, query, "");

			// GetStringAsync throws on a non-success status, while the other verbs read and check
			// the body whatever the status.
			string responseText = await _http.GetStringAsync(request).ConfigureAwait(false);

			JToken response = PrepareResponse(responseText);

			return response.ToObject<T>();
		}

		public async Task<T> Delete<T>(string url, Dictionary<string, string> query = null)
		{
			string request = PrepareRequest(url, query, "");

			HttpResponseMessage httpResponse = await _http.DeleteAsync(request).ConfigureAwait(false);
			string responseText = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

			JToken response = PrepareResponse(responseText);

			return response.ToObject<T>();
		}

		public async Task<T> Post<T>(string url, Dictionary<string, string> query = null, object body = null)
		{
			// A string body is sent as given, null sends "{}", and anything else is
			// JSON-serialized. The same text is both signed and sent, so the two must stay
			// identical.
			string bodyText = body as string;
			if (bodyText == null)
			{
				bodyText = body == null ? "{}" : JsonConvert.SerializeObject(body);
			}

			string request = PrepareRequest(url, query, bodyText);

			var httpBody = new StringContent(bodyText, Encoding.UTF8, "application/json");
			HttpResponseMessage httpResponse = await _http.PostAsync(request, httpBody);
			string responseText = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

			JToken response = PrepareResponse(responseText);

			return response.ToObject<T>();
		}

		public async Task<T> Put<T>(string url, Dictionary<string, string> query = null, object body = null)
		{
			string actualBody = body as string;
			if (actualBody == null)
			{
				actualBody = body == null ? "{}" : JsonConvert.SerializeObject(body);
			}

			string request = PrepareRequest(url, query, actualBody);

			var httpBody = new StringContent(actualBody, Encoding.UTF8, "application/json");
			HttpResponseMessage httpResponse = await _http.PutAsync(request, httpBody);
			string responseText = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

			JToken response = PrepareResponse(responseText);

			return response.ToObject<T>();
		}

		private string PrepareRequest(string url, Dictionary<string, string> query, string body)
		{
			// A dictionary passed in is changed in place: the signing keys, including _hash, are
			// written into it.
			query = query ?? new Dictionary<string, string>();
			query["_appid"] = _config.AppId;
			query["_timestamp"] = DateTime.Now.ToUnixTimestamp().ToString("d");
			query["_requestid"] = Guid.NewGuid().ToString("n");

			// The signed text keeps non-null, non-empty pairs, lowercased and sorted by key,
			// joined as k=v with "&". _hash is left out so a value from an earlier call does not
			// feed in. Caller keys B=X and a=1 contribute a=1 and b=x in that order.
			string forSign = string.Join("&", query.Where(x => x.Value != null)
				.Select(x => new KeyValuePair<string, string>(x.Key.ToLowerInvariant(), x.Value.ToLowerInvariant()))
				.Where(x => x.Key != "_hash")
				.Where(x => !string.IsNullOrEmpty(x.Value))
				.OrderBy(x => x.Key)
				.Select(x => x.Key + "=" + x.Value));

			string hash;
			lock (_md5)
				hash = string.Join("", _md5.ComputeHash(Encoding.UTF8.GetBytes(forSign + body + _config.AppSecret)).Select(x => x.ToString("x2")));
			query["_hash"] = hash;

			// A '?' already in url makes the query continue with '&'. Every pair is escaped and
			// sent, including empty ones the signature skipped.
			return _config.RootUrl + url + (url.IndexOf('?') >= 0 ? '&' : '?') +
				query.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? "")).JoinWith("&");
		}

		private JToken PrepareResponse(string response)
		{
			JToken jToken;
			try
			{
				jToken = JToken.Parse(response);
			}
			catch (JsonReaderException)
			{
				throw new ServerApiException(-1000, "返回格式错误: " + response);
			}

			if (jToken is JObject rspObj)
			{
				int? errorId = rspObj.Root.Value<int?>("errorId");
				string error = rspObj.Root.Value<string>("error");

				// Only a JSON object is checked for errors. An object with error but no errorId
				// reports -1000, and arrays or plain values are returned unchecked.
				if (errorId != null || error != null)
				{
					throw new ServerApiException(errorId ?? -1000, error);
				}
			}

			return jToken;
		}
	}

	public class ServerApiException : BusinessException
	{
		public ServerApiException(int errorId, string error) : base(error, errorId)
		{
		}
	}
}
