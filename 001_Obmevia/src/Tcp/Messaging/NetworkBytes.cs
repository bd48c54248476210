/*
 * Converts Int32 and Guid values to and from big-endian byte order, reversing bytes only on
 * little-endian hosts.
 */
using System;

namespace Obmevia.Tcp.Messaging
{
    public class NetworkBytes
    {
        public static byte[] FromInt32(int value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        public static int ToInt32(byte[] data, int offset)
        {
            // Reverses in place to read and then reverses back, so the caller's buffer ends
            // unchanged; e.g. bytes 00 00 01 2C read as 300.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(data, offset, 4);

            var value = BitConverter.ToInt32(data, offset);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(data, offset, 4);

            return value;
        }

        public static byte[] FromGuid(Guid value)
        {
            var bytes = value.ToByteArray();

            // Reverses the first 4 bytes and the three 2-byte groups after them; ToGuid applies
            // the same self-inverse swaps, so ToGuid(FromGuid(g)) returns g.
            if (BitConverter.IsLittleEndian) //位序调换
            {
                Array.Reverse(bytes, 0, 4);
                Array.Reverse(bytes, 4, 2);
                Array.Reverse(bytes, 6, 2);
                Array.Reverse(bytes, 8, 2);
            }

            return bytes;
        }
        
        public static Guid ToGuid(byte[] data, int offset)
        {
            var bytes = new byte[16];
            // The 16 bytes are copied out first, so the swaps do not touch the caller's buffer.
            Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);

            if (BitConverter.IsLittleEndian) //位序调换
            {
                Array.Reverse(bytes, 0, 4);
                Array.Reverse(bytes, 4, 2);
                Array.Reverse(bytes, 6, 2);
                Array.Reverse(bytes, 8, 2);
            }

            return new Guid(bytes);
        }
    }
}
