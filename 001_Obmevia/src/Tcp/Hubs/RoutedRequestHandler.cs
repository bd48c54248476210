/*
 * Abstract base that holds the session a derived handler works with.
 */
using Obmevia.Tcp.Messaging;

namespace Obmevia.Tcp.Hubs
{
    public abstract class RoutedRequestHandler<TSession> where TSession : NetworkSession
    {
        public TSession Session { get; set; }
    }
}
