/*
 * Represents a date span whose start and end are date-only values, and either end may be null to
 * leave that side open. Equality compares both ends, and the == and != operators go through it.
 * GetDuration picks the coarsest whole unit that fits, using the private month-end helpers to
 * match days near the end of a month. The Contains overloads treat the start as inclusive and the
 * end as exclusive.
 */
using System;
using System.Diagnostics;
using Obmevia.Common;

namespace Obmevia.Times
{
    public struct DateRange : IEquatable<DateRange>
    {
        /// <summary>
        /// Both ends are cut to midnight, so the time of day never affects comparisons or day
        /// counts.
        /// </summary>
        public DateRange(DateTime? startDate, DateTime? endDate)
        {
            _startDate = startDate?.Date;
            _endDate = endDate?.Date;
        }

        /// <summary>
        /// Equal to the default value, with both ends null, so it is open on both sides and
        /// contains every date.
        /// </summary>
        public static readonly DateRange Empty = new DateRange();

        private readonly DateTime? _startDate;
        private readonly DateTime? _endDate;

        public DateTime? StartDate
        {
            [DebuggerStepThrough]
            get => _startDate;
        }

        public DateTime? EndDate
        {
            [DebuggerStepThrough]
            get => _endDate;
        }

        public override bool Equals(object obj) => obj is DateRange dr ? Equals(dr) : false;

        public override string ToString() => $"{StartDate:d}~{EndDate:d}";

        public bool Equals(DateRange that) => StartDate == that.StartDate && EndDate == that.EndDate;

        public override int GetHashCode() => base.GetHashCode();

        public static bool operator ==(DateRange l, DateRange r) => l.Equals(r);

        public static bool operator !=(DateRange l, DateRange r) => !(l == r);

        /// <summary>
        /// Returns zero days when either end is null or both ends are equal. Otherwise it tries
        /// years, then months, then weeks, then days. A reversed range yields negative values.
        /// </summary>
        public Duration GetDuration()
        {
            if (StartDate == null || EndDate == null)
                return new Duration(0, DurationUnit.Days);

            var start = StartDate.Value;
            var end = EndDate.Value;

            if (start == end)
                return new Duration(0, DurationUnit.Days);

            // Example: 2020-03-10 to 2023-03-10 gives 3 years.
            if (start.Month == end.Month && IsInSameDayOfMonth(start, end))
                return new Duration(end.Year - start.Year, DurationUnit.Years);

            // Example: Jan 31 and Feb 28 of a non-leap year are both one day before month end, so
            // the result is 12*0 + 2 - 1 = 1 month.
            if (IsInSameDayOfMonth(start, end))
                return new Duration(12 * (end.Year - start.Year) + end.Month - start.Month, DurationUnit.Months);

            // This count is exact because both ends are at midnight. Jan 1 to Jan 15 gives 14
            // days, which becomes 2 weeks.
            var dayCount = (int)((end - start).Ticks / TimeSpan.TicksPerDay);

            if (dayCount % 7 == 0)
                return new Duration(dayCount / 7, DurationUnit.Weeks);
            else
                return new Duration(dayCount, DurationUnit.Days);
        }

        /// <summary>
        /// Days up to the 15th must match by day number. Later days are matched by their distance
        /// to month end, so month-end dates in months of different lengths line up. Only a's day
        /// picks which rule applies.
        /// </summary>
        private bool IsInSameDayOfMonth(DateTime a, DateTime b)
        {
            if (a.Day > 15)
                return DistanceToMonthEnd(a) == DistanceToMonthEnd(b);

            return a.Day == b.Day;
        }

        /// <summary>
        /// Counts days from date to the first of the next month, which is 1 for the last day of any
        /// month. AddMonths only supplies the next month's year and month.
        /// </summary>
        private int DistanceToMonthEnd(DateTime date)
        {
            var firstDayOfNextMonth = date.AddMonths(1);

            return (new DateTime(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month, 1) - date).Days;
        }

        /// <summary>
        /// With end Jan 10, Jan 9 is inside and Jan 10 is not. The time of day of date is ignored.
        /// </summary>
        public bool Contains(DateTime date)
        {
            if (StartDate != null && StartDate.Value > date.Date)
                return false;

            if (EndDate != null && EndDate.Value <= date.Date)
                return false;

            return true;
        }

        /// <summary>
        /// An open end on range fits only if this range is open on that side too. For a closed
        /// range, its start must lie inside this range and its end must not pass this range's end.
        /// </summary>
        public bool Contains(DateRange range)
        {
            if (range.StartDate == null)
                return StartDate == null && (EndDate == null || EndDate >= range.EndDate);

            if (range.EndDate == null)
                return EndDate == null && (StartDate == null || StartDate <= range.StartDate);

            return Contains(range.StartDate.Value)
                   && (EndDate == null
                   || EndDate >= range.EndDate);
        }
    }
}
