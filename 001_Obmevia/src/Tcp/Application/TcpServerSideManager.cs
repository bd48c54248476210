/*
 * Implements the server listener hooks over TCP. StartListening creates and starts a listener on
 * the configured address and port, AcceptSession waits for clients on it and builds sessions
 * through the subclass's CreateSession, and StopListening shuts it down and clears it. The
 * listener lives in a single field: StartListening sets it, StopListening clears it, and
 * AcceptSession works on a copy. With EnableSsl on, each client is authenticated as a server over
 * TLS before a session is created, and a client that fails is dropped without ending the accept
 * loop.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Obmevia.Tcp.Messaging;
using Microsoft.Extensions.Logging;

namespace Obmevia.Tcp.Application
{
    /// <summary>
    /// 基于 TCP 的服务端会话管理器。
    /// </summary>
    /// <typeparam name="TSession">会话的类型。</typeparam>
    public abstract class TcpServerSideManager<TSession> : ServerSideSessionManager<TSession>
        where TSession : NetworkSession
    {
        /// <summary>
        /// 内部使用，初始化协议、服务器和端口信息。子类的构造函数不能直接调用此构造函数，应该为需要调用的构造函数自行实现参数转发功能。
        /// </summary>
        /// <param name="ip">终结点的 IP 地址。</param>
        /// <param name="port">端口号。</param>
        /// <param name="loggerFactory">日志记录器工厂。</param>
        protected TcpServerSideManager(IPAddress ip, ushort port, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            this._ip = ip;
            this._port = port;
        }

        /// <summary>
        ///  获取 IP 地址。
        /// </summary>
        public IPAddress IPAddress => this._ip;

        /// <summary>
        /// 获取端口号。
        /// </summary>
        public ushort Port => this._port;

        /// <summary>
        /// 是启用 SSL。
        /// </summary>
        /// <value><see langword="true"/> 表示启用 SSL。</value>
        protected virtual bool EnableSsl => false;

        /// <summary>
        /// 要求客户端证书。
        /// </summary>
        /// <value><see langword="true"/> 表示要求客户端提供证书，客户端未提供证书会导致连接失败。</value>
        protected virtual bool ClientCertRequired => false;

        /// <summary>
        /// 检查证书回避。
        /// </summary>
        /// <value><see langword="true"/> 表示需要检查本地或其他节点的证书回避列表。</value>
        protected virtual bool CheckCertRevocation => false;

        /// <summary>
        /// 服务器证书。
        /// </summary>
        /// <value>当开启 SSL 服务时，向客户端提供的服务器证书。</value>
        protected virtual X509Certificate? ServerCertificate => null;

        /// <summary>
        /// 验证客户端证书。
        /// </summary>
        /// <param name="certificate">证书。</param>
        /// <param name="chain">证书链。</param>
        /// <param name="sslPolicyErrors">SSL/TLS 错误。</param>
        /// <returns>如果证书有效，则为 <see langword="true"/>，否则为 <see langword="false"/>。</returns>
        protected virtual bool ValidateClientCertificate(X509Certificate? certificate,
                                                         X509Chain? chain,
                                                         SslPolicyErrors sslPolicyErrors)
        {
            // This default rejects every client certificate, so with EnableSsl on, every handshake
            // fails and each client is dropped unless a subclass overrides it.
            return false;
        }

        /// <summary>
        /// 接受新连接。
        /// </summary>
        protected override async Task<TSession?> AcceptSession()
        {
            // The field is read once, so a concurrent StopListening that sets it to null does not
            // affect this call. A null listener yields a null session, which makes the base Start
            // clear listening and schedule a restart.
            var listener = this._listener;
            if (listener is null)
            {
                this._log.LogError(101, "未在监听 {ip}:{port}, 没接受任何客户端", this._ip, this._port);
                return default(TSession);
            }

            // The loop only repeats after a client fails TLS authentication. A plain or
            // authenticated client returns on the first pass, and once the listener is no longer
            // Active the method returns null.
            while (listener.Active)
            {
                var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                this._log.LogTrace(102, "接受新客户端连接: {endpoint}", client.Client.RemoteEndPoint);

                if (this.EnableSsl)
                {
                    var networkStream = client.GetStream();
                    var ssl = new SslStream(networkStream,
                                            false,
                                            (sender, certificate, chain, errors)
                                                => this.ValidateClientCertificate(certificate, chain, errors));
                    try
                    {
                        // The handshake is awaited through TimeoutAfter with a 30 second limit. A
                        // failure other than AuthenticationException is caught by the second
                        // handler, which also disposes the client.
                        await ssl.AuthenticateAsServerAsync(this.ServerCertificate,
                                                            this.ClientCertRequired,
                                                            SslProtocols.None,
                                                            this.CheckCertRevocation).TimeoutAfter(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    }
                    catch (AuthenticationException ex)
                    {
                        this._log.LogInformation(103, ex, "客户端({endpoint})身份验证失败, 将断开连接", client.Client.RemoteEndPoint);
                        // The failed client is disposed and the loop moves on to the next client.
                        // Returning null instead would make the base class stop listening and
                        // restart.
                        client.Dispose();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        this._log.LogWarning(104, ex, "客户端({endpoint})身份验证异常, 将断开连接", client.Client.RemoteEndPoint);
                        client.Dispose();
                        continue;
                    }

                    return this.CreateSession(new TcpConnection(client, ssl));
                }
                else
                {
                    return this.CreateSession(new TcpConnection(client, null));
                }
            }

            return default(TSession);
        }

        /// <summary>
        /// 开始监听客户端连接。
        /// </summary>
        protected override Task<bool> StartListening()
        {
            // A listener still being set means StopListening has not run since the last successful
            // start. The exception goes to the base class's HandleStartListeningException, which
            // by default counts it as a failed start.
            if (this._listener != null)
            {
                throw new InvalidOperationException($"已经在监听 {this._ip}:{this._port}");
            }

            // _lockee guards creating, starting and publishing the listener, so _listener is
            // assigned only a listener whose Start succeeded.
            lock (this._lockee)
            {
                var listener = new TcpListenerEx(this._ip, this._port);
                try
                {
                    listener.Start();
                }
                catch (SocketException ex)
                {
                    this._log.LogError(105, ex, "启动 TCP 监听({ip}:{port})失败", this._ip, this._port);
                    // A listener that failed to start is stopped and discarded, and the false
                    // result makes the base Start schedule a retry.
                    listener.Stop();
                    return Obmevia.Tasks.False;
                }

                this._listener = listener;
            }

            this._log.LogTrace(106, "已启动监听: {ip}:{port}", this._ip, this._port);
            return Obmevia.Tasks.True;
        }

        /// <summary>
        /// 创建会话对象。
        /// </summary>
        /// <param name="connection">用于会话的连接。</param>
        /// <returns>新的会话对象。</returns>
        /// <remarks>方法应自行在会话类型中增加构造参数来接受连接参数。</remarks>
        protected abstract TSession CreateSession(TcpConnection connection);

        /// <summary>
        /// 停止监听客户端连接。
        /// </summary>
        protected override Task StopListening()
        {
            var listener = this._listener;
            // The field is cleared before shutdown, so later AcceptSession calls see no listener
            // and StartListening can create a new one.
            this._listener = null;
            if (listener != null)
            {
                try
                {
                    // Socket and disposal errors during shutdown are ignored. The finally block
                    // calls Stop again, so the listener is stopped even if Shutdown or Close
                    // throws.
                    listener.Server.Shutdown(SocketShutdown.Both);
                    listener.Server.Close();
                    listener.Stop();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    listener.Stop();
                }

                this._log.LogTrace(107, "已停止监听: {ip}:{port}", this._ip, this._port);
            }

            return Obmevia.Tasks.True;
        }

        private readonly object _lockee = new object();
        private readonly IPAddress _ip;
        private readonly ushort _port;
        private TcpListenerEx? _listener;
    }
}
