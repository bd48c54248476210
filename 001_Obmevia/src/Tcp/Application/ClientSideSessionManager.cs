/*
 * Keeps one client-side network session alive. Start gets a session from the subclass's
 * StartSession, starts its message pump, asks AcceptSession whether to keep it, and only then
 * publishes it through SetSession. SetSession hooks the session's Ended event, starts an idle
 * watcher that heartbeats or ends a quiet session, and raises SessionStarted. When the session
 * ends, or when starting or accepting fails or is refused, RestartLater waits RestartInterval and
 * calls Start again unless Stop has set _stopping or AutoRestart is off. The Handle...Exception
 * methods map each failure to a CloseReason and return true to mark it handled.
 */
using System;
using System.Threading.Tasks;
using Obmevia.Threading;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
	public abstract class ClientSideSessionManager<TSession> where TSession : NetworkSession
	{
		protected readonly ILogger _log;
		/// <summary>
		/// The published session: null while none is running and again after its Ended handler
		/// runs. It is volatile because fire-and-forget tasks and event callbacks read and write
		/// it.
		/// </summary>
		private volatile TSession _session;

		/// <summary>
		/// May return null or throw. Either way Start schedules a retry, unless
		/// HandleSessionStartingException returns false, in which case Start rethrows.
		/// </summary>
		protected abstract Task<TSession> StartSession();

		protected ClientSideSessionManager(ILoggerFactory loggerFactory) 
		{
			_log = loggerFactory.CreateLogger(GetType());
		}


		public TSession Session => _session;

		/// <summary>
		/// Starts true, so Running reports false until Start is called. Stop sets it again, and
		/// RestartLater checks it both before and after its delay.
		/// </summary>
		private volatile bool _stopping = true;
		protected virtual bool AutoRestart => true;
		protected virtual TimeSpan RestartInterval => TimeSpan.FromSeconds(10);

		protected virtual TimeSpan MaxIdleTime => TimeSpan.FromSeconds(30);
		protected virtual IdleTimeUpBehavior IdleTimeUpBehavior => IdleTimeUpBehavior.Heartbeat;

		public event SesstionEventHandler<TSession> SessionStarted;
		public event SesstionEventHandler<TSession> SessionEnded;

		public bool Running => !_stopping;

		public async Task Start()
		{
			// Cleared before anything else, so any RestartLater scheduled below actually retries.
			_stopping = false;

			if (_session != null)
			{
				_log.LogTrace(1, "当前会话存在，不再启动");
				return;
			}
			_log.LogTrace(2, "开始启动会话");

			TSession session;
			try
			{
				session = await StartSession().ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (HandleSessionStartingException(e))
				{
					RestartLater().FireAndForget();
					return;
				}

				throw;
			}

			if (session == null)
			{
				_log.LogTrace(3, "无法启动会话");
				RestartLater().FireAndForget();
				return;
			}

			_log.LogTrace(4, "会话 {session} 启动，开始处理消息", session);
			// The pump runs before AcceptSession, so incoming messages keep being processed while
			// acceptance awaits. Pump failures go to HanldeMessagePumpingException.
			PumpMessages(session).FireAndForget();

			bool accepted;
			try
			{
				accepted = await AcceptSession(session).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (HandleSessionAcceptingException(e, session))
				{
					RestartLater().FireAndForget();
					return;
				}

				throw;
			}

			// A refused session is ended with ManagerGiveUp and never published. Its Ended handler
			// was never hooked, so the retry is scheduled here instead.
			if (!accepted)
			{
				session.End(CloseReason.ManagerGiveUp);
				RestartLater().FireAndForget();
				return;
			}

			SetSession(session);
		}

		public Task Stop()
		{
			_stopping = true;

			var session = _session;
			// If ending raises Ended, the RestartLater started by OnSessionEnding finds _stopping
			// set and does nothing.
			session?.End(CloseReason.ManagerStop);

			return Task.CompletedTask;
		}

		private async Task PumpMessages(TSession session)
		{
			try
			{
				await session.PumpMessages().ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (!HanldeMessagePumpingException(e, session))
					throw;
			}
		}

		/// <summary>
		/// Loops until idle handling is None, MaxIdleTime is zero or at most one tick, or the
		/// session is inactive, and it re-reads these properties on each pass. Example: with
		/// MaxIdleTime at 30 s and 12 s since LastActiveTickCount, 18 s are left, so it sleeps 18 s
		/// and checks again. At zero or less it awaits OnIdleTimeUp and rechecks at once.
		/// </summary>
		private async Task WatchIdleStatus(TSession session)
		{
			while(true)
			{
				if (IdleTimeUpBehavior == IdleTimeUpBehavior.None ||
					MaxIdleTime <= TimeSpan.Zero)
				{
					break;
				}

				long maxIdleTicks = MaxIdleTime.Ticks;
				if(maxIdleTicks <= 1)
				{
					break;
				}

				if(session.Active == false)
				{
					break;
				}

				// LastActiveTickCount is subtracted from DateTime.UtcNow.Ticks, so it must be in
				// the same UTC 100 ns tick units.
				long elapsedTicks = DateTime.UtcNow.Ticks - session.LastActiveTickCount;
				long leftTicks = maxIdleTicks - elapsedTicks;

				if (leftTicks <= 0)
				{
					await OnIdleTimeUp().ConfigureAwait(false);
					continue;
				}
				await Task.Delay(TimeSpan.FromTicks(leftTicks)).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Restarts re-enter Start, so a failed restart schedules the next one, and attempts repeat
		/// every RestartInterval until one succeeds or Stop is called.
		/// </summary>
		private async Task RestartLater()
		{
			if (_stopping)
			{
				_log.LogTrace(11, "Stopping, won't restart later");
				return;
			}

			if (!AutoRestart)
			{
				_log.LogTrace(12, "AutoRestart diabled, not going to restart later");
				return;
			}

			_log.LogTrace(13, "Will auto restart in {duration}", RestartInterval);

			await Task.Delay(RestartInterval).ConfigureAwait(false);

			// Checked again after the delay, so a Stop issued while waiting cancels the restart.
			if (_stopping)
			{
				_log.LogTrace(14, "Stopping, won't restart");
				return;
			}

			_log.LogTrace(15, "Auto restarting..");
			await Start().ConfigureAwait(false);
		}

		#region members for custom session management

		/// <returns>是否同意启动 Session。如果返回 false 则关闭该 Session</returns>
		protected virtual Task<bool> AcceptSession(TSession session) => Tasks.True;

		/// <summary>
		/// Subclasses can also call this to publish a session directly. Passing the current session
		/// does nothing.
		/// </summary>
		protected void SetSession(TSession session)
		{
			if (_session == session)
				return;

			session.Ended += OnSessionEnding;
			var oldSession = _session;
			// The old session's handler is removed before it is ended, so its Ended event neither
			// clears _session nor schedules a restart over the new session.
			if (oldSession != null)
			{
				oldSession.Ended -= OnSessionEnding;
				oldSession.End(CloseReason.ManagerReplace);
			}

			_session = session;

			WatchIdleStatus(session).FireAndForget();

			OnSessionStarted(session);
		}

		/// <summary>
		/// Ignores sender and clears whatever _session holds. It then raises SessionEnded for that
		/// session and schedules a restart.
		/// </summary>
		private void OnSessionEnding(object sender, CloseReason reason)
		{
			var session = _session;
			_session = null;
			OnSessionEnded(session);

			RestartLater().FireAndForget();
		}

		protected virtual void OnSessionStarted(TSession session) => SessionStarted?.Invoke(this, new SessionEventArgs<TSession>(session));
		protected virtual void OnSessionEnded(TSession session) => SessionEnded?.Invoke(this, new SessionEventArgs<TSession>(session));

		/// <summary>
		/// EndSession and Heartbeat act only on a session that is still active.
		/// </summary>
		protected virtual async Task OnIdleTimeUp()
		{
			var session = _session;

			switch (IdleTimeUpBehavior)
			{
				case IdleTimeUpBehavior.None:
					break;
				case IdleTimeUpBehavior.EndSession:
					if (session != null && session.Active)
					{
						_log.LogTrace(20, "会话 {session} 超时", session);
						session.End(CloseReason.Timeout);
					}
					break;
				case IdleTimeUpBehavior.Heartbeat:
					if (session != null && session.Active)
					{
						// The heartbeat timeout is a third of MaxIdleTime and at least 1 ms: 30 s
						// gives 10000 ms, while 2 ms gives 0, which becomes 1.
						int timeout = (int)MaxIdleTime.TotalMilliseconds;
						timeout /= 3;
						if (timeout == 0)
							timeout = 1;
						try
						{
							await session.SendHeartbeatRequest(TimeSpan.FromMilliseconds(timeout)).ConfigureAwait(false);
						}
						catch (Exception e)
						{
							if (!HandleHeartbeatException(e, session))
								throw;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Returning true makes Start swallow the exception and schedule a restart. An override
		/// returning false makes Start rethrow it.
		/// </summary>
		protected virtual bool HandleSessionStartingException(Exception exception)
		{
			if (exception is TimeoutException)
			{
				//正常情况
				_log.LogDebug(21, "会话启动超时");
			}
			else
			{
				_log.LogError(22, exception, "会话启动异常");
			}
			return true;
		}

		/// <summary>
		/// Ends the session with the CloseReason that matches the exception type before Start
		/// schedules the restart. Unrecognised types become UnknownError and are logged at error
		/// level.
		/// </summary>
		protected virtual bool HandleSessionAcceptingException(Exception exception, TSession session)
		{
			if (exception is TimeoutException)
			{
				//正常情况
				session.End(CloseReason.Timeout);
				_log.LogDebug(23, "会话 {session} 接受超时", session);
			}
			else if (exception is RemoteProtocolException)
			{
				session.End(CloseReason.RemoteError);
				_log.LogDebug(24, exception, "会话 {session} 接受失败", session);
			}
			else if (exception is LocalProtocolException)
			{
				session.End(CloseReason.LocalError);
				_log.LogDebug(25, exception, "会话 {session} 授受失败", session);
			}
			else if (exception is System.IO.IOException)
			{
				session.End(CloseReason.IOException);
				_log.LogDebug(26, exception, "会话 {session} 授受失败", session);
			}
			else if (exception is ObjectDisposedException)
			{
				session.End(CloseReason.ObjectDisposed);
				_log.LogDebug(27, exception, "会话 {session} 授受失败", session);
			}
			else
			{
				session.End(CloseReason.UnknownError);
				_log.LogError(28, exception, "会话 {session} 接受异常", session);
			}
			return true;
		}

		/// <summary>
		/// Returning true lets the fire-and-forget pump task finish quietly. Returning false
		/// rethrows inside it.
		/// </summary>
		protected virtual bool HanldeMessagePumpingException(Exception exception, TSession session)
		{
			if (exception is TimeoutException)
			{
				//正常情况
				session.End(CloseReason.Timeout);
				_log.LogDebug(31, "处理会话 {session} 消息超时", session);
			}
			else if (exception is RemoteProtocolException)
			{
				//正常情况
				session.End(CloseReason.RemoteError);
				_log.LogDebug(32, exception, "处理会话 {session} 消息失败", session);
			}
			else if (exception is LocalProtocolException)
			{
				session.End(CloseReason.LocalError);
				_log.LogDebug(33, exception, "处理会话 {session} 消息失败", session);
			}
			else if (exception is System.IO.IOException)
			{
				//正常情况
				session.End(CloseReason.IOException);
				_log.LogDebug(34, exception, "处理会话 {session} 消息失败", session);
			}
			else if (exception is ObjectDisposedException)
			{
				session.End(CloseReason.ObjectDisposed);
				_log.LogDebug(35, exception, "处理会话 {session} 消息失败", session);
			}
			else
			{
				session.End(CloseReason.UnknownError);
				_log.LogError(36, exception, "处理会话 {session} 消息异常", session);
			}

			return true;
		}
		/// <summary>
		/// Called from OnIdleTimeUp. Returning false rethrows through OnIdleTimeUp into
		/// WatchIdleStatus, which ends the idle watch.
		/// </summary>
		protected virtual bool HandleHeartbeatException(Exception exception, TSession session)
		{
			if (exception is TimeoutException)
			{
				session.End(CloseReason.Timeout);
				_log.LogDebug(41, exception, "会话 {session} 心跳超时", session);
			}
			else if (exception is RemoteProtocolException)
			{
				session.End(CloseReason.RemoteError);
				_log.LogDebug(42, exception, "会话 {session} 心跳失败", session);
			}
			else if (exception is LocalProtocolException)
			{
				session.End(CloseReason.LocalError);
				_log.LogDebug(43, exception, "会话 {session} 心跳失败", session);
			}
			else if (exception is System.IO.IOException)
			{
				session.End(CloseReason.IOException);
				_log.LogDebug(44, exception, "会话 {session} 心跳失败", session);
			}
			else if (exception is ObjectDisposedException)
			{
				session.End(CloseReason.ObjectDisposed);
				_log.LogDebug(45, exception, "会话 {session} 心跳失败", session);
			}
			else
			{
				session.End(CloseReason.UnknownError);
				_log.LogError(46, exception, "会话 {session} 心跳异常", session);
			}

			return true;
		}

		#endregion
	}
}
