/*
 * Maps request and reply CLR types to nonzero integer type ids and exchanges them over a
 * NetworkSession as serialized bodies prefixed with a 4-byte id. Registration fills one shared
 * list. Entries without a handler are active: this side sends them through SendRequest. Entries
 * with a handler are passive: HandleRequest receives them, runs the handler and writes the reply
 * back. Task-returning handlers are awaited and their Result is read through a getter cached per
 * task type. A type not yet registered when it is sent or received raises a protocol exception.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obmevia.Reflection;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Obmevia.Tcp.Hubs
{
    public class BasicRequestHub<TSession> where TSession : NetworkSession
    {
        private readonly IObjectSerializer _serializer;
        protected readonly ILogger _log;

        /// <summary>
        /// Each entry pairs a request type and id with a reply type and id; a request type may
        /// appear at most once as active and once as passive.
        /// </summary>
        protected readonly List<RequestReply> _registry = new List<RequestReply>();

        public BasicRequestHub(IObjectSerializer serializer, ILoggerFactory loggerFactory)
        {
            _serializer = serializer;
            _log = loggerFactory.CreateLogger(GetType());
        }

        /// <summary>
        /// The cast to the synchronous delegate type selects the first Register overload; the null
        /// handler is what makes the entry active.
        /// </summary>
        public void RegisterSendableRequest<TRequest, TReply>(int requestTypeId, int replyTypeId)
        {
            Register<TRequest, TReply>(requestTypeId, replyTypeId, (Func<TRequest, TSession, TReply>)null);
        }

        public void RegisterRecieveableRequest<TRequest, TReply>(int requestTypeId, int replyTypeId, Func<TRequest, TSession, TReply> handleRequest)
        {
            if (handleRequest == null) throw new ArgumentNullException("handleRequest");
            Register(requestTypeId, replyTypeId, handleRequest);
        }

        /// <summary>
        /// Passing a Task-returning delegate resolves to the second Register overload, whose stored
        /// handler returns the Task itself as an object for HandleRequest to await.
        /// </summary>
        public void RegisterRecieveableRequest<TRequest, TReply>(int requestTypeId, int replyTypeId, Func<TRequest, TSession, Task<TReply>> handleRequest)
        {
            if (handleRequest == null) throw new ArgumentNullException("handleRequest");
            Register<TRequest, TReply>(requestTypeId, replyTypeId, handleRequest);
        }

        protected void Register<TRequest, TReply>(int requestTypeId, int replyTypeId, Func<TRequest, TSession, TReply> handleRequest)
        {
            // Zero is refused for both ids.
            if (requestTypeId == 0) throw new LocalProtocolException("requestTypeId should not be 0.");
            if (replyTypeId == 0) throw new LocalProtocolException("replyTypeId should not be 0.");

            bool passive = handleRequest != null;
            // Direction is part of the key: registering Foo once active and once passive is
            // allowed, while a second passive Foo throws.
            if (_registry.Where(x => x.IsPassive == passive).Any(x => x.Request.Type == typeof(TRequest)))
            {
                throw new LocalProtocolException(string.Format("Passive request type {0} alreay registered.", typeof(TRequest)));
            }
            // A type keeps one id wherever it appears, as request or reply: if Foo was registered
            // as a reply with id 7, registering it as a request with id 5 throws.
            if (_registry.SelectMany(x => new[] { x.Request, x.Reply }).Any(x => x.Type == typeof(TRequest) && x.TypeId != requestTypeId))
            {
                throw new LocalProtocolException(string.Format("Type {0} alreay registered with another id.", typeof(TRequest)));
            }
            if (_registry.SelectMany(x => new[] { x.Request, x.Reply }).Any(x => x.Type == typeof(TReply) && x.TypeId != replyTypeId))
            {
                throw new LocalProtocolException(string.Format("Type {0} alreay registered with another id.", typeof(TReply)));
            }

            // Adapter so the list can store untyped handlers; it casts the deserialized object to
            // TRequest before calling the typed handler.
            Func<object, TSession, object> wrappedHandler =   handleRequest != null ? (request, session) => handleRequest((TRequest)request, session) : (Func<object, TSession, object>)null;
            // Only the append runs under the list's SyncRoot lock.
            lock (((ICollection)_registry).SyncRoot)
            {
                _registry.Add(new RequestReply(new TypeWrapper(typeof (TRequest), requestTypeId), new TypeWrapper(typeof (TReply), replyTypeId), wrappedHandler));
            }

            var type = handleRequest == null ? "active" : "passive";
            _log.LogTrace(1, "Registered {type} types: request = {requestTypeId}({requestType}), reply = {replyTypeId}({replyType}", type, requestTypeId, typeof(TRequest), replyTypeId, typeof(TReply));
        }

        /// <summary>
        /// Same checks as the synchronous overload; the stored handler returns the handler's
        /// Task&lt;TReply&gt; as an object, unawaited.
        /// </summary>
        protected void Register<TRequest, TReply>(int requestTypeId, int replyTypeId, Func<TRequest, TSession, Task<TReply>> handleRequest)
        {
            if (requestTypeId == 0) throw new LocalProtocolException("requestTypeId");
            if (replyTypeId == 0) throw new LocalProtocolException("replyTypeId");

            bool passive = handleRequest != null;
            if (_registry.Where(x => x.IsPassive == passive).Any(x => x.Request.Type == typeof(TRequest)))
            {
                throw new LocalProtocolException(string.Format("Passive request type {0} alreay registered.", typeof(TRequest)));
            }
            if (_registry.SelectMany(x => new[] { x.Request, x.Reply }).Any(x => x.Type == typeof(TRequest) && x.TypeId != requestTypeId))
            {
                throw new LocalProtocolException(string.Format("Type {0} alreay registered with another id.", typeof(TRequest)));
            }
            if (_registry.SelectMany(x => new[] { x.Request, x.Reply }).Any(x => x.Type == typeof(TReply) && x.TypeId != replyTypeId))
            {
                throw new LocalProtocolException(string.Format("Type {0} alreay registered with another id.", typeof(TReply)));
            }

            Func<object, TSession, object> wrappedHandler = handleRequest != null ? (request, session) => handleRequest((TRequest)request, session) : (Func<object, TSession, object>)null;
            lock (((ICollection)_registry).SyncRoot)
            {
                _registry.Add(new RequestReply(new TypeWrapper(typeof(TRequest), requestTypeId), new TypeWrapper(typeof(TReply), replyTypeId), wrappedHandler));
            }

            var type = handleRequest == null ? "active" : "passive";
            _log.LogTrace(2, "Registered {type} types: request = {requestTypeId}({requestType}), reply = {replyTypeId}({replyType}", type, requestTypeId, typeof(TRequest), replyTypeId, typeof(TReply));
        }


        /// <summary>
        /// Serializes the request, prefixes the request id, awaits the session's reply bytes,
        /// checks their leading id against the registered reply id and deserializes the rest as the
        /// reply type.
        /// </summary>
        protected internal virtual async Task<TReply> SendRequest<TRequest, TReply>(TSession session, TRequest request, TimeSpan timeout)
        {
            var outType = request.GetType();
            // The entry is found by the request's runtime type, not by TRequest, so an instance of
            // a derived class needs its own registration.
            var record = _registry.FirstOrDefault(x => !x.IsPassive && x.Request.Type == outType);
            if (record == null) throw new LocalProtocolException(string.Format("Active request type {0} not registered.", outType));
            // TReply must be exactly the registered reply type.
            if (record.Reply.Type != typeof (TReply)) throw new LocalProtocolException(string.Format("TReply should be of type {0} but {1}.", record.Reply.Type, typeof (TReply)));

            var requestBytes = _serializer.BytesFromObject(request, outType);
            // Frame layout is a 4-byte type id followed by the serialized body: a 10-byte body
            // becomes a 14-byte frame with the body starting at offset 4.
            var sendBytes = new byte[requestBytes.Length + 4];
            NetworkBytes.FromInt32(record.Request.TypeId).CopyTo(sendBytes, 0);
            Buffer.BlockCopy(requestBytes, 0, sendBytes, 4, requestBytes.Length);

            var result = await session.SendRequest(sendBytes, timeout).ConfigureAwait(false);

            var retTypeId = NetworkBytes.ToInt32(result, 0);
            // A wrong reply id is raised as a remote protocol error, since it came from the peer.
            if (record.Reply.TypeId != retTypeId) throw new RemoteProtocolException(string.Format("Reply should be of type id {0} but {1}. Request: {2}.", record.Reply.TypeId, retTypeId, record.Request.TypeId));

            // Drops the 4-byte id so only the serialized body reaches the serializer.
            var responseBytes = new byte[result.Length - 4];
            Buffer.BlockCopy(result, 4, responseBytes, 0, responseBytes.Length);
            return (TReply) _serializer.ObjectFromBytes(responseBytes, record.Reply.Type);
        }

        /// <summary>
        /// Processes one incoming request per call: returns false when the session yields no
        /// request, otherwise true once the reply has been sent or skipped.
        /// </summary>
        protected internal async Task<bool> HandleRequest(TSession session)
        {
            var recieved = await session.RecieveRequest().ConfigureAwait(false);
            if (recieved == null) return false;

            var receivedBytes = recieved.Request;
            var inTypeId = NetworkBytes.ToInt32(receivedBytes, 0);
            // Only passive entries, those with a handler, can answer an incoming id; an unknown id
            // throws instead of being ignored.
            var record = _registry.FirstOrDefault(x => x.IsPassive && x.Request.TypeId == inTypeId);
            if (record == null) throw new RemoteProtocolException(string.Format("Passive request type id {0} not registered.", inTypeId));

            var requestBytes = new byte[receivedBytes.Length - 4];
            Buffer.BlockCopy(receivedBytes, 4, requestBytes, 0, requestBytes.Length);
            var requestObj = _serializer.ObjectFromBytes(requestBytes, record.Request.Type);
            // The handler result may be the reply, null, or a Task wrapping the reply.
            var reply = record.Handler(requestObj, session);

            // Task results are unwrapped first so the null and type checks below see the reply
            // itself.
            if (reply != null && reply.GetType().HasGenericClassDefination(typeof(Task<>), out _))
            {
                reply = await AwaitReplyTask(reply).ConfigureAwait(false);
            }

            // A null reply, including a task whose result is null, sends nothing and still counts
            // as handled.
            if (reply == null)
            {
                _log.LogWarning(3, "Invoked handler for request {inTypeId}, reply is null, nothing will be sent to the requester", inTypeId);
                return true;
            }
            // The check is an exact type match, so an instance of a subclass of the registered
            // reply type is rejected.
            if (reply.GetType() != record.Reply.Type) throw new LocalProtocolException(string.Format("Reply should be of type {0}.", record.Reply.Type));

            // A callback reply is serialized through its Value under the registered reply type,
            // and its callback runs only after SendReply has completed.
            var callbackReply = reply as ICallbackReply<TSession>;
            var replyBytes = _serializer.BytesFromObject(callbackReply != null ? callbackReply.Value : reply, record.Reply.Type);
            var sendBytes = new byte[replyBytes.Length + 4];
            NetworkBytes.FromInt32(record.Reply.TypeId).CopyTo(sendBytes, 0);
            Buffer.BlockCopy(replyBytes, 0, sendBytes, 4, replyBytes.Length);

            await recieved.SendReply(sendBytes).ConfigureAwait(false);

            if (callbackReply?.ReplySentCallback != null)
                callbackReply.ReplySentCallback(session);

            return true;
        }

        /// <summary>
        /// Awaits the task, so a faulted task rethrows here, then reads Result through a getter
        /// built once per concrete task type and kept in the shared static cache.
        /// </summary>
        private async Task<object> AwaitReplyTask(object reply)
        {
            await ((Task) reply).ConfigureAwait(false);

            var prop = RequestHubHelper.TaskResultGetters.GetOrAdd(reply.GetType(),
                                                                   type =>
                                                                   MemberDelegator.PropertyGetter(type.GetRuntimeProperty("Result")));
            reply = prop(reply);
            return reply;
        }

        /// <summary>
        /// Immutable pairing of a CLR type with its wire id.
        /// </summary>
        protected class TypeWrapper
        {
            private readonly Type _type;
            private readonly int _typeId;

            public TypeWrapper(Type type, int typeId)
            {
                _type = type;
                _typeId = typeId;
            }

            public Type Type { get { return _type; } }
            public int TypeId { get { return _typeId; } }
        }

        /// <summary>
        /// One registry entry; whether a handler is present alone decides its direction.
        /// </summary>
        protected class RequestReply
        {
            private readonly TypeWrapper _request;
            private readonly TypeWrapper _reply;
            private readonly Func<object, TSession, object> _handler;

            public RequestReply(TypeWrapper request, TypeWrapper reply, Func<object, TSession, object> handler)
            {
                _request = request;
                _reply = reply;
                _handler = handler;
            }

            public bool IsPassive { get { return Handler != null; } }
            public TypeWrapper Request { get { return _request; } }
            public TypeWrapper Reply { get { return _reply; } }
            public Func<object, TSession, object> Handler { get { return _handler; } }
        }
    }
}
