/*
 * Turns objects into bytes and back by running a Json.NET serializer through a string and a text
 * encoding, UTF-8 unless another is given; both ends must use the same encoding.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Obmevia.Tcp.Messaging
{
    public class JsonObjectSerializer : IObjectSerializer
    {
        private readonly JsonSerializer _serializer;
        private readonly Encoding _encoding;

        public JsonObjectSerializer(JsonSerializer serializer, Encoding encoding = null)
        {
            _serializer = serializer;
            _encoding = encoding ?? Encoding.UTF8;
        }

        public byte[] BytesFromObject(object o, Type type)
        {
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                _serializer.Serialize(writer, o);
            }

            return _encoding.GetBytes(sb.ToString());
        }

        public object ObjectFromBytes(byte[] data, Type type)
        {
            // The whole array is decoded as one string, so data must hold exactly one encoded
            // document.
            using (var reader = new StringReader(_encoding.GetString(data)))
            {
                return _serializer.Deserialize(reader, type);
            }
        }
    }
}
