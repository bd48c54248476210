/*
 * Plain exception type that carries only a message.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class LocalProtocolException : Exception
    {
        public LocalProtocolException(string message)
            : base(message)
        {

        }
    }
}
