/*
 * Matches replies to requests over one Messenger. Each outgoing request stores a
 * TaskCompletionSource under its message Id. The receive loop completes the matching source for
 * any incoming message with a non-empty RequestId, and it returns only messages with an empty
 * RequestId as new requests. A reply therefore reaches its waiting sender only while something is
 * calling RecieveRequest.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Messaging
{
    internal class RequestReplyMatcher
    {
        private readonly ILogger _log;
        private readonly Messenger _messenger;
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<Message>> _requests = new ConcurrentDictionary<Guid, TaskCompletionSource<Message>>();


        public RequestReplyMatcher(Messenger messenger, ILoggerFactory loggerFactory)
        {
            _messenger = messenger;
            _log = loggerFactory.CreateLogger<RequestReplyMatcher>();
        }

        public async Task<byte[]> SendRequest(byte[] request, TimeSpan timeout)
        {
            var message = new Message(request);

            var task = SendRequest(message);

            // TimeSpan.MaxValue means waiting with no timer at all.
            if (timeout == TimeSpan.MaxValue)
                return await task.ConfigureAwait(false);

            var wait = Task.Delay(timeout);

            // After a timeout the pending entry is removed. A reply that arrives later therefore
            // finds no entry, and RecieveMessage throws RemoteProtocolException for it.
            if (await Task.WhenAny(task, wait).ConfigureAwait(false) == wait)
            {
                _requests.TryRemove(message.Id, out _);

                throw new TimeoutException();
            }

            return await task.ConfigureAwait(false);
        }

        public async Task<IRecievedRequest> RecieveRequest()
        {
            var r = await RecieveMessage().ConfigureAwait(false);

            if (r == null)
                return null;

            return new RawRecievedRequest(_messenger, r);
        }

        /// <summary>
        /// The entry is added before sending so that even a very fast reply finds it. The entry is
        /// removed when the send fails, and again in the finally block once the reply or a failure
        /// ends the wait.
        /// </summary>
        private async Task<byte[]> SendRequest(Message message)
        {
            var tcs = new TaskCompletionSource<Message>();
            _requests.TryAdd(message.Id, tcs);

            _log.LogTrace(1, "Sending message(id = {id}), {length} bytes.", message.Id, message.Data.Length);

            try
            {
                await _messenger.SendMessage(message).ConfigureAwait(false);
            }
            catch
            {
                _requests.TryRemove(message.Id, out _);
                throw;
            }

            try
            {
                var ret = await tcs.Task.ConfigureAwait(false);
                return ret.Data;
            }
            finally
            {
                _requests.TryRemove(message.Id, out _);
            }
        }

        /// <summary>
        /// Consumes replies internally and keeps looping. It returns a message only when one is a
        /// new request, or null when the Messenger yields null.
        /// </summary>
        private async Task<Message> RecieveMessage()
        {
            while (true)
            {
                var r = await _messenger.RecieveMessage().ConfigureAwait(false);

                if (r == null)
                    return null;

                _log.LogTrace(2, "Recieved message {id}(requestId = {requestId}), {length} bytes.", r.Id, r.RequestId, r.Data.Length);

                if (r.RequestId == Guid.Empty)
                    return r;

                if (!_requests.TryGetValue(r.RequestId, out var tcs))
                    throw new RemoteProtocolException($"Request not found for reply message {r.Id}(requestId = {r.RequestId}), {r.Data.Length} bytes)");

                tcs.SetResult(r);
            }
        }

        internal class RawRecievedRequest : IRecievedRequest
        {
            private readonly Messenger _messenger;
            private readonly Message _message;

            public RawRecievedRequest(Messenger messenger, Message message)
            {
                _messenger = messenger;
                _message = message;
            }

            public byte[] Request => _message.Data;

            public async Task SendReply(byte[] reply)
            {
                // A fresh Guid becomes the reply's own Id, and the request's Id goes in RequestId,
                // which is what the peer's matcher looks up.
                var msg = new Message(reply, Guid.NewGuid(), _message.Id);

                await _messenger.SendMessage(msg).ConfigureAwait(false);
            }
        }
    }
}
