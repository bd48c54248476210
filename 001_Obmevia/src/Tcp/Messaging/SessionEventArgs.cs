/*
 * Event data that carries the session an event concerns, typed to the concrete session class.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class SessionEventArgs<TSession>: EventArgs
		where TSession : NetworkSession
	{
		private readonly TSession _session;

		public SessionEventArgs(TSession session)
		{
			_session = session;
		}

		public TSession Session => _session;
	}
}
