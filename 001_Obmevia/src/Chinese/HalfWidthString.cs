/*
 * Wraps a string whose full-width letters and digits have been converted to half-width, so values
 * that differ only in character width become equal. The conversion runs once, in the constructor,
 * and every later member works only on that stored result. Equality, the hash code and ordering
 * all use ordinal comparison of the converted text, so they agree with each other. Conversions to
 * and from string, together with the == and != operators, pass null through instead of throwing.
 */
using System;

namespace Obmevia.Chinese
{
    /// <summary>
    /// Represents a string with all wideth variants of English letters and numers changed to half wideth.
    /// </summary>
    public sealed class HalfWidthString : IEquatable<HalfWidthString>, IComparable<HalfWidthString>
    {
        readonly string _value;

        /// <summary>
        /// Create a HalfWidthString instance with the specied string
        /// </summary>
        public HalfWidthString(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Converting here, not on each comparison, means Equals, GetHashCode and CompareTo all
            // see the same normalised text.
            _value = CharWidth.ToHalfwidth(value);
        }

        /// <summary>
        /// Gets the value of this instance.
        /// </summary>
        public string Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Return true or false to indicate whether this instance is equal to another HalfWidthString instance.
        /// </summary>
        public bool Equals(HalfWidthString other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            // Compares ordinally, so only identical converted text counts as equal; letter case
            // still matters.
            return string.Equals(_value, other._value);
        }

        /// <summary>
        /// Returns the hash code.
        /// </summary>
        public override int GetHashCode()
        {
            if (_value == null)
            {
                return 0;
            }

            // Built from the same stored text as Equals, so equal instances always give the same
            // hash code.
            return _value.GetHashCode();
        }

        /// <summary>
        /// Determines whether the sepecified object is equal to this instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // An object of another type becomes null here, and the typed Equals then returns false
            // for it.
            var other = obj as HalfWidthString;
            return Equals(other);
        }

        /// <summary>
        /// Returns the value of this instance.
        /// </summary>
        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// Compares this instance and another instance in ordinal.
        /// </summary>
        public int CompareTo(HalfWidthString other)
        {
            // This calls the overloaded ==, which checks references first and so does not loop;
            // any instance sorts after null.
            if (other == null)
            {
                return 1;
            }

            // Ordinal order compares UTF-16 code units, so "B" sorts before "a".
            return string.Compare(_value, other._value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Defines an explicit conversion of a string to a HalfWidthString instance.
        /// </summary>
        public static explicit operator HalfWidthString(string value)
        {
            // Unlike the constructor, which throws, a null string converts to a null reference.
            if (value == null)
            {
                return null;
            }

            return new HalfWidthString(value);
        }

        /// <summary>
        /// Defines an implicit conversion of a HalfWidthString instance to a Value of this instance.
        /// </summary>
        public static implicit operator string(HalfWidthString s)
        {
            if (s == null)
            {
                return null;
            }

            return s._value;
        }

        /// <summary>
        /// Indicates two HalfWidthString instances a and b were equal.
        /// </summary>
        public static bool operator ==(HalfWidthString a, HalfWidthString b)
        {
            // Two null references count as equal, while null against an instance does not.
            if (ReferenceEquals(a, null) && ReferenceEquals(b, null))
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }

            return a.Equals(b);
        }

        /// <summary>
        /// Indicates two HalfWidthString instances a and b were not equal.
        /// </summary>
        public static bool operator !=(HalfWidthString a, HalfWidthString b)
        {
            // Defined through == so the two operators can never disagree.
            return !(a == b);
        }
    }
}
