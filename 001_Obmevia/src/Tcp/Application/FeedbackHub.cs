/*
 * Request hub that answers with Feedback objects. SerializeReply turns a null reply into a shared
 * empty Feedback and passes any other non-Feedback result through Feedback.FromResult. Unknown
 * routes and handler exceptions are answered with error Feedback, and a handler exception also
 * ends the session.
 */
using Obmevia.Application;
using Obmevia.Json;
using Obmevia.Tcp.Hubs;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Application
{
	public class FeedbackHub<TSession> : RoutedRequestHub<TSession> where TSession : NetworkSession
	{
		protected FeedbackHub(ObjectJsonTransformer transformer, ILoggerFactory loggerFactory) : base(transformer, loggerFactory)
		{
			// Registers the built-in connection handler under "_connection", the prefix of the
			// heartbeat route "_connection/Ping" that FeedbackSession sends.
			Register(typeof(FeedbackConnectionHandler<TSession>), "_connection");
		}

		/// <summary>
		/// 返回一条错误消息并结束连接
		/// </summary>
		/// <param name="error">The error.</param>
		/// <param name="errorId">The error identifier.</param>
		protected object ErrorAndEndSession(string error, int? errorId = null) =>
			new CallbackReply<TSession>(new Feedback(error, null, errorId), session => session.End(CloseReason.LocalClose));

		private static readonly Feedback _empty = new Feedback(null, null);
		protected override byte[] SerializeReply(object reply, string route)
		{
			if (reply == null)
			{
				reply = _empty;
			}
			else if (!typeof(Feedback).GetTypeInfo().IsAssignableFrom(reply.GetType().GetTypeInfo()))
			{
				reply = Feedback.FromResult(reply);
			}

			return base.SerializeReply(reply, route);
		}

		protected override Task<object> ProcessUnknownRequest(string route, byte[] requestBody) => 
			Task.FromResult((object)new Feedback($"未找到指定的处理器: {route}", null, FeedbackErrors.FeatureNotFound));

		protected override bool OnHandlerException(Exception exception, RoutedRequestHandler<TSession> handler, RoutedAction action, out object reply)
		{
			_log.LogError(-1, exception, "处理请求出错({action})", action);

			var message = new Feedback("处理请求时出错: " + exception.Message, null, FeedbackErrors.ServiceError);

			// The reply carries a callback that ends the session with LocalError. Returning true
			// reports the exception as handled, with the reply set.
			reply = new CallbackReply<TSession>(message, session => session.End(CloseReason.LocalError));
			return true;
		}
	}
}
