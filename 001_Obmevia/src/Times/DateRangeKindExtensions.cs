namespace Obmevia.Times
{
    /// <summary>
    /// Extension methods for date range kinds
    /// </summary>
    public static class DateRangeKindExtensions
    {
        /// <summary>
        /// Determins if the kind represents a future time range
        /// </summary>
        /// <param name="kind">the date range kind</param>
        /// <returns>determinds it is a future kind or not</returns>
        public static bool IsFuture(this DateRangeKind kind)
        {
            switch (kind)
            {
                case DateRangeKind.Tomorrow:
                case DateRangeKind.NextWeek:
                case DateRangeKind.NextMonth:
                case DateRangeKind.NextYear:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Determins if the kind represents a history time range
        /// </summary>
        /// <param name="kind">the date range kind</param>
        /// <returns>determinds it is a history kind or not</returns>
        public static bool IsHistory(this DateRangeKind kind)
        {
            switch (kind)
            {
                case DateRangeKind.Yesterday:
                case DateRangeKind.PrevWeek:
                case DateRangeKind.PrevMonth:
                case DateRangeKind.PrevYear:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Determins if the kind represents a current time range
        /// </summary>
        /// <param name="kind">the date range kind</param>
        /// <returns>determinds it is a current kind or not</returns>
        public static bool IsCurrent(this DateRangeKind kind)
        {
            switch (kind)
            {
                case DateRangeKind.Today:
                case DateRangeKind.ThisWeek:
                case DateRangeKind.ThisMonth:
                case DateRangeKind.ThisYear:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// gets all date range kinds
        /// </summary>
        public static DateRangeKind[] All()
        {
            return new[]{
                DateRangeKind.None,
                DateRangeKind.Today, DateRangeKind.Yesterday, DateRangeKind.Tomorrow,
                DateRangeKind.ThisWeek, DateRangeKind.PrevWeek, DateRangeKind.NextWeek,
                DateRangeKind.ThisMonth, DateRangeKind.PrevMonth,DateRangeKind.NextMonth,
                DateRangeKind.ThisYear, DateRangeKind.PrevYear, DateRangeKind.NextYear,
                DateRangeKind.Custom
            };
        }
    }
}
