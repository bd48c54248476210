/*
 * Runs the server side of a session protocol. Start records that listening is wanted, calls the
 * subclass's StartListening, then loops on AcceptSession and registers each accepted session in a
 * dictionary keyed by Id, starting its message pump and idle watcher without awaiting them. A
 * session is removed when it raises Ended. When listening fails or an accept yields no session,
 * the listening flag is cleared and RestartLater calls Start again after RestartInterval, unless
 * Stop has cleared the should-listen flag in the meantime. Subclass failures go to virtual
 * Handle…Exception methods, which by default log, end any affected session and report the
 * exception as handled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
    /// <summary>
    ///     服务端会话管理器。
    /// </summary>
    /// <typeparam name="TSession">会话的类型。</typeparam>
    public abstract class ServerSideSessionManager<TSession> where TSession : NetworkSession
    {
        /// <summary>
        ///     会话字典。
        /// </summary>
        private readonly ConcurrentDictionary<long, TSession> _sessions = new ConcurrentDictionary<long, TSession>();

        /// <summary>
        ///     服务端会话管理器。
        /// </summary>
        /// <param name="loggerFactory">日志记录器工厂。</param>
        protected ServerSideSessionManager(ILoggerFactory loggerFactory)
        {
            // The logger category is the runtime type, so entries are labelled with the concrete
            // subclass rather than this base class.
            this._log = loggerFactory.CreateLogger(this.GetType());
        }

        /// <summary>
        ///     获取正在管理的会话列表。
        /// </summary>
        /// <value>当前会话列表。</value>
        public IEnumerable<TSession> Sessions => this._sessions.Values;

        /// <summary>
        ///     是否自动重连。
        /// </summary>
        /// <value>指定在无故停止监听的情况下是否自动重新开始监听，默认值为<see langword="true"/>。</value>
        protected virtual bool AutoRestart => true;

        /// <summary>
        ///     指定重试间隔的时长。
        /// </summary>
        /// <value>重试间隔时长，默认为 10 秒。</value>
        protected virtual TimeSpan RestartInterval => TimeSpan.FromSeconds(10);

        /// <summary>
        ///     最大交互空闲时间。
        /// </summary>
        /// <value>
        ///     在当前会话收到对方发送的消息之后，经过多久时间后还未收到下一个消息就认为会话已空闲，还未到空闲状态的时长不计，默认
        ///     30 秒。
        /// </value>
        /// <remarks>
        ///     下列情况下会自动更新交互状态：接收到数据、向对方发送数据、向对方发送心跳请求、收到对方心跳请求响应。
        /// </remarks>
        protected virtual TimeSpan MaxIdleTime => TimeSpan.FromSeconds(30);

        /// <summary>
        ///     超过最大空闲时间时的操作。默认为发送心跳请求。
        /// </summary>
        protected virtual IdleTimeUpBehavior IdleTimeUpBehavior => IdleTimeUpBehavior.Heartbeat;

        /// <summary>
        ///     会话开始时发生。
        /// </summary>
        public event SesstionEventHandler<TSession>? SessionStarted;

        /// <summary>
        ///     会话结束时发生。
        /// </summary>
        public event SesstionEventHandler<TSession>? SessionEnded;

        /// <summary>
        /// 触发 <see cref="SessionEnded"/>事件。
        /// </summary>
        /// <param name="session">要触发事件的会话。</param>
        protected virtual void OnSessionEnded(TSession session)
        {
            this.SessionEnded?.Invoke(this, new SessionEventArgs<TSession>(session));
        }

        /// <summary>
        /// 触发 <see cref="SessionStarted"/>事件。
        /// </summary>
        /// <param name="session">要触发事件的会话。</param>
        protected virtual void OnSessionStarted(TSession session)
        {
            this.SessionStarted?.Invoke(this, new SessionEventArgs<TSession>(session));
        }

        /// <summary>
        /// Registers an accepted session. The Ended handler is attached before the pump and idle
        /// watcher start, so an end that either of them causes still removes the session and raises
        /// SessionEnded. SessionStarted is raised last, after both background tasks are running.
        /// </summary>
        private void AddSession(TSession session)
        {
            this._log.LogTrace(1, "添加会话 {session}" , session);
            // If another session already has the same Id, TryAdd leaves the existing entry in
            // place.
            this._sessions.TryAdd(session.Id, session);
            session.Ended += (sender, args) =>
            {
                // The session is removed before OnSessionEnded runs, so SessionEnded handlers no
                // longer find it in Sessions.
                this.RemoveSession((TSession) sender!);
                this.OnSessionEnded((TSession) sender!);
            };
            this.PumpMessages(session).FireAndForget();
            this.WatchIdleStatus(session).FireAndForget();
            this.OnSessionStarted(session);
        }

        private void RemoveSession(TSession session)
        {
            this._log.LogTrace(2, "移除会话 {session}", session);
            this._sessions.TryRemove(session.Id, out var _);
        }

        /// <summary>
        /// Awaits the session's own pump. Any exception goes to HanldeMessagePumpingException and
        /// is rethrown into the fire-and-forget task only when that handler returns false.
        /// </summary>
        private async Task PumpMessages(TSession session)
        {
            try
            {
                await session.PumpMessages().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!this.HanldeMessagePumpingException(ex, session))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sleeps until the session would reach MaxIdleTime without activity, then calls
        /// OnIdleTimeUp. The settings are re-read on each pass. The loop ends when idle handling is
        /// disabled, when MaxIdleTime is not above one tick, or when the session is no longer
        /// Active.
        /// </summary>
        private async Task WatchIdleStatus(TSession session)
        {
            while (true)
            {
                if (this.IdleTimeUpBehavior == IdleTimeUpBehavior.None ||
                    this.MaxIdleTime <= TimeSpan.Zero)
                {
                    return;
                }

                var maxIdleTicks = this.MaxIdleTime.Ticks;
                if (maxIdleTicks <= 1)
                {
                    return;
                }

                if (!session.Active)
                {
                    return;
                }

                // LastActiveTickCount is compared with DateTime.UtcNow.Ticks, so both are in 100
                // ns ticks. For example, a MaxIdleTime of 30 s is 300,000,000 ticks; after
                // 200,000,000 ticks (20 s), dueTime is 100,000,000, so the watcher sleeps 10 s and
                // then rechecks, because activity in the meantime may have moved the deadline.
                var passed = DateTime.UtcNow.Ticks - session.LastActiveTickCount;
                var dueTime = maxIdleTicks - passed;
                if (dueTime <= 0)
                {
                    // If the idle action does not refresh LastActiveTickCount, the next pass after
                    // this full MaxIdleTime wait finds dueTime still at or below zero and runs the
                    // action again.
                    await this.OnIdleTimeUp(session).ConfigureAwait(false);
                    await Task.Delay(this.MaxIdleTime).ConfigureAwait(false);
                }
                else
                {
                    await Task.Delay(new TimeSpan(dueTime)).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Checks _shouldListen both before and after the delay, because Stop may run during the
        /// wait. Start is called again only if the flag is still set and AutoRestart is true, and a
        /// failed Start schedules another RestartLater.
        /// </summary>
        private async Task RestartLater()
        {
            if (!this._shouldListen)
            {
                this._log.LogTrace(10, "不应监听，不再重新启动监听");
                return;
            }
            if (!this.AutoRestart)
            {
                this._log.LogTrace(11, "自动重启禁用，不再重新启动监听");
                return;
            }

            this._log.LogTrace(12, "将在 {duration} 后重启监听", this.RestartInterval);
            await Task.Delay(this.RestartInterval).ConfigureAwait(false);
            if (!this._shouldListen)
            {
                this._log.LogTrace(13, "不应监听，不再重新启动监听");
                return;
            }

            this._log.LogTrace(14, "自动重启监听..");
            await this.Start().ConfigureAwait(false);
        }

        /// <summary>
        /// Clears _listening whether StopListening succeeds or throws, so Start's accept loop sees
        /// it false on its next pass. The exception is rethrown only if
        /// HandleStopListeningException returns false.
        /// </summary>
        private async Task ClearListeningStatus()
        {
            try
            {
                await this.StopListening().ConfigureAwait(false);
                this._listening = false;
            }
            catch (Exception ex)
            {
                this._listening = false;
                if (!this.HandleStopListeningException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 获取是否应处于监听状态。
        /// </summary>
        public bool Running => this._shouldListen;

        /// <summary>
        /// 开始监听会话。
        /// </summary>
        /// <returns>表示执行的异步任务</returns>
        public async Task Start()
        {
            // Set first so that a RestartLater scheduled further down finds the manager still
            // wanting to listen.
            this._shouldListen = true;

            if (!this._listening)
            {
                this._log.LogTrace(21, "试图开始监听..");
                try
                {
                    // If StartListening throws and the handler accepts the exception, _listening
                    // keeps its false value and the failure path below runs.
                    this._listening = await this.StartListening().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!this.HandleStartListeningException(ex))
                    {
                        throw;
                    }
                }
            }

            // On failure Start returns at once and leaves the retry to RestartLater, which runs in
            // the background.
            if (!this._listening)
            {
                this._log.LogTrace(22, "启动监听失败");
                this.RestartLater().FireAndForget();
                return;
            }

            this._log.LogTrace(23, "监听已启动");
            // The loop runs until listening is lost, so the task returned by Start stays pending
            // for as long as sessions are being accepted.
            while (true)
            {
                if (!this._listening)
                {
                    this.RestartLater().FireAndForget();
                    break;
                }

                TSession? session = default;
                try
                {
                    session = await this.AcceptSession().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!this.HandleSessionAcceptingException(ex))
                    {
                        throw;
                    }
                }

                // A null session, whether AcceptSession returned it or a handled exception left
                // it, is treated as loss of the listener. The status is cleared, and the next pass
                // schedules a restart and leaves the loop.
                if (session is null)
                {
                    this._log.LogTrace(24, "未能接受会话");
                    await this.ClearListeningStatus().ConfigureAwait(false);
                    continue;
                }
                
                this._log.LogTrace(25, "已接受会话 {session}", session);
                this.AddSession(session);
            }
        }

        /// <summary>
        /// 停止监听会话。
        /// </summary>
        /// <returns>表示执行的异步任务</returns>
        public async Task Stop()
        {
            // Cleared before stopping so that a pending or later RestartLater does not start
            // listening again.
            this._shouldListen = false;
            this._log.LogTrace(30, "正在停止监听");
            await this.ClearListeningStatus().ConfigureAwait(false);
            // The sessions are copied first so the loop works on a fixed set while ending sessions
            // may be removed from the dictionary.
            foreach (var s in this.Sessions.ToList())
            {
                s.End(CloseReason.ManagerStop);
            }
        }

        /// <summary>
        ///     当会话闲置时间超时时的处理。
        /// </summary>
        /// <param name="session">会话。</param>
        /// <returns>表示执行的异步任务。</returns>
        protected virtual async Task OnIdleTimeUp(TSession session)
        {
            switch (this.IdleTimeUpBehavior)
            {
                case IdleTimeUpBehavior.None:
                    return;
                case IdleTimeUpBehavior.EndSession:
                    // Null and inactive sessions are skipped, so a time-up for a session that has
                    // already ended does nothing.
                    if (session != null && session.Active)
                    {
                        this._log.LogTrace(31, "会话 {session} 超时，结束会话", session);
                        session.End(CloseReason.Timeout);
                    }
                    break;
                case IdleTimeUpBehavior.Heartbeat:
                    if (session != null && session.Active)
                    {
                        // The heartbeat gets a third of MaxIdleTime as its timeout, with a floor
                        // of 1 ms. For 30 s that is 30,000 / 3 = 10,000 ms; for 2 ms, integer
                        // division gives 0, which is raised to 1.
                        var timeout = (int) this.MaxIdleTime.TotalMilliseconds;
                        timeout /= 3;
                        if (timeout == 0) timeout = 1;
                        try
                        {
                            await session.SendHeartbeatRequest(TimeSpan.FromMilliseconds(timeout))
                                         .ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // A failed heartbeat ends the session through
                            // HandleHeartbeatException. The exception reaches WatchIdleStatus only
                            // if that handler returns false.
                            if (!this.HandleHeartbeatException(ex, session))
                            {
                                throw;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 启动监听时的客户端监听请求。
        /// </summary>
        /// <returns>表示执行的异步任务。</returns>
        protected abstract Task<bool> StartListening();

        /// <summary>
        /// 接受客户端连接。
        /// </summary>
        /// <returns>表示执行的异步任务。</returns>
        protected abstract Task<TSession?> AcceptSession();

        /// <summary>
        /// 停止监听时的操作。
        /// </summary>
        /// <returns>表示执行的异步任务。</returns>
        protected abstract Task StopListening();

        /// <summary>
        /// 处理开始监听失败。
        /// </summary>
        /// <param name="exception">异常。</param>
        /// <returns>取值为 <see langword="true"/> 表示异常已被处理，取值为 <see langword="false"/> 表示异常未被处理，应抛出。</returns>
        protected virtual bool HandleStartListeningException(Exception exception)
        {
            // Timeouts are logged as warnings and everything else as errors. Returning true in
            // both cases makes Start treat the failure as handled and schedule a restart instead
            // of throwing.
            if (exception is TimeoutException)
            {
                this._log.LogWarning(41, "启动监听超时");
            }
            else
            {
                this._log.LogError(42, exception, "启动监听异常");
            }

            return true;
        }

        /// <summary>
        /// 处理停止监听失败。
        /// </summary>
        /// <param name="exception">异常。</param>
        /// <returns>取值为 <see langword="true"/> 表示异常已被处理，取值为 <see langword="false"/> 表示异常未被处理，应抛出。</returns>
        protected virtual bool HandleStopListeningException(Exception exception)
        {
            // Every exception counts as handled, so Stop and ClearListeningStatus complete
            // normally.
            if (exception is TimeoutException)
            {
                this._log.LogWarning(43, "停止监听超时");
            }
            else
            {
                this._log.LogError(44, exception, "停止监听异常");
            }

            return true;

        }

        /// <summary>
        /// 处理接受连接失败。
        /// </summary>
        /// <param name="exception">异常。</param>
        /// <returns>取值为 <see langword="true"/> 表示异常已被处理，取值为 <see langword="false"/> 表示异常未被处理，应抛出。</returns>
        protected virtual bool HandleSessionAcceptingException(Exception exception)
        {
            // Every exception counts as handled, so Start is left with a null session and takes
            // the clear-and-restart path.
            if (exception is TimeoutException)
            {
                this._log.LogWarning(45, "接受会话超时");
            }
            else
            {
                this._log.LogError(46, exception, "接受会话异常");
            }

            return true;
        }

        /// <summary>
        /// 处理错误时异常。
        /// </summary>
        /// <param name="exception">异常。</param>
        /// <param name="session">会话。</param>
        /// <returns>取值为 <see langword="true"/> 表示异常已被处理，取值为 <see langword="false"/> 表示异常未被处理，应抛出。</returns>
        protected virtual bool HanldeMessagePumpingException(Exception exception, TSession session)
        {
            // Maps each exception type to a CloseReason and ends the session before logging.
            // Timeouts are only traced, unknown exceptions are logged as errors and the rest as
            // warnings. Returning true keeps the exception out of the fire-and-forget pump task.
            switch (exception)
            {
                case TimeoutException _:
                    session.End(CloseReason.Timeout);
                    this._log.LogTrace(51, "处理会话 {session} 消息超时", session);
                    break;
                case LocalProtocolException _:
                    session.End(CloseReason.LocalError);
                    this._log.LogWarning(52, exception, "处理会话 {session} 消息失败", session);
                    break;
                case RemoteProtocolException _:
                    session.End(CloseReason.RemoteError);
                    this._log.LogWarning(53, exception, "处理会话 {session} 消息失败", session);
                    break;
                case System.IO.IOException _:
                    session.End(CloseReason.IOException);
                    this._log.LogWarning(54, exception, "处理会话 {session} 消息失败", session);
                    break;
                case ObjectDisposedException _:
                    session.End(CloseReason.ObjectDisposed);
                    this._log.LogWarning(55, exception, "处理会话 {session} 消息失败", session);
                    break;
                default:
                    session.End(CloseReason.UnknownError);
                    this._log.LogError(56, exception, "处理会话 {session} 消息异常", session);
                    break;
            }

            return true;
        }

        /// <summary>
        /// 处理心跳异常。
        /// </summary>
        /// <param name="exception">异常。</param>
        /// <param name="session">会话。</param>
        /// <returns>取值为 <see langword="true"/> 表示异常已被处理，取值为 <see langword="false"/> 表示异常未被处理，应抛出。</returns>
        protected virtual bool HandleHeartbeatException(Exception exception, TSession session)
        {
            // Applies to heartbeat failures the same mapping from exception type to CloseReason
            // that HanldeMessagePumpingException uses.
            switch (exception)
            {
                case TimeoutException _:
                    session.End(CloseReason.Timeout);
                    this._log.LogTrace(61, "会话 {session} 心跳超时", session);
                    break;
                case LocalProtocolException _:
                    session.End(CloseReason.LocalError);
                    this._log.LogWarning(62, exception, "会话 {session} 心跳失败", session);
                    break;
                case RemoteProtocolException _:
                    session.End(CloseReason.RemoteError);
                    this._log.LogWarning(63, exception, "会话 {session} 心跳失败", session);
                    break;
                case System.IO.IOException _:
                    session.End(CloseReason.IOException);
                    this._log.LogWarning(64, exception, "会话 {session} 心跳失败", session);
                    break;
                case ObjectDisposedException _:
                    session.End(CloseReason.ObjectDisposed);
                    this._log.LogWarning(65, exception, "会话 {session} 心跳失败", session);
                    break;
                default:
                    session.End(CloseReason.UnknownError);
                    this._log.LogError(66, exception, "会话 {session} 心跳异常", session);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Both flags are volatile because Start's loop, Stop and the background RestartLater read
        /// and write them from different tasks. _listening tracks the actual listener, while
        /// _shouldListen tracks the requested state that Running reports.
        /// </summary>
        private volatile bool _listening;
        private volatile bool _shouldListen;
        protected readonly ILogger _log;
    }
}
