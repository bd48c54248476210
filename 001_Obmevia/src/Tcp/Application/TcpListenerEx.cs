using System.Net;
using System.Net.Sockets;

namespace Obmevia.Tcp.Application
{
    /// <summary>
    /// 公开 <see cref="TcpListener.Active"/> 的 TCP 监听器。
    /// </summary>
    public class TcpListenerEx : TcpListener
    {
        public TcpListenerEx(IPAddress localaddr, int port) : base(localaddr, port)
        {
        }

        /// <summary>
        /// 获取监听器是否正在监听。
        /// </summary>
        public new bool Active => base.Active;
    }
}
