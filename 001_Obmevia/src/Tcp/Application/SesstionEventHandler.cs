/*
 * Delegate for session event handlers, typed by the NetworkSession subtype in the arguments.
 */
using Obmevia.Tcp.Messaging;

namespace Obmevia.Tcp.Application
{
	public delegate void SesstionEventHandler<TSession>(object sender, SessionEventArgs<TSession> e)
		where TSession : NetworkSession;
}
