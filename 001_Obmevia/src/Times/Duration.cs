/*
 * Holds a signed count of days, weeks, months or years and shifts dates by it. Add is the one
 * place that applies the unit, and every + and - operator calls it, with subtraction negating the
 * value first. Equality and hashing use both unit and value, so 7 days and 1 week are not equal.
 */
using System;
using System.Diagnostics;
using Obmevia.Annotations;
using Obmevia.Common;

namespace Obmevia.Times
{
    public struct Duration : IEquatable<Duration>
    {
        private readonly DurationUnit _unit;
        private readonly int _value;

        public override int GetHashCode()
        {
            // Overflow in the multiply wraps instead of throwing.
            unchecked
            {
                return ((int)_unit * 397) ^ _value;
            }
        }

        [DebuggerStepThrough]
        public Duration(int value, DurationUnit unit)
        {
            _value = value;
            _unit = unit;
        }

        public int Value
        {
            [DebuggerStepThrough]
            get => _value;
        }

        public DurationUnit Unit
        {
            [DebuggerStepThrough]
            get => _unit;
        }

        public bool Equals(Duration other) => _unit == other._unit && _value == other._value;

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            if (!(obj is Duration)) return false;

            return Equals((Duration)obj);
        }

        public override string ToString() => $"{Value} {AnnotationManager.GetTitleForEnum(Unit)}";

        public DateTime Add(DateTime date)
        {
            switch (Unit)
            {
                case DurationUnit.Days:
                    return date.AddDays(Value);

                case DurationUnit.Weeks:
                    return date.AddDays(Value * 7);

                // AddMonths clamps to the last valid day, so Jan 31 plus 1 month gives Feb 28 or
                // 29.
                case DurationUnit.Months:
                    return date.AddMonths(Value);

                case DurationUnit.Years:
                    return date.AddYears(Value);

                default:
                    throw new UnknownEnumValueException(Unit);
            }
        }

        public static DateTime operator +(DateTime t, Duration d) => d.Add(t);

        public static DateTime operator +(Duration d, DateTime t) => d.Add(t);

        /// <summary>
        /// Example: Mar 31 minus 1 month adds -1 month, which gives Feb 28 or 29.
        /// </summary>
        public static DateTime operator -(DateTime t, Duration d)
            => new Duration(-d.Value, d.Unit).Add(t);

        public static bool operator ==(Duration a, Duration b) => a.Equals(b);

        public static bool operator !=(Duration a, Duration b) => !(a == b);
    }
}
