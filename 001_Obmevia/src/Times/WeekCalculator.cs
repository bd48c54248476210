using System;
using System.Globalization;

namespace Obmevia.Times
{
    public class WeekCalculator
    {
        public WeekCalculator() : this(CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek) { }

        public WeekCalculator(DayOfWeek firstDayOfWeek)
        {
            _firstDayOfWeek = firstDayOfWeek;
        }

        private readonly DayOfWeek _firstDayOfWeek;

        /// <summary>
        /// Midnight of the latest first day of the week on or before date.
        /// </summary>
        public DateTime GetWeekStartDate(DateTime date)
        {
            date = date.Date;
            return date.AddDays(-(((int)date.DayOfWeek - (int)_firstDayOfWeek + 7) % 7));
        }
    }
}
