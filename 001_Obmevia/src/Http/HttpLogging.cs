/*
 * Logging helpers for HttpLoggingHandler. A process-wide counter gives each logged exchange an id,
 * so a request entry and its response entry can be matched. Precompiled LoggerMessage delegates
 * then write both entries at Trace level, with the method or status line, the headers and the
 * body.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Obmevia.Http
{
    internal static class HttpLogging
    {
        private static long _serialNo = 0;

        /// <summary>
        /// Interlocked.Increment keeps ids unique across threads; the first id handed out is 1.
        /// </summary>
        public static long NextSerialNo() => System.Threading.Interlocked.Increment(ref _serialNo);

        private static readonly System.Action<ILogger, string, string, string, string, string, System.Exception> _logRequest =
            LoggerMessage.Define<string, string, string, string, string>(
                LogLevel.Trace,
                new EventId(1, "HttpRequest"),
                "Request {operationId}\r\n{method} {url}\r\n{headers}\r\n\r\n{body}");

        private static readonly System.Action<ILogger, string, string, string, string, string, System.Exception> _logResponse =
            LoggerMessage.Define<string, string, string, string, string>(
                LogLevel.Trace,
                new EventId(2, "HttpResponse"),
                "Response {operationId}\r\n{statusCode} {reasonPhrase}\r\n{headers}\r\n\r\n{body}");

        public static void HttpRequest(this ILogger logger, long operationId, HttpRequestMessage request, string body)
        {
            // Message headers and content headers are separate collections, so both are
            // concatenated. When there is no content, only the message headers are used.
            string headers = request.Headers.ToString() + request.Content?.Headers.ToString();
            _logRequest(
                logger, operationId.ToString("d"), request.Method.ToString(), request.RequestUri.ToString(),
                headers, body, null);
        }

        public static void HttpResponse(
            this ILogger logger, long operationId, HttpResponseMessage response, string body)
        {
            string headers = response.Headers.ToString() + response.Content?.Headers.ToString();

            // StatusCode is formatted with "d" so the numeric code is logged, for example 404,
            // rather than the enum name.
            _logResponse(
                logger, operationId.ToString("d"), response.StatusCode.ToString("d"), response.ReasonPhrase,
                headers, body, null);
        }
    }
}
