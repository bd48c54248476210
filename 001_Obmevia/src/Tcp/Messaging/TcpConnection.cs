/*
 * Adapts a TcpClient, with or without an SslStream, to the connection base. Bytes travel through a
 * StreamTransporter built over the SSL stream when one is given, or over the raw network stream
 * otherwise. Closing shuts the SSL stream first and then the client.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Obmevia.Tcp.Messaging
{
    public class TcpConnection : ConnectionBase
	{
		private readonly TcpClient _client;
		private readonly SslStream _sslStream;
		private readonly IDataTransporter _transporter;

		public TcpConnection(TcpClient client, SslStream sslStream = null)
		{
			_client = client;
			_sslStream = sslStream;
			Stream str = sslStream;

			if (sslStream == null)
			{
				str = client.GetStream();
			}

			_transporter = new StreamTransporter(str);

		}

        /// <summary>
        /// Socket.Connected reflects the last I/O operation, so it can stay true after the peer has
        /// gone until a send or receive fails.
        /// </summary>
        public override bool IsActive => _client.Client.Connected;

        public override IDataTransporter Transporter => _transporter;

        protected override void CloseConnection()
		{
			_sslStream?.Close();
			
			_client.Close();
		}

		public IPAddress RemoteIp => ((IPEndPoint)_client.Client.RemoteEndPoint).Address;

		/// <summary>
		/// TCP ports lie in the range 0–65535, so the ushort cast loses nothing.
		/// </summary>
		public ushort RemotePort => (ushort)((IPEndPoint)_client.Client.RemoteEndPoint).Port;

		public X509Certificate RemoteCertificate => _sslStream?.RemoteCertificate;

		public IPAddress LocalIp => ((IPEndPoint)_client.Client.LocalEndPoint).Address;

		public ushort LocalPort => (ushort)((IPEndPoint)_client.Client.LocalEndPoint).Port;

		public X509Certificate LocalCertificate => _sslStream?.LocalCertificate;
	}
}
