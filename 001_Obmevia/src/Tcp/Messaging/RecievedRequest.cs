/*
 * Pairs a raw received request with its session so that a failure while sending the reply goes to
 * the session's handler. IO and disposed failures end the session and are swallowed; other
 * failures also end it and are then rethrown.
 */
using System;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Messaging
{
    public class RecievedRequest : IRecievedRequest
	{
		private readonly NetworkSession _session;
		private readonly IRecievedRequest _request;

		internal RecievedRequest(NetworkSession session, IRecievedRequest request)
		{
			_session = session;
			_request = request;
		}

		public byte[] Request => _request.Request;

		public async Task SendReply(byte[] reply)
		{
			try
			{
				await _request.SendReply(reply).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				if (_session.OnSendReplyException(ex)) return;

				throw;
			}
		}
	}
}
