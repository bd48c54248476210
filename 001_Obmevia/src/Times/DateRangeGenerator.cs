/*
 * Turns a named kind of period, such as today, last week or next year, into a date range based on
 * the current local date, and maps a range back to the kind that produces it. Generate builds
 * every range as a start date plus one day, week, month or year, with week starts coming from the
 * injected WeekCalculator. GetRangeKind calls Generate for each candidate kind and compares the
 * results, so both methods depend on the clock at the moment of the call.
 */
#nullable enable

using System;
using System.Linq;
using Obmevia.Collections;

namespace Obmevia.Times
{
    public class DateRangeGenerator
    {
        public DateRangeGenerator(WeekCalculator weekCalculator)
        {
            _weekCalculator = weekCalculator;
        }

        /// <summary>
        /// Decides which day a week begins on; only the three week kinds use it.
        /// </summary>
        private readonly WeekCalculator _weekCalculator;

        /// <summary>
        /// 生成指定种类的时间范围。
        /// </summary>
        /// <returns>一个时间范围对象。若种类为<see cref="DateRangeKind.None"/>，则返回未初始化值。</returns>
        public DateRange Generate(DateRangeKind kind)
        {
            var now = DateTime.Now;
            // Each range runs from midnight of its first day to midnight of the day after its last
            // day. For example, Today on 15 March runs from 15 March 00:00 to 16 March 00:00.
            var date = now.Date;

            switch (kind)
            {
                case DateRangeKind.None:
                    return default;
                case DateRangeKind.Today:
                    return new DateRange(date, date.AddDays(1));
                case DateRangeKind.Yesterday:
                    return new DateRange(date.AddDays(-1), date);
                case DateRangeKind.Tomorrow:
                    return new DateRange(date.AddDays(1), date.AddDays(2));
                case DateRangeKind.ThisWeek:
                {
                    var startDate = _weekCalculator.GetWeekStartDate(date);
                    return new DateRange(startDate, startDate.AddDays(7));
                }
                case DateRangeKind.PrevWeek:
                {
                    var startDate = _weekCalculator.GetWeekStartDate(date.AddDays(-7));
                    return new DateRange(startDate, startDate.AddDays(7));
                }
                case DateRangeKind.NextWeek:
                {
                    var startDate = _weekCalculator.GetWeekStartDate(date.AddDays(7));
                    return new DateRange(startDate, startDate.AddDays(7));
                }
                case DateRangeKind.ThisMonth:
                {
                    // Moves back to day 1 of the month: on 15 March, 1 - 15 = -14 days gives 1
                    // March, and adding one month gives the end, 1 April.
                    var startDate = date.AddDays(1 - date.Day);
                    return new DateRange(startDate, startDate.AddMonths(1));
                }
                case DateRangeKind.PrevMonth:
                {
                    // Going to day 1 before shifting the month keeps the result on the first of
                    // the month; for example, 1 March minus one month gives 1 February.
                    var startDate = date.AddDays(1 - date.Day).AddMonths(-1);
                    return new DateRange(startDate, startDate.AddMonths(1));
                }
                case DateRangeKind.NextMonth:
                {
                    var startDate = date.AddDays(1 - date.Day).AddMonths(1);
                    return new DateRange(startDate, startDate.AddMonths(1));
                }
                case DateRangeKind.ThisYear:
                {
                    // DayOfYear is 1-based, so on 3 February (day 34) subtracting 33 days lands on
                    // 1 January.
                    var startDate = date.AddDays(1 - date.DayOfYear);
                    return new DateRange(startDate, startDate.AddYears(1));
                }
                case DateRangeKind.PrevYear:
                {
                    var startDate = date.AddDays(1 - date.DayOfYear).AddYears(-1);
                    return new DateRange(startDate, startDate.AddYears(1));
                }
                case DateRangeKind.NextYear:
                {
                    var startDate = date.AddDays(1 - date.DayOfYear).AddYears(1);
                    return new DateRange(startDate, startDate.AddYears(1));
                }

                default:
                    throw new Common.UnknownEnumValueException(kind);
            }
        }

        public DateRangeKind GetRangeKind(DateRange range)
        {
            if (!range.StartDate.HasValue && !range.EndDate.HasValue) return DateRangeKind.None;
            if (!range.StartDate.HasValue || !range.EndDate.HasValue) return DateRangeKind.Custom;

            // None and Custom are left out because Generate has no case for Custom and would
            // throw. The first kind whose generated range equals the input wins, and Custom is
            // returned if none match.
            return Common.EnumTraits<DateRangeKind>.Values.Except(new[] { DateRangeKind.None, DateRangeKind.Custom })
                .FirstOrDefault(x => Generate(x) == range, DateRangeKind.Custom);
        }

        /// <summary>
        /// Shared instance whose weeks begin on Monday.
        /// </summary>
        public static readonly DateRangeGenerator MondayLocal = new DateRangeGenerator(new WeekCalculator(DayOfWeek.Monday));
    }
}
