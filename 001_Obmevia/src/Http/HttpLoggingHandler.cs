/*
 * Delegating handler that logs the request body before sending and the response body after
 * receiving, tagging both with the same serial number. It does this only when Trace logging is
 * enabled and ShouldLog returns true; otherwise requests pass straight through with no buffering.
 * Bodies over the configured byte limit, or of unknown length, are cut to a prefix. The prefix is
 * decoded using the Content-Type charset, else a byte-order mark, else UTF-8.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Obmevia.Http
{
    public class HttpLoggingHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        static readonly Encoding DefaultStringEncoding = Encoding.UTF8;

        // UTF-8
        const int UTF8CodePage = 65001;
        const int UTF8PreambleLength = 3;
        const byte UTF8PreambleByte0 = 0xEF;
        const byte UTF8PreambleByte1 = 0xBB;
        const byte UTF8PreambleByte2 = 0xBF;

        /// <summary>
        /// The first two BOM bytes are packed into one int so TryDetectEncoding can switch on them:
        /// (0xEF &lt;&lt; 8) | 0xBB gives 0xEFBB.
        /// </summary>
        const int UTF8PreambleFirst2Bytes = (UTF8PreambleByte0 << 8) | (UTF8PreambleByte1);

        // UTF-32
        const int UTF32CodePage = 12000;
        const int UTF32PreambleLength = 4;
        const byte UTF32PreambleByte0 = 0xFF;
        const byte UTF32PreambleByte1 = 0xFE;
        const byte UTF32PreambleByte2 = 0x00;
        const byte UTF32PreambleByte3 = 0x00;

        // Combination that can match the first 2 bytes of both Unicode or UTF-32 when little endian encoded
        const int UTF32OrUnicodePreambleFirst2Bytes = (UTF32PreambleByte0 << 8) | (UTF32PreambleByte1);

        // Unicode
        const int UnicodeCodePage = 1200;
        const int UnicodePreambleLength = 2;
        const byte UnicodePreambleByte0 = 0xFF;
        const byte UnicodePreambleByte1 = 0xFE;

        // Big Endian Unicode
        const int BigEndianUnicodeCodePage = 1201;
        const int BigEndianUnicodePreambleLength = 2;
        const byte BigEndianUnicodePreambleByte0 = 0xFE;
        const byte BigEndianUnicodePreambleByte1 = 0xFF;
        const int BigEndianUnicodePreambleFirst2Bytes = (BigEndianUnicodePreambleByte0 << 8) | (BigEndianUnicodePreambleByte1);

        /// <summary>
        /// Byte limits for logged bodies. With the default int.MaxValue, a body whose
        /// Content-Length is known is logged whole.
        /// </summary>
        public int MaxRequestBodyBytes { get; set; } = int.MaxValue;

        public int MaxResponseBodyBytes { get; set; } = int.MaxValue;

        /// <summary>
        /// The logger's category is HttpLoggingHandler; innerHandler performs the actual send.
        /// </summary>
        public HttpLoggingHandler(ILoggerFactory loggerFactory, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            _logger = loggerFactory.CreateLogger<HttpLoggingHandler>();
        }

        /// <summary>
        /// 获取或设置当前是否记录详细日志。
        /// </summary>
        /// <value>
        /// <see langword="true"/> 表示允许记录详细日志；否则 <see langword="false"/>。
        /// </value>
        public Func<bool> ShouldLog { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Both the logger's Trace level and ShouldLog must say yes. A null logger or a null
            // ShouldLog disables logging.
            if (!((_logger?.IsEnabled(LogLevel.Trace) ?? false) && (ShouldLog?.Invoke() ?? false)))
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var operationId = HttpLogging.NextSerialNo();
            string requestBody = "";
            if (request.Content != null)
            {
                requestBody = await ReadContentBody(request.Content, MaxRequestBodyBytes).ConfigureAwait(false);
            }

            _logger.HttpRequest(operationId, request, requestBody);
            // If sending throws, the exception propagates and no response entry is logged,
            // although the request entry has already been written.
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            string responseBody = "";
            if (response.Content != null)
            {
                responseBody = await ReadContentBody(response.Content, MaxResponseBodyBytes).ConfigureAwait(false);
            }

            _logger.HttpResponse(operationId, response, responseBody);
            return response;
        }

        /// <summary>
        /// The content is buffered first, so reading it for the log leaves it readable for the real
        /// consumer. When Content-Length is known and within maxBytes, the whole body is decoded by
        /// ReadAsStringAsync. When the length is larger, or unknown (a null length compares false),
        /// only the bytes returned by one read of up to maxBytes are decoded. For example, a
        /// 5000-byte body with maxBytes 1024 logs at most its first 1024 bytes.
        /// </summary>
        private async Task<string> ReadContentBody(HttpContent content, int maxBytes)
        {
            await content.LoadIntoBufferAsync().ConfigureAwait(false);
            if (content.Headers.ContentLength <= maxBytes)
            {
                return await content.ReadAsStringAsync().ConfigureAwait(false);
            }

            var contentStream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            var buffer = new byte[maxBytes];
            var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            // Rewinds the stream so later readers of the content start from the beginning.
            contentStream.Position = 0;
            var segment = new ArraySegment<byte>(buffer, 0, bytesRead);
            var encoding = GetEncoding(content.Headers, segment);
            encoding.GetDecoder().Reset(); // Reset the decoder state in case the last batch ended in mid-character bytes
            return encoding.GetString(buffer, 0, bytesRead);
        }

        /// <summary>
        /// A charset from Content-Type takes priority. An unknown charset name makes
        /// Encoding.GetEncoding throw ArgumentException, which is rethrown as
        /// InvalidOperationException and escapes SendAsync. Without a charset, the byte-order mark
        /// is sniffed, and UTF-8 is the last resort.
        /// </summary>
        private Encoding GetEncoding(HttpContentHeaders headers, ArraySegment<byte> buffer)
        {
            Encoding encoding = null;
            int preambleLength = -1;
            if (headers.ContentType != null && headers.ContentType.CharSet != null)
            {
                try
                {
                    encoding = Encoding.GetEncoding(headers.ContentType.CharSet);
                    preambleLength = GetPreambleLength(buffer, encoding);
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidOperationException("未知的文本编码", ex);
                }
            }

            if (encoding == null && !TryDetectEncoding(buffer, out encoding, out preambleLength))
            {
                encoding = DefaultStringEncoding;
                preambleLength = 0;
            }

            return encoding;
        }

        /// <summary>
        /// Checks the leading bytes for a byte-order mark. EF BB BF gives UTF-8 (3 bytes), FF FE 00
        /// 00 gives UTF-32 LE (4), FF FE gives UTF-16 LE (2), and FE FF gives UTF-16 BE (2).
        /// Example: FF FE 41 00 matches FF FE, but bytes 2–3 are not 00 00, so the result is
        /// Unicode. Fewer than two bytes, or EF BB without BF, gives no match.
        /// </summary>
        private static bool TryDetectEncoding(ArraySegment<byte> buffer, out Encoding encoding, out int preambleLength)
        {
            var array = buffer.Array;
            var offset = buffer.Offset;
            var count = buffer.Count;

            if (count >= 2)
            {
                switch ((array[offset] << 8) | array[offset + 1])
                {
                    case UTF8PreambleFirst2Bytes:
                        if (count >= 3 && array[offset + 2] == UTF8PreambleByte2)
                        {
                            encoding = Encoding.UTF8;
                            preambleLength = UTF8PreambleLength;
                            return true;
                        }
                        break;
                    case UTF32OrUnicodePreambleFirst2Bytes:
                        if (count >= 4 &&
                            array[offset + 2] == UTF32PreambleByte2 &&
                            array[offset + 3] == UTF32PreambleByte3)
                        {
                            encoding = Encoding.UTF32;
                            preambleLength = UTF32PreambleLength;
                        }
                        else
                        {
                            encoding = Encoding.Unicode;
                            preambleLength = UnicodePreambleLength;
                        }
                        return true;
                    case BigEndianUnicodePreambleFirst2Bytes:
                        encoding = Encoding.BigEndianUnicode;
                        preambleLength = BigEndianUnicodePreambleLength;
                        return true;
                }
            }

            encoding = null;
            preambleLength = 0;
            return false;
        }

        /// <summary>
        /// Returns how many leading bytes of the buffer are the given encoding's BOM, or 0 if it is
        /// absent. The four common encodings are checked by code page against the constants above;
        /// any other encoding is compared with its GetPreamble() bytes.
        /// </summary>
        private static int GetPreambleLength(ArraySegment<byte> buffer, Encoding encoding)
        {
            var array = buffer.Array;
            var offset = buffer.Offset;
            var count = buffer.Count;
            switch (encoding.CodePage)
            {
                case UTF8CodePage:
                    if (count < UTF8PreambleLength ||
                        array[offset + 0] != UTF8PreambleByte0 ||
                        array[offset + 1] != UTF8PreambleByte1 ||
                        array[offset + 2] != UTF8PreambleByte2)
                    {
                        return 0;
                    }
                    return UTF8PreambleLength;
                case UTF32CodePage:
                    if (count < UTF32PreambleLength ||
                        array[offset + 0] != UTF32PreambleByte0 ||
                        array[offset + 1] != UTF32PreambleByte1 ||
                        array[offset + 2] != UTF32PreambleByte2 ||
                        array[offset + 3] != UTF32PreambleByte3)
                    {
                        return 0;
                    }
                    return UTF32PreambleLength;
                case UnicodeCodePage:
                    if (count < UnicodePreambleLength ||
                        array[offset + 0] != UnicodePreambleByte0 ||
                        array[offset + 1] != UnicodePreambleByte1)
                    {
                        return 0;
                    }
                    return UnicodePreambleLength;
                case BigEndianUnicodeCodePage:
                    if (count < BigEndianUnicodePreambleLength ||
                        array[offset + 0] != BigEndianUnicodePreambleByte0 ||
                        array[offset + 1] != BigEndianUnicodePreambleByte1)
                    {
                        return 0;
                    }
                    return BigEndianUnicodePreambleLength;
                default:
                    var preamble = encoding.GetPreamble();
                    if (!BufferHasPrefix(buffer, preamble))
                    {
                        return 0;
                    }
                    return preamble.Length;
            }
        }

        /// <summary>
        /// Returns false for a null array or prefix, an empty prefix, or a prefix longer than the
        /// segment. Otherwise it compares byte by byte, starting at the segment's offset.
        /// </summary>
        private static bool BufferHasPrefix(ArraySegment<byte> buffer, byte[] prefix)
        {
            var byteArray = buffer.Array;
            if (prefix == null ||
                byteArray == null ||
                prefix.Length > buffer.Count ||
                prefix.Length == 0)
            {
                return false;
            }

            for (int i = 0, j = buffer.Offset; i < prefix.Length; i++, j++)
            {
                if (prefix[i] != byteArray[j])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
