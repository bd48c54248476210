/*
 * Holds a mutable start and length; Next, Contains and Realize are derived from both fields, and
 * equality, hashing and the operators compare them by value.
 */
using System;

namespace RegexStudio.Models
{
    public sealed class TextPart : IEquatable<TextPart>
    {
        public TextPart(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; set; }

        public int Length { get; set; }

        public int Next
        {
            // One past the last position: Start 2, Length 3 gives 5.
            get { return Start + Length; }
        }

        public override string ToString()
        {
            return string.Format("{0}+{1}", Start, Length);
        }

        public bool Contains(int position)
        {
            // Start counts as inside even when Length is zero; with Start 3, Length 2, positions 3
            // and 4 match but 5 does not.
            return Start == position || (position > Start && position - Start < Length);
        }

        public string Realize(string target)
        {
            // Substring throws ArgumentOutOfRangeException when the stretch runs past the end of
            // target.
            return target.Substring(Start, Length);
        }

        #region Value Equality

        public bool Equals(TextPart other)
        {
            return other != null &&
                   Start == other.Start && Length == other.Length;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TextPart);
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() ^ Length.GetHashCode();
        }

        public static bool operator ==(TextPart a, TextPart b)
        {
            // The static object.Equals treats two nulls as equal and one null as unequal before
            // calling the typed Equals.
            return Equals(a, b);
        }

        public static bool operator !=(TextPart a, TextPart b)
        {
            return !(a == b);
        }

        #endregion
    }
}
