/*
 * Runs the HTTP client layer against a real loopback server. HttpTestServer hands each request's
 * method, raw URL, query and body to an answer function, then writes back its status and text as
 * UTF-8. The invoker facts check URL assembly with a base URL and extra parameters, form and JSON
 * bodies, failure feedback, and request logging captured by ListLoggerFactory. The server API fact
 * recomputes the client's request signature on the server side, and the build facts test URL,
 * body, MIME and cookie helpers without any network.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Obmevia.Application;
using Obmevia.Http;
using Obmevia.Json;
using Xunit;

namespace Tests
{
    /// <summary>A loopback HTTP server for the tests: answer(method, raw url, query, body) gives the status and the body.</summary>
    sealed class HttpTestServer : IDisposable
    {
        readonly HttpListener _listener;
        readonly Func<string, string, NameValueCollection, string, (int, string)> _answer;
        public string Url { get; }

        public HttpTestServer(Func<string, string, NameValueCollection, string, (int, string)> answer)
        {
            _answer = answer;
            // A port reported free may be taken before Start binds it, so Start is retried on a
            // fresh port; the filter lets attempts 0 to 4 fail, and the sixth failure propagates.
            for (var i = 0; ; i++)
            {
                Url = $"http://127.0.0.1:{TcpUtil.FreePort()}/";
                _listener = new HttpListener();
                _listener.Prefixes.Add(Url);
                try { _listener.Start(); break; }
                catch (HttpListenerException) when (i < 5) { }
            }
            // The accept loop runs in the background, and the constructor returns once the
            // listener has started.
            _ = Task.Run(Loop);
        }

        async Task Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                // Any failure to accept, such as after Dispose closes the listener, ends the loop.
                try { c = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                (int, string) answer;
                // An exception from the answer function becomes a 500 with its message as the
                // body, so the client still gets a response.
                try { answer = _answer(c.Request.HttpMethod, c.Request.RawUrl, c.Request.QueryString, body); }
                catch (Exception e) { answer = (500, e.Message); }
                var (status, text) = answer;
                var bytes = Encoding.UTF8.GetBytes(text);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes);
                c.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    sealed class ListLoggerFactory : ILoggerFactory, ILogger
    {
        /// <summary>
        /// Each entry is level, event id and formatted message separated by spaces, which the
        /// logging fact matches with regular expressions.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Every category gets this same instance, so all loggers write to one list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel l, EventId id, TState s, Exception e, Func<TState, Exception, string> f)
        {
            // Log calls may arrive from several threads, hence the lock around each Add.
            lock (Lines) Lines.Add(l + " " + id.Id + " " + f(s, e));
        }
    }

    public class HttpInvokerTests
    {
        /// <summary>
        /// Routes by URL prefix: fail answers 200 with an error body, crash 500, gone 404, and
        /// anything else echoes the method, raw URL and body as a JSON string.
        /// </summary>
        static (int, string) Echo(string method, string url, NameValueCollection q, string body)
            => url.StartsWith("/api/fail") ? (200, "{\"errorId\":430,\"error\":\"missing\",\"errors\":{\"id\":\"unknown\"}}")
             : url.StartsWith("/api/crash") ? (500, "oops")
             : url.StartsWith("/api/gone") ? (404, "no")
             : (200, JsonConvert.SerializeObject($"{method} {url} {body}"));

        static JsonHttpInvoker Invoker(string baseUrl, ILoggerFactory logger = null)
        {
            var inv = new JsonHttpInvoker((ObjectJsonTransformer)null, logger ?? NullLoggerFactory.Instance);
            inv.Context.BaseUrl = baseUrl;
            // The token parameter is appended to every URL the invoker builds, and its space shows
            // which escaping each path uses.
            inv.Context.AdditionalUrlParameters.Add(new RequestParameter("token", "t 1"));
            return inv;
        }

        [Fact]
        public async Task JsonInvoker_GetPostAndPostJson_ReachServerWithBaseUrlAndExtraParameters()
        {
            using var server = new HttpTestServer(Echo);
            var inv = Invoker(server.Url + "api");

            var get = await inv.Get<string>("get", new { q = "a&b", page = 2 });
            Assert.True(get.Success);
            // The value a&b is escaped as a%26b and the space as %20, and the token follows the
            // call's own parameters. The empty GET body leaves the trailing space, and a base URL
            // without a slash still joins with one.
            Assert.Equal("GET /api/get?q=a%26b&page=2&token=t%201 ", get.Result);

            var post = await inv.Post<string>("post", new { q = "a b" });
            // Post sends its parameters as a form body, where the space becomes +, while the token
            // stays in the URL.
            Assert.Equal("POST /api/post?token=t%201 q=a+b", post.Result);

            var urlParameters = new RequestParameterCollection { new RequestParameter("k", "v") };
            var json = await inv.PostJson<string>("json", new { a = 1 }, null, urlParameters);
            // PostJson keeps the explicit URL parameters before the token and serializes the
            // object as the body.
            Assert.Equal("POST /api/json?k=v&token=t%201 {\"a\":1}", json.Result);
        }

        /// <summary>
        /// Overriding BuildRequest to force PUT shows whether GetResponse builds its message
        /// through that method.
        /// </summary>
        sealed class PutInvoker() : JsonHttpInvoker((ObjectJsonTransformer)null, NullLoggerFactory.Instance)
        {
            protected override HttpRequestMessage BuildRequest(HttpRequestInfo request, RequestContext context)
            {
                var message = base.BuildRequest(request, context);
                message.Method = HttpMethod.Put;
                return message;
            }
        }

        [Fact]
        public async Task GetResponse_BuildsThroughTheOverridableBuildRequest()
        {
            using var server = new HttpTestServer(Echo);
            var response = await new PutInvoker().GetResponse(new FormRequestInfo { Method = HttpMethod.Get, Url = server.Url + "x" });
            // The server saw PUT despite the GET in the request info, and the absolute Url was
            // used as given.
            Assert.Equal("\"PUT /x \"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task JsonInvoker_FailureBodyErrorStatusAndRefusedConnection_GiveFailedFeedback()
        {
            using var server = new HttpTestServer(Echo);
            var inv = Invoker(server.Url + "api/");

            var failed = await inv.Get<string>("fail");
            // An errorId in a 200 body becomes failed feedback with the id, message and per-field
            // errors, and no result.
            Assert.Equal(430, failed.ErrorId);
            Assert.Equal("missing", failed.Error);
            Assert.Equal("unknown", failed.Errors["id"]);
            Assert.Null(failed.Result);

            var crashed = await inv.Post<string>("crash");
            Assert.False(crashed.Success);
            // A 500 maps to FeedbackErrors.ServiceError, while a 404 yields error id 430.
            Assert.Equal(FeedbackErrors.ServiceError, crashed.ErrorId);
            Assert.Equal(430, (await inv.Get<string>("gone")).ErrorId);

            // Nothing listens on a freshly picked free port, so the connection is refused; the
            // invoker reports failure instead of throwing.
            var refused = await Invoker($"http://127.0.0.1:{TcpUtil.FreePort()}/").Get<string>("x");
            Assert.False(refused.Success);
        }

        [Fact]
        public async Task LoggingHandler_LogsTrafficOnlyWhenEnabled_AndCutsLongBodies()
        {
            using var server = new HttpTestServer(Echo);
            var log = new ListLoggerFactory();
            var inv = Invoker(server.Url, log);

            await inv.Post<string>("quiet", new { a = 1 });
            // With detailed logging off, no line is written.
            Assert.Empty(log.Lines);

            inv.DetailedLoggingEnabled = true;
            await inv.Post<string>("loud", new { a = 1 });
            // One Trace entry per direction: id 1 for the request, id 2 for the response.
            Assert.Equal(2, log.Lines.Count);
            // The request entry shows the URL with the token unescaped, then headers, a blank line
            // and the form body.
            Assert.Matches(@"^Trace 1 Request \d+\r\nPOST http://127\.0\.0\.1:\d+/loud\?token=t 1\r\n(.|\r|\n)*\r\n\r\na=1$", log.Lines[0]);
            Assert.Matches(@"^Trace 2 Response \d+\r\n200 OK\r\n(.|\r|\n)*\r\n\r\n""POST /loud\?token=t%201 a=1""$", log.Lines[1]);

            log.Lines.Clear();
            // ShouldLog replaces the invoker's switch, and MaxResponseBodyBytes of 5 cuts only the
            // logged body.
            var handler = new HttpLoggingHandler(log, new HttpClientHandler()) { ShouldLog = () => true, MaxResponseBodyBytes = 5 };
            var text = await new HttpClient(handler).GetStringAsync(server.Url + "cut");
            Assert.Equal("\"GET /cut \"", text);
            // The caller still gets the full text, while the log keeps just the first five bytes:
            // the quote, GET and a space.
            Assert.EndsWith("\r\n\r\n\"GET ", log.Lines[1]);
        }
    }

    public class HttpServerApiTests
    {
        const string Secret = "s3cret";

        /// <summary>
        /// Recomputes the signature the client must send. Every query value except _hash and empty
        /// ones is taken, with key and value lowercased, sorted by key ordinally and joined with
        /// &amp;; then the body and the secret are appended and the result is hashed with MD5 as
        /// lowercase hex. For the echo call the string runs _appid=app1, _requestid, _timestamp,
        /// then name=ab c, since the underscore sorts before letters.
        /// </summary>
        static (int, string) Answer(string method, string url, NameValueCollection q, string body)
        {
            var forSign = string.Join("&", q.AllKeys.Where(k => k != "_hash" && q[k] != "")
                .OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(k => k.ToLowerInvariant() + "=" + q[k].ToLowerInvariant()));
            var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(forSign + body + Secret))).ToLowerInvariant();
            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - long.Parse(q["_timestamp"]);
            // Besides the hash, the server requires the app id, a timestamp within 60 seconds of
            // now and a 32-character request id; any failure answers error 401 in a 200 body.
            if (q["_hash"] != hash || q["_appid"] != "app1" || Math.Abs(age) > 60 || q["_requestid"].Length != 32)
                return (200, "{\"errorId\":401,\"error\":\"bad signature\"}");
            if (url.StartsWith("/v1/fail")) return (200, "{\"errorId\":409,\"error\":\"taken\"}");
            if (url.StartsWith("/v1/text")) return (200, "not json");
            // GET echoes the Name query value as JSON, and other methods echo the raw body.
            return (200, method == "GET" ? JsonConvert.SerializeObject(q["Name"]) : body);
        }

        [Fact]
        public async Task ServerApiClient_SignsRequests_AndThrowsOnErrorAnswers()
        {
            using var server = new HttpTestServer(Answer);
            var client = new ServerApiClient(new ApiClientConfig { AppId = "app1", AppSecret = Secret, RootUrl = server.Url, TimeoutMilliseconds = 10000 }, NullLoggerFactory.Instance);

            // The value keeps its case in the answer although the signature lowercases it; the
            // empty parameter takes no part in the signature.
            Assert.Equal("Ab C", await client.Get<string>("v1/echo", new Dictionary<string, string> { ["Name"] = "Ab C", ["empty"] = "" }));
            // The server echoes the posted body, which parses as a JSON object with a = 2.
            var posted = await client.Post<Dictionary<string, int>>("v1/sum", null, new { a = 2 });
            Assert.Equal(2, posted["a"]);

            var error = await Assert.ThrowsAsync<ServerApiException>(() => client.Get<string>("v1/fail"));
            // Error answers become ServerApiException carrying the server's id and message, marked
            // as fit to show to end users.
            Assert.Equal((409, "taken", true), (error.ErrorId, error.Message, error.EndUserFriendly));
            // A reply that is not JSON is reported with error id -1000.
            Assert.Equal(-1000, (await Assert.ThrowsAsync<ServerApiException>(() => client.Post<string>("v1/text"))).ErrorId);
        }
    }

    public class HttpBuildTests
    {
        [Fact]
        public void UrlBuilder_BuildsAndParsesQueries_FromFlattenedObjects()
        {
            // Extract flattens nested objects with dots, arrays with [index], null as an empty
            // value and booleans in lower case.
            var ps = RequestParameterCollection.Extract(new { a = 1, b = new { c = "x y" }, list = new[] { 1, 2 }, none = (string)null, on = true });
            Assert.Equal(new[] { "a=1", "b.c=x y", "list[0]=1", "list[1]=2", "none=", "on=true" }, ps.Select(p => p.Name + "=" + p.Value));
            // A collection of RequestParameter is flattened like any other array of objects, not
            // taken as ready-made parameters.
            Assert.Equal(new[] { "[0].Name=k", "[0].Value=v" }, RequestParameterCollection.Extract(new[] { new RequestParameter("k", "v") }).Select(p => p.Name + "=" + p.Value));

            var context = new RequestContext { BaseUrl = "http://h/base" };
            // An absolute URL ignores BaseUrl and keeps its own query, with the new parameters
            // after it. The empty none is left out, and brackets and spaces are percent-escaped.
            Assert.Equal("http://h/x?y=1&a=1&b.c=x%20y&list%5B0%5D=1&list%5B1%5D=2&on=true", UrlBuilder.BuildUrl("http://h/x?y=1", ps, context).OriginalString);
            // A relative URL is joined to BaseUrl with a slash.
            Assert.Equal("http://h/base/p", UrlBuilder.BuildUrl("p", null, context).OriginalString);
            context.AdditionalUrlParameters.Add(new RequestParameter("t", "1"));
            // AdditionalUrlParameters follow the call's own parameters.
            Assert.Equal("http://h/base/p?q=2&t=1", UrlBuilder.BuildUrl("p", new { q = 2 }, context).OriginalString);

            // Parsing decodes values, gives c without = an empty value and skips the empty segment
            // between the two ampersands.
            Assert.True(UrlBuilder.TryParseUrl("http://h/p?a=1&b=x%20y&c&&d=", out var uri, out var queries));
            Assert.Equal("/p", uri.AbsolutePath);
            Assert.Equal(new[] { "a=1", "b=x y", "c=", "d=" }, queries.Select(p => p.Name + "=" + p.Value));
            // A relative path also parses, with no query parameters; a malformed host returns
            // false.
            Assert.True(UrlBuilder.TryParseUrl("rel/path", out _, out queries));
            Assert.Empty(queries);
            Assert.False(UrlBuilder.TryParseUrl("http://[bad", out _, out _));
        }

        [Fact]
        public async Task RequestInfos_BuildFormMultipartAndJsonBodies()
        {
            var form = new ContentBuilder().AddParameter("a", "1 2").AddParameters(new { b = new[] { "x" } }).GetContent();
            // Form encoding writes spaces as + and escapes brackets.
            Assert.Equal("a=1+2&b%5B0%5D=x", await form.ReadAsStringAsync());
            Assert.Empty(await new ContentBuilder().GetContent().ReadAsByteArrayAsync());
            // A file part with no file name still carries its data, and a part with no name and no
            // bytes does not stop the content being built.
            Assert.Contains("name=\"f\"\r\n\r\nhi", await new ContentBuilder().AddFile("f", null, Encoding.UTF8.GetBytes("hi")).AddFile(null, null, new byte[0]).GetContent().ReadAsStringAsync());

            var context = new RequestContext { BaseUrl = "http://h" };
            var get = new FormRequestInfo { Method = HttpMethod.Get, Url = "g", Parameters = RequestParameterCollection.Extract(new { p = "v" }) }.BuildRequest(context);
            Assert.Equal("http://h/g?p=v", get.RequestUri.OriginalString);
            // For GET the parameters go into the URL and there is no body.
            Assert.Null(get.Content);

            var file = new RequestFile { Name = "f", FileName = "a.txt", DataStream = new MemoryStream(Encoding.UTF8.GetBytes("hello")) };
            // With files the request becomes multipart, and the parameters move from the URL into
            // the body.
            var post = new FormRequestInfo { Method = HttpMethod.Post, Url = "up", Parameters = RequestParameterCollection.Extract(new { p = "v" }), Files = new[] { file } }.BuildRequest(context);
            Assert.Equal("http://h/up", post.RequestUri.OriginalString);
            var type = post.Content.Headers.ContentType;
            Assert.Equal("multipart/form-data", type.MediaType);
            var body = await post.Content.ReadAsStringAsync();
            var boundary = type.Parameters.Single(x => x.Name == "boundary").Value;
            Assert.StartsWith("--" + boundary + "\r\n", body);
            Assert.Contains("name=\"f\"; filename=\"a.txt\"", body);
            Assert.Contains("\r\n\r\nhello\r\n--" + boundary, body);
            // Parameters come after the file parts, so the last one is followed by the closing
            // boundary.
            Assert.Contains("name=\"p\"\r\n\r\nv\r\n--" + boundary + "--", body);

            // For a JSON request the parameters stay in the URL, and the object becomes the UTF-8
            // JSON body.
            var json = new JsonRequestInfo(new { a = new[] { 1 } }, ObjectJsonTransformer.Create()) { Method = HttpMethod.Post, Url = "j", Parameters = RequestParameterCollection.Extract(new { k = "v" }) }.BuildRequest(context);
            Assert.Equal("http://h/j?k=v", json.RequestUri.OriginalString);
            Assert.Equal("application/json; charset=utf-8", json.Content.Headers.ContentType.ToString());
            Assert.Equal("{\"a\":[1]}", await json.Content.ReadAsStringAsync());
        }

        [Fact]
        public void MimeTypeResolver_MapsBothWays_FromDefaultAndReaderMappings()
        {
            var mimes = new MimeTypeResolver();
            // Lookup ignores case and accepts the extension with or without a leading dot; unknown
            // extensions give null.
            Assert.Equal("image/png", mimes.Resolve(".PNG"));
            Assert.Equal("application/json", mimes.Resolve("json"));
            Assert.Null(mimes.Resolve(".nope"));
            // The reverse lookup returns the extension without a dot.
            Assert.Equal("jpg", mimes.GetExtension("image/jpeg"));
            Assert.Throws<ArgumentNullException>(() => mimes.Resolve(null));

            // Mappings from a reader take the place of the defaults, so png is unknown here, and
            // extensions are stored in lower case.
            var own = new MimeTypeResolver(new StringReader("<m><item ext=\"Foo\" type=\"x/foo\"/></m>"));
            Assert.Equal("x/foo", own.Resolve("foo"));
            Assert.Equal("foo", own.GetExtension("x/foo"));
            Assert.Null(own.Resolve("png"));
            // An item without a type attribute makes the constructor throw FormatException.
            Assert.Throws<FormatException>(() => new MimeTypeResolver(new StringReader("<m><item ext=\"a\"/></m>")));
        }

        [Fact]
        public void WebCookie_ConvertsToAndFromCookie()
        {
            // Implicit conversions run both ways and map null to null.
            Cookie cookie = new WebCookie { Name = "n", Value = "v", Path = "/p", Domain = "h" };
            Assert.Equal(("n", "v", "/p", "h"), (cookie.Name, cookie.Value, cookie.Path, cookie.Domain));
            WebCookie back = new Cookie("a", "b", "/", "d");
            // ToString writes name=value followed by path and domain, separated by semicolons
            // without spaces.
            Assert.Equal("a=b;path=/;domain=d", back.ToString());
            Assert.Null((Cookie)(WebCookie)null);
            Assert.Null((WebCookie)(Cookie)null);
        }
    }
}
