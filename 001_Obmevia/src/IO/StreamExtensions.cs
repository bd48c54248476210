/*
 * Extension methods that read or write a whole stream as text or bytes, with UTF-8 as the default
 * for the text overloads. Readers and writers are created on the caller's stream and never
 * disposed, so the stream stays open after each call.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Obmevia.IO
{
    public static class StreamExtensions
    {
        public static string ReadAllText(this Stream stream, Encoding? encoding)
        {
            // The true argument turns on byte-order-mark detection, so a BOM at the stream's
            // current position overrides the given encoding.
            var reader = new StreamReader(stream, encoding, true);
            return reader.ReadToEnd();
        }

        public static Task<string> ReadAllTextAsync(this Stream stream, Encoding? encoding)
        {
            var reader = new StreamReader(stream, encoding, true);
            return reader.ReadToEndAsync();
        }

        public static string ReadAllText(this Stream stream)
        {
            return stream.ReadAllText(Encoding.UTF8);
        }

        public static Task<string> ReadAllTextAsync(this Stream stream)
        {
            return stream.ReadAllTextAsync(Encoding.UTF8);
        }

        public static void WriteAllText(this Stream stream, string text, Encoding? encoding)
        {
            // Flushing pushes the buffered text into the stream; since the writer is never
            // disposed, text would otherwise stay in its buffer.
            var writer = new StreamWriter(stream, encoding);
            writer.Write(text);
            writer.Flush();
        }

        public static async Task WriteAllTextAsync(this Stream stream, string text, Encoding? encoding)
        {
            var writer = new StreamWriter(stream, encoding);
            await writer.WriteAsync(text).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteAllText(this Stream stream, string text)
        {
            stream.WriteAllText(text, Encoding.UTF8);
        }

        public static Task WriteAllTextAsync(this Stream stream, string text)
        {
            return stream.WriteAllTextAsync(text, Encoding.UTF8);
        }

        public static void WriteAllBytes(this Stream stream, Byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public static Task WriteAllBytesAsync(this Stream stream, Byte[] data)
        {
            return stream.WriteAsync(data, 0, data.Length);
        }

        public static Byte[] ReadToEnd(this Stream stream, Int32 bufferSize = 4096)
        {
            // A MemoryStream positioned at zero is not read at all: ToArray returns its full
            // contents and its position stays at zero.
            var ms = stream as MemoryStream;
            // Any other stream, or a MemoryStream already partly read, is copied from its current
            // position to the end in chunks of bufferSize bytes.
            if (ms == null || ms.Position != 0)
            {
                ms = new MemoryStream();
                var buffer = new Byte[bufferSize];
                // A read of zero bytes marks the end, so a stream with no remaining data yields an
                // empty array.
                var read = stream.Read(buffer, 0, buffer.Length);
                while (read > 0)
                {
                    ms.Write(buffer, 0, read);
                    read = stream.Read(buffer, 0, buffer.Length);
                }
            }

            return ms.ToArray();
        }

        public static async Task<Byte[]> ReadToEndAsync(this Stream stream, Int32 bufferSize = 4096)
        {
            var ms = stream as MemoryStream;
            if (ms == null || ms.Position != 0)
            {
                ms = new MemoryStream();
                var buffer = new Byte[bufferSize];
                // Same steps as ReadToEnd, with the reads awaited.
                var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                while (read > 0)
                {
                    ms.Write(buffer, 0, read);
                    read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                }
            }

            return ms.ToArray();
        }
    }
}
