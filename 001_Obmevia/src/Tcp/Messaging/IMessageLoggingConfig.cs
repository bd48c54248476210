/*
 * Two settable switches that turn logging of outgoing and incoming messages on or off.
 */
namespace Obmevia.Tcp.Messaging
{
    public interface IMessageLoggingConfig
    {
        bool EnableOutgoingLogging { get; set; }

        bool EnableIncomingLogging { get; set; }
    }
}
