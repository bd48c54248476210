/*
 * Opens client sessions over TCP. StartSession connects to the configured host and port,
 * optionally wraps the stream in TLS authenticated as a client, and passes the resulting
 * TcpConnection to the subclass's CreateSession. Connection and authentication failures are logged
 * and returned as a null session rather than thrown.
 */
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
    /// 基于 TCP 的客户端会话管理器。
    /// </summary>
    /// <typeparam name="TSession"></typeparam>
    public abstract class TcpClientSideManager<TSession> : ClientSideSessionManager<TSession>
        where TSession : NetworkSession
    {
        /// <summary>
        /// 内部使用，初始化协议、服务器和端口信息。子类的构造函数不能直接调用此构造函数，应该为需要调用的构造函数自行实现参数转发功能。
        /// </summary>
        /// <param name="host">服务器域名或 IP 地址。</param>
        /// <param name="port">端口号。</param>
        /// <param name="loggerFactory">日志记录器工厂。</param>
        protected TcpClientSideManager(string host, ushort port, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            this._host = host;
            this._port = port;
        }

        /// <summary>
        /// 是启用 SSL。
        /// </summary>
        /// <value><see langword="true"/> 表示启用 SSL。</value>
        protected virtual bool EnableSsl => false;

        /// <summary>
        /// 检查证书回避。
        /// </summary>
        /// <value><see langword="true"/> 表示需要检查本地或其他节点的证书回避列表。</value>
        protected virtual bool CheckCertRevocation => false;

        /// <summary>
        /// 客户端证书。
        /// </summary>
        /// <value>向服务器提交的客户端证书。</value>
        protected virtual X509Certificate2? ClientCertificate => null;

        /// <summary>
        /// 目标主机名。
        /// </summary>
        /// <value>服务器主机名。</value>
        protected virtual string? TargetHostName => null;

        /// <summary>
        /// 验证服务器证书。
        /// </summary>
        /// <param name="certificate">证书。</param>
        /// <param name="chain">证书链。</param>
        /// <param name="sslPolicyErrors">SSL/TLS 错误。</param>
        /// <returns>如果证书有效，则为 <see langword="true"/>，否则为 <see langword="false"/>。</returns>
        protected virtual bool ValidateServerCertificate(X509Certificate certificate,
                                                         X509Chain? chain,
                                                         SslPolicyErrors sslPolicyErrors)
        {
            // This default rejects every server certificate, so with EnableSsl on, authentication
            // fails and StartSession returns null unless a subclass overrides it.
            return false;
        }

        /// <summary>
        /// 启动会话。
        /// </summary>
        protected override async Task<TSession?> StartSession()
        {
            // A new TcpClient is created on each call, so every StartSession attempt uses a fresh
            // socket.
            var client = new TcpClient();

            try
            {
                this._log.LogTrace(101,"准备连接到服务器 {host}:{port}", this._host, this._port);
                await client.ConnectAsync(this._host, this._port).ConfigureAwait(false);
                this._log.LogTrace(102, "已连接到服务器 {host}:{port}", this._host, this._port);
            }
            catch (SocketException ex)
            {
                // Only SocketException becomes a null result here; any other exception from
                // ConnectAsync propagates to the caller.
                this._log.LogWarning(103, ex, "连接到服务器（{host}:{port}）失败", this._host, this._port);
                return default(TSession);
            }

            if (this.EnableSsl)
            {
                var networkStream = client.GetStream();
                // The SslStream wraps the TCP stream with leaveInnerStreamOpen set to false. Its
                // validation callback drops the sender and forwards the certificate, chain and
                // errors to ValidateServerCertificate.
                var ssl = new SslStream(networkStream,
                                        false,
                                        (sender, certificate, chain, errors)
                                            => this.ValidateServerCertificate(certificate, chain, errors));
                try
                {
                    // A client certificate is offered only when ClientCertificate is set;
                    // otherwise null is passed as the collection.
                    var certCollection = this.ClientCertificate != null
                                             ? new X509Certificate2Collection(this.ClientCertificate)
                                             : null;
                    // SslProtocols.None lets the operating system choose the protocol version, and
                    // CheckCertRevocation decides whether the revocation check runs.
                    await ssl.AuthenticateAsClientAsync(this.TargetHostName,
                                                        certCollection,
                                                        SslProtocols.None,
                                                        this.CheckCertRevocation).ConfigureAwait(false);
                    this._log.LogTrace(101, "已完成身份验证");
                }
                catch (AuthenticationException ex)
                {
                    // A rejected handshake is logged as a warning and any other failure as an
                    // error; both return a null session.
                    this._log.LogWarning(102, ex, "与服务器（{host}:{port}）身份验证失败", this._host, this._port);
                    return default(TSession);
                }
                catch (System.Exception ex)
                {
                    this._log.LogError(103, ex, "与服务器（{host}:{port}）身份验证异常", this._host, this._port);
                    return default(TSession);
                }

                // The session gets both the client and the authenticated stream; the plain branch
                // passes null for the stream.
                return this.CreateSession(new TcpConnection(client, ssl));
            }
            else
            {
                return this.CreateSession(new TcpConnection(client, null));
            }
        }

        /// <summary>
        /// 创建会话对象。
        /// </summary>
        /// <param name="connection">连接。</param>
        /// <returns>新的会话对象。</returns>
        /// <remarks>方法应自行在会话类型中增加构造参数来接受连接参数。</remarks>
        protected abstract TSession CreateSession(TcpConnection connection);

        /// <summary>
        /// Host and port are fixed at construction and are protected so subclasses can read them.
        /// </summary>
        protected readonly string _host;
        protected readonly ushort _port;
    }
}
