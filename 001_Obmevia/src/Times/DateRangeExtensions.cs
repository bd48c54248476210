/*
 * Builds a short text label for a date range. A range with both ends open gives an empty string. A
 * range with only an end date gives that date followed by "-", and one with only a start date
 * gives that date followed by "+". For a closed range, a range generator classifies it: a
 * recognised kind is shown by its enum title, while None or Custom fall back to the start date,
 * "+" and the duration's text.
 */
using System;
using Obmevia.Annotations;

namespace Obmevia.Times
{
    /// <summary>
    /// Extension methods for date ranges
    /// </summary>
    public static class DateRangeExtensions
    {
        /// <summary>
        /// Gets the description of this range
        /// </summary>
        /// <param name="range">the range</param>
        /// <param name="calculator">week calculator</param>
        /// <returns>the description</returns>
        public static string GetDescription(this DateRange range, WeekCalculator calculator = null)
        {
            if (!range.StartDate.HasValue && !range.EndDate.HasValue)
            {
                return "";
            }

            // With no calculator given, weeks start on Monday, and the same calculator feeds both
            // the describer and the generator so the date text and the kind detection agree.
            calculator = calculator ?? new WeekCalculator(DayOfWeek.Monday);
            var describer = new DateTimeDescriber(calculator);

            if (!range.StartDate.HasValue)
            {
                return describer.DescribeDate(range.EndDate.Value) + "-";
            }

            if (!range.EndDate.HasValue)
            {
                return describer.DescribeDate(range.StartDate.Value) + "+";
            }

            var kind = new DateRangeGenerator(calculator).GetRangeKind(range);
            switch (kind)
            {
                case DateRangeKind.None:
                case DateRangeKind.Custom:
                    var duration = range.GetDuration();
                    return describer.DescribeDate(range.StartDate.Value) + "+" + duration;
                default:
                    return AnnotationManager.GetTitleForEnum(kind);
            }
        }
    }
}
