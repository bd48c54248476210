/*
 * Produces a short description of a date and time, trying steps from closest to furthest. Within
 * 4.5 hours of now it gives hours, minutes or seconds; otherwise it gives yesterday, today or
 * tomorrow with a part of day, then a weekday in last, this or next week, then a month and day in
 * the current year, and finally a short date. Each public method stores the current time in _now,
 * which the helpers read.
 */
using System;
using System.Globalization;
using Obmevia.Common;

namespace Obmevia.Times
{
    public class DateTimeDescriber
    {
        public DateTimeDescriber() : this(new WeekCalculator()) { }

        public DateTimeDescriber(WeekCalculator weekCalculator)
        {
            _weekCalculator = weekCalculator;
        }

        private readonly WeekCalculator _weekCalculator;

        /// <summary>
        /// Reference time for one Describe or DescribeDate call. It is set at the start of each
        /// call so that every helper compares against the same instant.
        /// </summary>
        private DateTime _now;

        public string Describe(DateTime datetime)
        {
            _now = DateTime.Now;

            // Each step returns null when it does not apply, so the first non-null description
            // wins; DescribeOtherDate never returns null and ends the chain.
            return TryDescribeHours(datetime)
                ?? TryDescribeNearDays(datetime)
                ?? DescribeWeek(datetime)
                ?? DescribeDateInThisYear(datetime)
                ?? DescribeOtherDate(datetime);
        }
        /// <summary>
        /// Like Describe, but it ignores the time of day: there is no hour or minute wording, and
        /// today, tomorrow and yesterday come without a part of day.
        /// </summary>
        public string DescribeDate(DateTime date)
        {
            _now = DateTime.Now;
            var today = _now.Date;

            date = date.Date;
            if (date == today) return "今天";
            if (date == today.AddDays(1)) return "明天";
            if (date == today.AddDays(-1)) return "昨天";
            return DescribeWeek(date)
                ?? DescribeDateInThisYear(date)
                ?? DescribeOtherDate(date);
        }

        private string TryDescribeHours(DateTime datetime)
        {
            var diff = datetime - _now;
            var future = diff > TimeSpan.Zero;
            var absDiff = future ? diff : -diff;

            // Returns null only past 4.5 hours; anything closer always gets a relative wording
            // here.
            if (absDiff > TimeSpan.FromHours(4.5)) return null;
            // Math.Round rounds halves to even. So 70 minutes is 1.17 hours and gives 1, while
            // exactly 2.5 hours gives 2.
            if (absDiff > TimeSpan.FromMinutes(55))
                return future
                    ? $"{(int)Math.Round(absDiff.TotalHours)}小时后"
                    : $"{(int)Math.Round(absDiff.TotalHours)}小时前";
            // Rounds to the nearest 5 minutes: 37 minutes is 7.4 fives, which rounds to 7 and
            // gives 35.
            if (absDiff > TimeSpan.FromMinutes(18))
                return future
                    ? $"{(int)Math.Round(absDiff.TotalMinutes / 5) * 5}分钟后"
                    : $"{(int)Math.Round(absDiff.TotalMinutes / 5) * 5}分钟前";
            if (absDiff > TimeSpan.FromSeconds(55))
                return future
                    ? $"{(int)Math.Round(absDiff.TotalMinutes)}分钟后"
                    : $"{(int)Math.Round(absDiff.TotalMinutes)}分钟前";
            // Rounds to the nearest 10 seconds; for example, 34 seconds becomes 30.
            if (absDiff > TimeSpan.FromSeconds(18))
                return future
                    ? $"{(int)Math.Round(absDiff.TotalSeconds / 10) * 10}秒后"
                    : $"{(int)Math.Round(absDiff.TotalSeconds / 10) * 10}秒前";
            if (absDiff > TimeSpan.FromSeconds(12.5))
                return future ? "15秒后" : "15秒前";
            if (absDiff > TimeSpan.FromSeconds(7.5))
                return future ? "10秒后" : "10秒前";
            if (absDiff > TimeSpan.FromSeconds(1))
                return future ? "几秒后" : "几秒前";
            return "现在";
        }
        private string TryDescribeNearDays(DateTime datetime)
        {
            var now = _now.Date;

            var date = datetime.Date;
            if (date == now) return "今天" + DescribeTimeInDay(datetime);
            if (date == now.AddDays(1)) return "明天" + DescribeTimeInDay(datetime);
            if (date == now.AddDays(-1)) return "昨天" + DescribeTimeInDay(datetime);
            return null;
        }
        static string DescribeTimeInDay(DateTime time)
        {
            // Hours 0-6, 7-12, 13-14, 15-18 and 19-23 form the five parts of day. Only the hour
            // counts, so 12:59 still falls in the second part.
            if (time.Hour <= 6) return "凌晨";
            if (time.Hour <= 12) return "上午";
            if (time.Hour <= 14) return "中午";
            if (time.Hour <= 18) return "下午";
            return "晚上";
        }
        private string DescribeWeek(DateTime date)
        {
            var now = _now.Date;
            date = date.Date;
            var weekStart = _weekCalculator.GetWeekStartDate(now);
            var nextWeek = weekStart + TimeSpan.FromDays(7);

            // Checks this week, then last week, then next week, each a seven-day window measured
            // from the calculated week start.
            if (date.IsInBetween(weekStart, nextWeek))
                return GetWeekdayName(date.DayOfWeek);
            if (date.IsInBetween(weekStart - TimeSpan.FromDays(7), weekStart))
                return "上周" + GetWeekdayName(date.DayOfWeek);
            if (date.IsInBetween(nextWeek, nextWeek + TimeSpan.FromDays(7)))
                return "下周" + GetWeekdayName(date.DayOfWeek);
            return null;
        }
        private static string GetWeekdayName(DayOfWeek day)
        {
            // DayNames is indexed from Sunday at 0, matching the DayOfWeek values.
            return CultureInfo.CurrentUICulture.DateTimeFormat.DayNames[(int)day];
        }
        private string DescribeDateInThisYear(DateTime date)
        {
            var now = _now.Date;
            if (now.Year != date.Year) return null;
            // The "M" pattern is the culture's month-and-day format, so the year is left out only
            // when it matches the current year.
            return date.ToString("M", CultureInfo.CurrentUICulture);
        }
        private static string DescribeOtherDate(DateTime date)
        {
            return date.ToString("d", CultureInfo.CurrentUICulture);
        }

        public static readonly DateTimeDescriber LocalMonday = new DateTimeDescriber(new WeekCalculator(DayOfWeek.Monday));
    }
}
