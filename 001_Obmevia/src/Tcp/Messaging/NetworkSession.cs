/*
 * Provides the abstract base for one connection's session. Each instance takes a process-wide
 * increasing Id and wraps the connection's transporter in a Messenger and a RequestReplyMatcher.
 * Sends and receives pass through the matcher, and each success records the UTC tick count as the
 * last activity. A receive failure, a reply-send failure, or a closed connection seen through
 * Active ends the session. End raises Ended only when the connection's Close returns true.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Messaging
{
    public abstract class NetworkSession
	{
		private static long _serialNo;

		protected readonly ILogger _log;

		private readonly IConnection _connection;

		private readonly RequestReplyMatcher _matcher;

		private readonly long _id;

		private readonly Messenger _messenger;

        protected NetworkSession(IConnection connection, ILoggerFactory loggerFactory)
		{
			_connection = connection;
			// Interlocked.Increment keeps ids unique across threads, and the first session gets 1.
			_id = Interlocked.Increment(ref _serialNo);
			_messenger = new Messenger(connection.Transporter, loggerFactory);
			_matcher = new RequestReplyMatcher(_messenger, loggerFactory);
			_log = loggerFactory.CreateLogger(GetType());

			RefreshActiveTickCount();
		}

		public long Id => _id;

		/// <summary>
		/// Reading this has a side effect: an inactive connection ends the session with
		/// UnknownError before false is returned.
		/// </summary>
		public bool Active
		{
			get
			{
				var connAvtive = _connection.Active;

				if (!connAvtive)
				{
					End(CloseReason.UnknownError);
				}

				return connAvtive;
			}
		}

		public long LastActiveTickCount { get; private set; }

		public IConnection Connection => _connection;
		public IMessageLoggingConfig LoggingConfig => _messenger;

		public event EventHandler<CloseReason> Ended;

		public void End(CloseReason reason = CloseReason.LocalClose)
		{
			if (_connection.Close())
			{
				_log.LogTrace(1, "Ending session {id}: {reason}", Id, reason);

				OnEnded(reason);
			}
		}


        /// <summary>
        /// The activity tick is refreshed only after a reply arrives, so a timeout or send
        /// exception propagates without touching it.
        /// </summary>
        protected internal async Task<byte[]> SendRequest(byte[] request, TimeSpan timeout)
		{
			var responseData = await _matcher.SendRequest(request, timeout).ConfigureAwait(false);

			RefreshActiveTickCount();

			return responseData;
		}

        /// <summary>
        /// Returns null once the session has ended. A null from the matcher counts as RemoteClose,
        /// and IO and disposed errors end the session with the matching reason. Any other exception
        /// propagates unchanged.
        /// </summary>
        protected internal async Task<IRecievedRequest> RecieveRequest()
        {
            try
            {
                var r = await _matcher.RecieveRequest().ConfigureAwait(false);

                if (r != null)
                {
                    RefreshActiveTickCount();
                }
                else
                {
                    End(CloseReason.RemoteClose);
                }

                return r != null ? new RecievedRequest(this, r) : null;
            }
            catch (IOException)
            {
                End(CloseReason.IOException);
            }
            catch (ObjectDisposedException)
            {
                End(CloseReason.ObjectDisposed);
            }

            return null;
        }

        public abstract Task PumpMessages();

        protected internal abstract Task SendHeartbeatRequest(TimeSpan timeout);

        /// <summary>
        /// Every exception ends the session. True tells the caller the exception may be swallowed,
        /// for the IO and disposed cases. False, for anything else, comes after a warning is logged
        /// so that the caller rethrows.
        /// </summary>
        internal bool OnSendReplyException(Exception exception)
        {
            switch (exception)
            {
                case IOException _:
                    End(CloseReason.IOException);
                    return true;
                case ObjectDisposedException _:
                    End(CloseReason.ObjectDisposed);
                    return true;
                default:
                    End(CloseReason.UnknownError);
                    _log.LogWarning(2, exception,"未知网络异常");
                    return false;
            }
        }

        protected virtual void OnEnded(CloseReason reason)
        {
            Ended?.Invoke(this, reason);
        }

        private void RefreshActiveTickCount()
		{
			// Ticks are 100-nanosecond units.
			LastActiveTickCount = DateTime.UtcNow.Ticks;
		}

        public override string ToString() => Id.ToString();
    }

	public interface IDataTransporter
	{
		Task SendBytes(byte[] data);

		Task<int> RecieveBytes(byte[] buffer, int offset, int count);
	}

	public interface IConnection
	{
		bool Active { get; }

		IDataTransporter Transporter { get; }

		bool Close();
	}

	public enum CloseReason
	{
		Timeout = 0,

		/// <summary>远程对等端连接已关闭。</summary>
		RemoteClose = 1,

		/// <summary>本地应用程序关闭连接。</summary>
		LocalClose = 2,

		/// <summary>Manager主动关闭连接。</summary>
		ManagerStop = 3,

		ManagerReplace = 4,

		ManagerGiveUp = 5,

		LocalError = 6,

		RemoteError = 7,

		IOException = 8,

		ObjectDisposed = 9,

		UnknownError = 10,
	}
}
