/*
 * Wraps one connection as a session bound to an ApplicationHub. Outgoing requests go through the
 * hub with a timeout, and PumpMessages keeps calling the hub's HandleRequest until it returns
 * false. An exception on either path is mapped to a close reason, which ends the session, and is
 * then rethrown. Heartbeats are sent as HeartBeat request and reply round-trips.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obmevia.Collections;
using Obmevia.Tcp.Hubs;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
	/// <summary>
	/// 通道类，带心跳功能，独立的网络通道请使用这个类（如 客户端）
	/// </summary>
	/// <typeparam name="TSession">连接会话类型</typeparam>
	public class ApplicationSession<TSession> : NetworkSession where TSession : NetworkSession
	{
		private readonly ApplicationHub<TSession> _hub;

		public ApplicationSession(IConnection connection, ApplicationHub<TSession> hub, ILoggerFactory loggerFactory) : base(connection, loggerFactory)
		{
			if (connection == null) { throw new ArgumentNullException(nameof(connection)); }
			if (hub == null) { throw new ArgumentNullException(nameof(hub)); }

			_hub = hub;
		}

		public ApplicationHub<TSession> Hub => _hub;

		/// <summary>
		/// 默认等待超时时间
		/// </summary>
		public virtual TimeSpan DefaultTimeout => TimeSpan.FromSeconds(30);

		/// <summary>
		/// 发起请求
		/// </summary>
		public Task<TReply> SendRequest<TRequest, TReply>(TRequest request)
		{
			return SendRequest<TRequest, TReply>(request, DefaultTimeout);
		}

		/// <summary>
		/// 发起请求
		/// </summary>
		public async Task<TReply> SendRequest<TRequest, TReply>(TRequest request, TimeSpan timeout)
		{
			// Fails fast on an inactive session instead of passing the request to the hub.
			if (!Active) { throw new SessionEndedException(this); }

			try
			{
				// The cast through object lets this session be passed as TSession. If the instance
				// is not a TSession, the InvalidCastException is caught below and ends the session
				// as an unknown error.
				return await _hub.SendRequest<TRequest, TReply>((TSession)(object)this, request, timeout).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				OnException(ex);
				throw;
			}
		}

		public override async Task PumpMessages()
		{
			try
			{
				while (await _hub.HandleRequest((TSession)(object)this).ConfigureAwait(false))
				{
					/* continue */
				}
			}
			catch (Exception ex)
			{
				OnException(ex);
				throw;
			}
		}

		private void OnException(Exception ex)
		{
			// For a session that has already ended, End is not called again; the caller still
			// rethrows.
			if (ex is SessionEndedException) { return; }

			if (ex is TimeoutException) { End(CloseReason.Timeout); return; }
			if (ex is LocalProtocolException) { _log.LogError(101, ex, "本地协议错误"); End(CloseReason.LocalError); return; }
			if (ex is RemoteProtocolException) { _log.LogError(102, ex, "远程协议错误"); End(CloseReason.RemoteError); return; }

			if (ex is System.IO.IOException) { End(CloseReason.IOException); return; }
			if (ex is ObjectDisposedException) { End(CloseReason.ObjectDisposed); return; }

			// Any exception not matched above is logged and closes the session with UnknownError.
			_log.LogError(103, ex, "未知的网络错误");
			End(CloseReason.UnknownError);
		}

		protected internal override Task SendHeartbeatRequest(TimeSpan timeout)
		{
			return SendRequest<HeartBeat, HeartBeat>(HeartBeat.Instance, timeout);
		}
	}
}
