using Obmevia.Tcp.Messaging;
using System;

namespace Obmevia.Tcp.Hubs
{
	interface ICallbackReply<in TSession>
		 where TSession : NetworkSession
	{
		Object Value { get; }

		Action<TSession> ReplySentCallback { get; }
	}
}
