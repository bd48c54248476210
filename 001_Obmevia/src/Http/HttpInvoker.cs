/*
 * Base for service clients. It turns HttpRequestInfo objects into HttpRequestMessages, sends them
 * through a lazily created HttpClient wrapped in a logging handler, and parses responses into
 * Feedback<T> with a parser the subclass supplies. Invoke builds the message with the given
 * RequestContext or the shared one, and GetResponse sends it, turning transport errors and
 * non-success status codes into HttpInvokeException. OnException then maps that exception to an
 * error id, so the caller of Invoke receives a failed Feedback instead of an exception. The
 * protected Get, Post and PostJson helpers only describe requests; sending is left to Invoke or
 * GetResponse.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Obmevia.Application;
using Obmevia.Json;
using Microsoft.Extensions.Logging;

namespace Obmevia.Http
{
    public abstract class HttpInvoker
    {
        /// <summary>
        /// Created on first access to Http and then reused for every request sent by this invoker.
        /// </summary>
        private HttpClient _http;
        private readonly ILoggerFactory _loggerFactory;

        protected HttpInvoker(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public HttpClient Http => _http ?? (_http = CreateTheHttpClient());

        /// <summary>
        /// Default context used by Invoke and GetResponse whenever the caller passes null. Its
        /// BaseUrl and AdditionalUrlParameters therefore apply to all such requests.
        /// </summary>
        private readonly RequestContext _context = new RequestContext();

        public RequestContext Context => _context;

        /// <summary>
        /// The message is built before anything is awaited, so an exception thrown by BuildRequest
        /// reaches the caller directly instead of being turned into a Feedback.
        /// </summary>
        public Task<Feedback<T>> Invoke<T>(HttpRequestInfo request, RequestContext context = null)
        {
            var message = BuildRequest(request, context ?? _context);
            return Invoke<T>(message);
        }

        /// <summary>
        /// Exceptions from sending or parsing go through the OnException filter. When it returns
        /// true, the failed Feedback it produced is returned. When it returns false, the exception
        /// propagates unchanged, because an exception filter runs before the stack unwinds.
        /// </summary>
        public async Task<Feedback<T>> Invoke<T>(HttpRequestMessage message)
        {
            try
            {
                var response = await GetResponse(message).ConfigureAwait(false);
                return await GetResponseParser().Parse<T>(response).ConfigureAwait(false);
            }
            catch (Exception ex) when (OnException<T>(ex, out var result))
            {
                return result;
            }
        }

        /// <summary>
        /// Sends the request without parsing, so the caller can inspect the raw response.
        /// Non-success statuses still throw HttpInvokeException here, and unlike in Invoke, nothing
        /// catches it.
        /// </summary>
        public Task<HttpResponseMessage> GetResponse(HttpRequestInfo request, RequestContext context = null)
        {
            var message = BuildRequest(request, context ?? _context);
            return GetResponse(message);
        }

        /// <summary>
        /// Parses a response obtained elsewhere, for example from GetResponse, with the same parser
        /// Invoke uses. Exceptions thrown here are not routed through OnException.
        /// </summary>
        public Task<Feedback<T>> Parse<T>(HttpResponseMessage response)
        {
            return GetResponseParser().Parse<T>(response);
        }

        protected abstract ResponseParser GetResponseParser();

        /// <summary>
        /// The object is passed through RequestParameterCollection.Extract to get the parameter
        /// sequence before delegating.
        /// </summary>
        protected FormRequestInfo Get(string url, object parameters = null)
        {
            return Get(url, RequestParameterCollection.Extract(parameters));
        }

        protected FormRequestInfo Get(string url, IEnumerable<RequestParameter> parameters = null)
        {
            return CreateFormRequestInfo(HttpMethod.Get, url, parameters, null);
        }

        /// <summary>
        /// Single creation point for form requests. It is used by Get, Post and the JsonHttpInvoker
        /// shortcuts, so an override can set extra fields such as ContentBuilder on all of them.
        /// </summary>
        protected virtual FormRequestInfo CreateFormRequestInfo(HttpMethod method, string url, IEnumerable<RequestParameter> parameters, IEnumerable<RequestFile> files)
        {
            return new FormRequestInfo
            {
                Method = method,
                Url = url,
                Parameters = parameters,
                Files = files,
            };
        }

        protected FormRequestInfo Post(string url, object parameters = null, IEnumerable<RequestFile> files = null)
        {
            return Post(url, RequestParameterCollection.Extract(parameters), files);
        }

        protected FormRequestInfo Post(string url, IEnumerable<RequestParameter> parameters = null, IEnumerable<RequestFile> files = null)
        {
            return CreateFormRequestInfo(HttpMethod.Post, url, parameters, files);
        }

        /// <summary>
        /// The parameters go into the URL query, and the JSON value becomes the body.
        /// </summary>
        protected JsonRequestInfo PostJson(string url, JsonValue value, object parameters = null)
        {
            return PostJson(url, value, RequestParameterCollection.Extract(parameters));
        }

        protected JsonRequestInfo PostJson(string url, JsonValue value, IEnumerable<RequestParameter> urlParameters = null)
        {
            return CreateJsonRequestInfo(url, value, urlParameters);
        }

        /// <summary>
        /// Converts an arbitrary object to a JsonValue with the given transformer, or with
        /// ObjectJsonTransformer.Create() when none is passed.
        /// </summary>
        protected JsonRequestInfo PostJson(string url, object value, ObjectJsonTransformer transformer = null, IEnumerable<RequestParameter> urlParameters = null)
        {
            transformer = transformer ?? ObjectJsonTransformer.Create();
            return PostJson(url, transformer.ParseObject(value), urlParameters);
        }

        /// <summary>
        /// These parameters always go into the URL, because JsonRequestInfo.BuildUrl ignores the
        /// method. Form POST requests differ: their parameters go only into the body.
        /// </summary>
        protected virtual JsonRequestInfo CreateJsonRequestInfo(string url, JsonValue value, IEnumerable<RequestParameter> urlParameters)
        {
            return new JsonRequestInfo(value)
            {
                Method = HttpMethod.Post,
                Url = url,
                Parameters = urlParameters,
            };
        }

        /// <summary>
        /// Extension point: subclasses can adjust the message, for example by adding headers, after
        /// the request info has built it.
        /// </summary>
        protected virtual HttpRequestMessage BuildRequest(HttpRequestInfo request, RequestContext context)
        {
            return request.BuildRequest(context);
        }

        /// <summary>
        /// Only HttpInvokeException is handled; any other exception returns false and is rethrown
        /// by Invoke. The error id starts as ServiceError and is refined in order: first from a
        /// WebException status two levels down, then overwritten by the exception's own StatusCode
        /// if set, and finally by ResponseInvalid when the inner exception is a FormatException.
        /// The last applicable rule wins. For example, a StatusCode of 404 yields FeatureNotFound
        /// even if a nested WebException reported ConnectFailure.
        /// </summary>
        protected virtual bool OnException<T>(Exception exception, out Feedback<T> result)
        {
            if (exception is HttpInvokeException httpException)
            {
                var errorId = FeedbackErrors.ServiceError;
                if (httpException.InnerException is HttpRequestException httpRequestException)
                {
                    if (httpRequestException.InnerException is WebException webException)
                    {
                        // Statuses not listed here, such as Success or UnknownError, keep
                        // ServiceError.
                        switch (webException.Status)
                        {
                            case WebExceptionStatus.ConnectionClosed:
                            case WebExceptionStatus.TrustFailure:
                            case WebExceptionStatus.SecureChannelFailure:
                            case WebExceptionStatus.KeepAliveFailure:
                            case WebExceptionStatus.ProxyNameResolutionFailure:
                            case WebExceptionStatus.ConnectFailure:
                            case WebExceptionStatus.PipelineFailure:
                            case WebExceptionStatus.NameResolutionFailure:
                            case WebExceptionStatus.RequestProhibitedByProxy:
                                errorId = FeedbackErrors.ConnectionFailed;
                                break;

                            case WebExceptionStatus.ServerProtocolViolation:
                                errorId = FeedbackErrors.ResponseInvalid;
                                break;

                            // A ProtocolError that carries no HttpWebResponse keeps ServiceError.
                            case WebExceptionStatus.ProtocolError:
                                if (webException.Response is HttpWebResponse response)
                                    errorId = ErrorIdFromHttpStatusCode(response);
                                break;

                            case WebExceptionStatus.Timeout:
                            case WebExceptionStatus.ReceiveFailure:
                                errorId = FeedbackErrors.ResponseRecieveError;
                                break;

                            case WebExceptionStatus.Pending:
                            case WebExceptionStatus.MessageLengthLimitExceeded:
                            case WebExceptionStatus.CacheEntryNotFound:
                            case WebExceptionStatus.RequestProhibitedByCachePolicy:
                                errorId = FeedbackErrors.TransportionFailed;
                                break;

                            case WebExceptionStatus.RequestCanceled:
                            case WebExceptionStatus.SendFailure:
                                errorId = FeedbackErrors.RequestSendError;
                                break;
                        }
                    }
                }

                if (httpException.StatusCode != null)
                    errorId = ErrorIdFromHttpStatusCode(httpException.StatusCode.Value);

                if (httpException.InnerException is FormatException)
                {
                    errorId = FeedbackErrors.ResponseInvalid;
                }

                result = new Feedback<T>(default(T), httpException.Message, null, errorId);
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Transport failures become an HttpInvokeException with no content, and successful
        /// responses are returned as they are. For any other status, the body is read as a string
        /// first. EnsureSuccessStatusCode is then called only to obtain the HttpRequestException,
        /// which is wrapped together with that body and the status code.
        /// </summary>
        protected async Task<HttpResponseMessage> GetResponse(HttpRequestMessage request)
        {
            HttpResponseMessage response;
            string content;

            try
            {
                response = await Http.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new HttpInvokeException(ex.Message, null, ex);
            }

            if (response.IsSuccessStatusCode)
                return response;

            content = null;
            if (response.Content != null)
            {
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpInvokeException("获取了失败的回应", content, ex) { StatusCode = response.StatusCode };
            }

            return null;
        }

        protected static int ErrorIdFromHttpStatusCode(HttpWebResponse response) => ErrorIdFromHttpStatusCode(response.StatusCode);

        /// <summary>
        /// Maps an HTTP status to a FeedbackErrors id. Listed codes get a fixed id. Other codes
        /// fall back by range: 300–499 gives RequestError, 500–599 gives ServiceError, and anything
        /// else, such as 200 or 600, stays ServiceError. Example: 429 is not listed and lies in
        /// 300–499, so it yields RequestError.
        /// </summary>
        protected static int ErrorIdFromHttpStatusCode(HttpStatusCode statusCode)
        {
            int ret = FeedbackErrors.ServiceError;

            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.ProxyAuthenticationRequired:
                    ret = FeedbackErrors.AuthenticationRequired;
                    break;

                case HttpStatusCode.PaymentRequired:
                    ret = FeedbackErrors.NotEnoughCredit;
                    break;

                case HttpStatusCode.Forbidden:
                    ret = FeedbackErrors.AuthorizationRequired;
                    break;

                case HttpStatusCode.NotFound:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                    ret = FeedbackErrors.FeatureNotFound;
                    break;

                // A 408 gets RequestSendError, the same id OnException assigns to the WebException
                // statuses SendFailure and RequestCanceled.
                case HttpStatusCode.RequestTimeout:
                    ret = FeedbackErrors.RequestSendError;
                    break;

                case HttpStatusCode.BadRequest:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.LengthRequired:
                case HttpStatusCode.PreconditionFailed:
                case HttpStatusCode.RequestEntityTooLarge:
                case HttpStatusCode.RequestUriTooLong:
                case HttpStatusCode.UnsupportedMediaType:
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                case HttpStatusCode.ExpectationFailed:
                case HttpStatusCode.HttpVersionNotSupported:
                    ret = FeedbackErrors.RequestError;
                    break;

                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.NotImplemented:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    ret = FeedbackErrors.ServiceError;
                    break;

                default:
                    var httpStatusCode = (int) statusCode;
                    if (httpStatusCode >= 300 && httpStatusCode < 500)
                        ret = FeedbackErrors.RequestError;
                    else if (httpStatusCode >= 500 && httpStatusCode < 600)
                        ret = FeedbackErrors.ServiceError;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// The client's pipeline is an HttpLoggingHandler wrapping the handler from
        /// CreateHttpHandler. Subclasses can replace the inner handler or how the client is
        /// constructed around the logging handler.
        /// </summary>
        private HttpClient CreateTheHttpClient()
        {
            var handler = new HttpLoggingHandler(_loggerFactory, CreateHttpHandler());
            // ShouldLog reads DetailedLoggingEnabled on every request, so toggling the property
            // after the client exists still takes effect.
            handler.ShouldLog = () => DetailedLoggingEnabled;
            return CreateHttpClient(handler);
        }

        protected virtual HttpClient CreateHttpClient(HttpMessageHandler handler)
        {
            return new HttpClient(handler);
        }

        protected virtual HttpMessageHandler CreateHttpHandler()
        {
            // Gzip and deflate responses are decompressed by this inner handler, so both the
            // logging handler and the parser see the decompressed body.
            return new HttpClientHandler {AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip};
        }

        /// <summary>
        /// 获取或设置是否记录详细日志（请求和回应内容）
        /// </summary>
        /// <value>
        /// <c>true</c> 表示记录详细日志；否则 <c>false</c>。
        /// </value>
        public bool DetailedLoggingEnabled { get; set; }
    }
}
