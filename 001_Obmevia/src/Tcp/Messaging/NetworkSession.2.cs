using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Obmevia.Tcp.Messaging
{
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
