/*
 * Extension helpers for byte arrays: content equality, concatenation, forward and reversed prefix
 * checks, and conversion to and from hexadecimal text. The methods share no state and each works
 * on its arguments alone. FromHexString is a plain static method, not an extension, and accepts
 * both upper and lower case digits, while ToHexString always writes upper case.
 */
using System.Collections;

namespace Obmevia.Collections
{
    public static class BytesExtensions
    {
        public static bool ContainsSameData(this byte[] source, byte[] other)
        {
            // The same reference, including both arguments being null, counts as equal before any
            // null or length check.
            if (source == other)
            {
                return true;
            }

            if (source == null || other == null)
            {
                return false;
            }

            if (source.Length != other.Length)
            {
                return false;
            }

            // The lengths already match here, so the structural comparer decides by comparing the
            // elements pairwise.
            return ((IStructuralEquatable) source).Equals(other, StructuralComparisons.StructuralEqualityComparer);
        }

        public static byte[] Concat(this byte[] source, byte[] other)
        {
            if (source == null || other == null)
            {
                throw new System.ArgumentNullException();
            }

            var otherLength = other.Length;
            if (otherLength == 0)
            {
                // When one side is empty, the other input array itself is returned rather than a
                // copy, so the result may be the same array the caller passed in.
                return source;
            }

            var sourceLength = source.Length;
            if (sourceLength == 0)
            {
                return other;
            }

            var data = new byte[sourceLength + otherLength];
            System.Buffer.BlockCopy(source, 0, data, 0, sourceLength);
            System.Buffer.BlockCopy(other, 0, data, sourceLength, otherLength);

            return data;
        }

        public static bool StartsWith(this byte[] source, byte[] data)
        {
            if (source.Length < data.Length)
            {
                return false;
            }

            for (int i = 0; i < data.Length; i++)
            {
                if (source[i] != data[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static bool StartsWithReversed(this byte[] source, byte[] data)
        {
            if (source.Length < data.Length)
            {
                return false;
            }

            var length = data.Length;
            for (var i = 0; i < length; i++)
            {
                // Compares against data read from its end, so data {1,2,3} matches a source that
                // starts {3,2,1}.
                if (source[i] != data[length - i - 1])
                {
                    return false;
                }
            }

            return true;
        }

        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            var c = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var h = (bytes[i] >> 4);
                // Branchless nibble-to-digit step: for h below 10, (h-10)>>31 is -1 and masks to
                // -7, giving 48+h ('0'..'9'); otherwise it is 0 and 55+h gives 'A'..'F', so h=11
                // yields 66, which is 'B'.
                c[i * 2] = (char) (55 + h + (((h - 10) >> 31) & -7));
                h = bytes[i] & 0xF;
                c[i * 2 + 1] = (char) (55 + h + (((h - 10) >> 31) & -7));
            }

            return new string(c);
        }

        public static byte[] FromHexString(string hexString)
        {
            int getHexVal(char h)
            {
                // Characters below ':' are digits (minus 48), those below 'a' are upper case
                // (minus 55) and the rest are lower case (minus 87), so 'f' gives 102-87=15; other
                // characters are not rejected.
                return (int) h - (h < ':' ? 48 : h < 'a' ? 55 : 87);
            }

            if (hexString.Length % 2 == 1)
            {
                throw new System.ArgumentException(
                    "The binary key cannot have an odd number of digits"
                );
            }

            var l = hexString.Length >> 1;
            var b = new byte[l];
            for (var i = 0; i < l; i++)
            {
                // Each pair gives a high nibble then a low nibble, so "1F" becomes (1<<4)+15 = 31.
                b[i] = (byte) ((getHexVal(hexString[i << 1]) << 4) + (getHexVal(hexString[(i << 1) + 1])));
            }

            return b;
        }
    }
}
