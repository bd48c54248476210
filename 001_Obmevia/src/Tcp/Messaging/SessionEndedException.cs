/*
 * Exception that names the ended session in its message, using the session's string form, and
 * keeps the session for handlers.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class SessionEndedException : Exception
    {
        private readonly NetworkSession _session;

        public SessionEndedException(NetworkSession session)
            : base(string.Format("Session {0} has ended.", session))
        {
            _session = session;
        }

        public NetworkSession Session => _session;
    }
}
