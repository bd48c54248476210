/*
 * Lets a handler reply carry a value to serialize plus an action to run with the session;
 * HandleRequest serializes Value and invokes the callback after the reply is sent.
 */
using System;
using Obmevia.Tcp.Messaging;

namespace Obmevia.Tcp.Hubs
{
    public interface ICallbackReply<in TSession> where TSession : NetworkSession
    {
        object Value { get; }

        Action<TSession> ReplySentCallback { get; }
    }

    public class CallbackReply<TSession> : ICallbackReply<TSession> where TSession : NetworkSession
    {
        public CallbackReply(Action<TSession> callback)
        {
            // With no separate value, the reply object itself is what HandleRequest serializes.
            Value = this;
            ReplySentCallback = callback;
        }

        public CallbackReply(object value, Action<TSession> callback)
        {
            Value = value;
            ReplySentCallback = callback;
        }

        [Obmevia.Serialization.SerializeIgnore]
        public object Value { get; private set; }
        public Action<TSession> ReplySentCallback { get; private set; }
    }
}
