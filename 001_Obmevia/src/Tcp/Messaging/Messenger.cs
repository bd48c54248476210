/*
 * Frames messages over an IDataTransporter: each one is sent as a 36-byte header (body length,
 * message id and request id, all big-endian) followed by the body. Receiving loops over partial
 * reads until the header, and then the declared body length, are complete. One semaphore
 * serializes receives and another serializes sends, so a send and a receive may overlap but two of
 * the same kind never do. Trace logging of the raw bytes stays off unless the matching Enable flag
 * is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Obmevia.Tcp.Messaging
{
    public class Messenger : IMessageLoggingConfig
    {
        public Messenger(IDataTransporter transporter)
        {
            _transporter = transporter;
            _log = NullLogger.Instance;
        }

        public Messenger(IDataTransporter transporter, ILoggerFactory loggerFactory)
        {
            _transporter = transporter;
            _log = loggerFactory.CreateLogger<Messenger>();
        }

        private readonly IDataTransporter _transporter;
        private ILogger _log;
        private readonly SemaphoreSlim _readSemaphore = new SemaphoreSlim(1);
        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(1);

        private const int PackageLengthIndex = 0;
        private const int PackageLengthSize = sizeof(int);
        private const int MessageIdIndex = PackageLengthIndex + PackageLengthSize;
        private const int MessageIdSize = 16;
        private const int RequestIdIndex = MessageIdIndex + MessageIdSize;
        /// <summary>
        /// Header layout: length at 0 (4 bytes), message id at 4, request id at 20, body at 36.
        /// </summary>
        private const int HeaderSize = RequestIdIndex + 16;
        private const int DataIndex = HeaderSize;
        /// <summary>
        /// Caps the first body allocation, so a large declared length is not allocated before its
        /// bytes arrive.
        /// </summary>
        private const int InitialBodyBufferSize = 64 * 1024;

        public bool EnableOutgoingLogging { get; set; }
        public bool EnableIncomingLogging { get; set; }

        public async Task SendMessage(Message message)
        {
            await Send(message).ConfigureAwait(false);
        }

        public async Task<Message> RecieveMessage()
        {
            var header = new byte[HeaderSize];

            await _readSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                var offset = 0;

                do
                {
                    // A transporter may return fewer bytes than asked for, so reading continues
                    // from offset until all 36 bytes arrive.
                    var readlength = await _transporter.RecieveBytes(header, offset, HeaderSize - offset)
                        .ConfigureAwait(false);
                    offset += readlength;
                    if (readlength == 0)
                    {
                        // A stream that ends before any header byte is a clean close between
                        // messages and yields null; a stream that ends mid-header is a protocol
                        // error.
                        if (offset == 0)
                            return null;
                        throw new RemoteProtocolException(
                            $"Unexpected end of stream recieving message header. Recieved {offset}/{header.Length} bytes.");
                    }
                } while (offset < HeaderSize);

                if (EnableIncomingLogging && _log.IsEnabled(LogLevel.Trace))
                {
                    _log.LogTrace(1, "Recieved message header {length} bytes: [{data}]", header.Length, string.Concat(header.Select(b => b.ToString("X2"))));
                }

                var bodySize = NetworkBytes.ToInt32(header, PackageLengthIndex);
                var messageId = NetworkBytes.ToGuid(header, MessageIdIndex);
                var requestId = NetworkBytes.ToGuid(header, RequestIdIndex);

                // A negative length, which is what a set top bit on the wire decodes to, cannot
                // size an array and is rejected.
                if (bodySize < 0)
                {
                    throw new RemoteProtocolException(
                        $"Invalid message body length {bodySize} in message header.");
                }

                var data = new byte[Math.Min(bodySize, InitialBodyBufferSize)];
                offset = 0;

                while (offset < bodySize)
                {
                    if (offset == data.Length)
                    {
                        // Doubling in long avoids int overflow, and the cap makes the final size
                        // exactly bodySize; e.g. a 200000-byte body grows from 65536 to 131072,
                        // then to 200000.
                        var grown = new byte[(int)Math.Min(bodySize, (long)data.Length * 2)];
                        Buffer.BlockCopy(data, 0, grown, 0, offset);
                        data = grown;
                    }

                    var readlength = await _transporter.RecieveBytes(data, offset, data.Length - offset)
                        .ConfigureAwait(false);
                    offset += readlength;
                    if (readlength == 0)
                    {
                        throw new RemoteProtocolException(
                            $"Unexpected end of stream recieving message body. Recieved {offset}/{bodySize} bytes");
                    }
                }

                if (EnableIncomingLogging && _log.IsEnabled(LogLevel.Trace))
                {
                    _log.LogTrace(2, "Recieved message body {length} bytes: [{data}]", data.Length, string.Concat(data.Select(b => b.ToString("X2"))));
                }

                // Here data.Length equals bodySize, because the buffer only grows up to bodySize;
                // a zero-length body gives an empty array.
                return new Message(data, messageId, requestId);
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        private async Task Send(Message message)
        {
            var data = message.Data;
            // The whole frame is built before the semaphore is taken, so the lock is held only for
            // the write.
            var package = new byte[DataIndex + data.Length];

            NetworkBytes.FromInt32(data.Length).CopyTo(package, PackageLengthIndex);
            NetworkBytes.FromGuid(message.Id).CopyTo(package, MessageIdIndex);
            NetworkBytes.FromGuid(message.RequestId).CopyTo(package, RequestIdIndex);
            data.CopyTo(package, DataIndex);

            if (EnableOutgoingLogging && _log.IsEnabled(LogLevel.Trace))
            {
                _log.LogTrace(3, "Sending message {length} bytes: [{data}]", package.Length, string.Concat(package.Select(b => b.ToString("X2"))));
            }

            // Sending each frame in one call under the semaphore keeps frames from concurrent
            // senders from interleaving.
            await _writeSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {

                await _transporter.SendBytes(package).ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphore.Release();
            }
        }
    }
}
