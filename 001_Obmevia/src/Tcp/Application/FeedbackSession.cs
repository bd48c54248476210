/*
 * Network session that routes its traffic through a FeedbackHub. SendRequest sends a request and
 * awaits a Feedback<TReply>, PumpMessages handles incoming requests until the hub returns false,
 * and SendHeartbeatRequest sends "_connection/Ping". Both paths hand this session to the hub cast
 * to TSession, so the concrete session must be a TSession. On failure, OnException ends the
 * session with a matching CloseReason and the exception is rethrown.
 */
using Obmevia.Application;
using Obmevia.Tcp.Hubs;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Application
{
	public class FeedbackSession<TSession> : NetworkSession where TSession : NetworkSession
	{
		private readonly FeedbackHub<TSession> _hub;

		public FeedbackSession(IConnection connection, FeedbackHub<TSession> hub, ILoggerFactory loggerFactory) : base(connection, loggerFactory)
		{
			if (connection == null) throw new ArgumentNullException(nameof(connection));
			if (hub == null) throw new ArgumentNullException(nameof(hub));

			_hub = hub;
		}

		public FeedbackHub<TSession> Hub => _hub;

		public virtual TimeSpan DefaultTimeout => TimeSpan.FromSeconds(30);

		public Task<Feedback<TReply>> SendRequest<TReply>(string route) => SendRequest<TReply>(route, null);
		public Task<Feedback<TReply>> SendRequest<TReply>(string route, TimeSpan timeout) => SendRequest<TReply>(route, null, timeout);
		/// <summary>
		/// Both the route-only and the route-with-parameters overloads use DefaultTimeout, which is
		/// 30 seconds unless overridden.
		/// </summary>
		public Task<Feedback<TReply>> SendRequest<TReply>(string route, object parameters) => SendRequest<TReply>(route, parameters, DefaultTimeout);

		public async Task<Feedback<TReply>> SendRequest<TReply>(string route, object parameters, TimeSpan timeout)
		{
			// Thrown before the try, so it does not pass through OnException.
			if (!Active) throw new SessionEndedException(this);

			try
			{
				return await _hub.SendRequest<Feedback<TReply>>(route, parameters, timeout, (TSession)(object)this).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				OnException(e);
				throw;
			}
		}

		public override async Task PumpMessages()
		{
			try
			{
				while (await _hub.HandleRequest((TSession)(object)this).ConfigureAwait(false)) ;
			}
			catch (Exception e)
			{
				OnException(e);
				throw;
			}
		}

		private void OnException(Exception ex)
		{
			// A SessionEndedException leaves the session as it is. Every other type ends it with a
			// reason chosen by type, falling back to UnknownError.
			if (ex is SessionEndedException) return;

			if (ex is TimeoutException)
			{
				End(CloseReason.Timeout);
				return;
			}
			if (ex is LocalProtocolException)
			{
				//服务器的bug
				_log.LogError(1, "本地协议错误: " + ex.Message);
				End(CloseReason.LocalError);
				return;
			}
			if (ex is RemoteProtocolException)
			{
				//对方的bug
				_log.LogWarning(2, "远程协议错误: " + ex.Message);
				End(CloseReason.RemoteError);
				return;
			}
			if (ex is System.IO.IOException)
			{
				End(CloseReason.IOException);
				return;
			}

			if (ex is ObjectDisposedException)
			{
				End(CloseReason.ObjectDisposed);
				return;
			}

			End(CloseReason.UnknownError);
			_log.LogError(3, ex, "未知的网络错误");
		}

		protected internal override Task SendHeartbeatRequest(TimeSpan timeout) =>
			SendRequest<object>("_connection/Ping", null, timeout);
	}
}
