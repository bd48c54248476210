/*
 * Builds a hub that, on top of its base class, registers HeartBeat as both a sendable and a
 * receivable request, so sessions on it can exchange heartbeats.
 */
using Obmevia.Tcp.Messaging;
using Obmevia.Tcp.Hubs;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
	/// <summary>
	/// 通道类，带心跳功能，共享的网络通道请使用这个类（如 服务器端）
	/// </summary>
	/// <typeparam name="TSession">连接会话类型</typeparam>
	public class ApplicationHub<TSession> : AttributeRequestHub<TSession> where TSession : NetworkSession
	{
		public ApplicationHub(IObjectSerializer serializer, ILoggerFactory loggerFactory) : base(serializer, loggerFactory)
		{
			this.RegisterSendableRequest<HeartBeat, HeartBeat>();
			// The receive handler echoes the incoming beat unchanged as the reply.
			this.RegisterRecieveableRequest<HeartBeat, HeartBeat>((beat, session) => beat);
		}
	}

	[Obmevia.Tcp.Hubs.Message(-1, ForRequest = typeof(HeartBeat), ExpectedReply = typeof(HeartBeat))]
	public class HeartBeat
	{
		public static readonly HeartBeat Instance = new HeartBeat();
	}
}
