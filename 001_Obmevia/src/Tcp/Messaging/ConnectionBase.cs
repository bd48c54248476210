/*
 * Base connection whose Close runs CloseConnection at most once and then makes Active false.
 */
using System.Threading;

namespace Obmevia.Tcp.Messaging
{
    public abstract class ConnectionBase : IConnection
    {
        private int _closed;

        public bool Active => Volatile.Read(ref _closed) == 0 && IsActive;

        public abstract bool IsActive { get; }
        public abstract IDataTransporter Transporter { get; }

        public bool Close()
        {
            if (_closed != 0)
                return false;
            // If two threads pass the check together, only the one that raises the counter to 1
            // closes the connection.
            if (Interlocked.Increment(ref _closed) != 1)
                return false;
            CloseConnection();
            return true;
        }

        protected abstract void CloseConnection();
    }
}
