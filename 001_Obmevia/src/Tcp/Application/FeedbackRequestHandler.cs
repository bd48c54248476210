/*
 * Base for handlers that reply with Feedback. Success returns one shared empty Feedback. Error
 * returns an error Feedback, wrapped in a CallbackReply that ends the session with LocalClose when
 * endSession is true. FeedbackConnectionHandler uses Success to answer Ping, the heartbeat target.
 */
using Obmevia.Application;
using Obmevia.Tcp.Hubs;
using Obmevia.Tcp.Messaging;

namespace Obmevia.Tcp.Application
{
	public class FeedbackRequestHandler<TSession> : RoutedRequestHandler<TSession> where TSession : NetworkSession
	{
		private static readonly object _success = new Feedback(null, null);

		protected object Success() => _success;

		/// <summary>
		/// 一般错误消息，不断开连接
		/// </summary>
		/// <param name="error">The error.</param>
		/// <param name="endSession">if set to <c>true</c> [end session].</param>
		/// <param name="errorId">The error identifier.</param>
		protected object Error(string error, bool endSession = false, int? errorId = null)
		{
			var message = new Feedback(error, null, errorId);
			if (endSession)
			{
				return new CallbackReply<TSession>(message, session => session.End(CloseReason.LocalClose));
			}

			return message;
		}
	}

	internal class FeedbackConnectionHandler<TSession> : FeedbackRequestHandler<TSession>
		where TSession:NetworkSession
	{
		public object Ping() => Success();
    }
}
