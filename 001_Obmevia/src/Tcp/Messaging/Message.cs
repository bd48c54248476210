/*
 * Immutable envelope of a payload, its own id and a request id; the shorter constructors generate
 * a new id and leave RequestId as Guid.Empty.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class Message
    {
        public Message(byte[] data) : this(data, Guid.NewGuid(), Guid.Empty)
        {
        }

        public Message(byte[] data, Guid id) : this(data, id, Guid.Empty)
        {
        }

        public Message(byte[] data, Guid id, Guid requestId)
        {
            _requestId = requestId;
            // The array is kept by reference, not copied.
            _data = data;
            _id = id;
        }

        private readonly Guid _id;
        private readonly Guid _requestId;
        private readonly byte[] _data;

        public Guid Id => _id;

        public Guid RequestId => _requestId;

        public byte[] Data => _data;
    }
}
