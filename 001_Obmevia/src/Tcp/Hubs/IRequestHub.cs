/*
 * Request/reply contract over sessions. SendRequest sends a request and awaits a typed reply
 * within a timeout, and HandleRequest takes a session and returns a bool.
 */
using Obmevia.Tcp.Messaging;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Hubs
{
	public interface IRequestHub<TSession>
	{
		Task<TReply> SendRequest<TRequest, TReply>(TSession session, TRequest request, TimeSpan timeout);

		Task<bool> HandleRequest(TSession session);
	}
}
