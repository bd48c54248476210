/*
 * Exception that Messenger throws when incoming bytes break the framing.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class RemoteProtocolException : Exception
    {
        public RemoteProtocolException(string message)
            : base(message)
        {

        }
    }
}
