/*
 * Adapts one stream, or separate read and write streams, to IDataTransporter by forwarding calls
 * to WriteAsync and ReadAsync.
 */
using System.IO;
using System.Threading.Tasks;

namespace Obmevia.Tcp.Messaging
{
    public class StreamTransporter : IDataTransporter
    {
        /// <summary>
        /// 接收流
        /// </summary>
        private readonly Stream _readStream;

        /// <summary>
        /// 发送流
        /// </summary>
        private readonly Stream _writeStream;

        /// <summary>
        /// The same stream serves both directions.
        /// </summary>
        public StreamTransporter(Stream stream)
        {
            _readStream = stream;
            _writeStream = stream;
        }

        /// <summary>
        /// 初始化StreamTransporter类
        /// </summary>
        /// <param name="readStream">用于接收的Stream</param>
        /// <param name="writeStream">用于发送的Stream</param>
        public StreamTransporter(Stream readStream, Stream writeStream)
        {
            _readStream = readStream;
            _writeStream = writeStream;
        }

        #region IDataTransporter 成员

        public Task SendBytes(byte[] data)
        {
            // Writes the whole array in one call.
            return _writeStream.WriteAsync(data, 0, data.Length);
        }

        public Task<int> RecieveBytes(byte[] buffer, int offset, int count)
        {
            // May return fewer bytes than count, and 0 at end of stream, which is why Messenger
            // reads in a loop.
            return _readStream.ReadAsync(buffer, offset, count);
        }

        #endregion
    }
}
