/*
 * Stores a calendar year and month as one zero-based count of months since January of year 1, so
 * equality, hashing, ordering and subtraction are plain integer operations on that count. The
 * public constructors check the year and month and fold them into the count, while Year and Month
 * unfold it by division and remainder. Adding months or years builds a value from the shifted
 * count and then rejects anything outside MinValue..MaxValue. Dates and the date span are derived
 * from the first day of the month, with December 9999 handled on its own because the month after
 * it lies beyond DateTime. The six-digit text written by ToString is the form Parse reads, and the
 * serialization hooks use both.
 */
using System;
using System.Linq;
using Obmevia.Serialization;
using Newtonsoft.Json;

namespace Obmevia.Times
{
    /// <summary>
    /// 表达一个年月
    /// </summary>
    [JsonConverter(typeof(JsonNetConverter))]
    public struct YearMonth : IEquatable<YearMonth>, IComparable<YearMonth>
    {
        #region constructors

        /// <summary>
        /// 实例化一个年月.
        /// </summary>
        /// <param name="year">年份, 0 &lt; year &lt; 10000</param>
        /// <param name="month">月份, 1 &lt;= month &lt;= 12</param>
        public YearMonth(int year, int month)
        {
            // Year must be 1..9999, the same span DateTime covers, so every value built here can
            // be turned into a DateTime by GetDate.
            if (0 >= year || year >= 10000)
                throw new ArgumentOutOfRangeException(nameof(year));
            // Month must be 1..12; both 0 and 13 throw.
            if (0 >= month || month >= 13)
                throw new ArgumentOutOfRangeException(nameof(month));

            // For example, 2024 and 3 give 12 * 2023 + 3 - 1 = 24278.
            _monthIndex = ComputeMonthIndex(year, month);
        }

        /// <summary>
        /// <para>实例化一个年月.</para>
        /// 使用这个构造函数等价于 <code>new YearMonth(date.Year, date.Month)</code >
        /// </summary>
        /// <param name="date"></param>
        public YearMonth(DateTime date) : this(ComputeMonthIndex(date.Year, date.Month))
        {
        }

        /// <summary>
        /// Takes a raw index with no check. AddYears and AddMonths check the result afterwards, and
        /// the DateTime overload passes a year that DateTime already keeps within 1..9999.
        /// </summary>
        private YearMonth(int monthIndex)
        {
            _monthIndex = monthIndex;
        }

        /// <summary>
        /// 年份.
        /// </summary>
        public int Year => _monthIndex / 12 + 1;

        /// <summary>
        /// 月份.
        /// </summary>
        public int Month => _monthIndex % 12 + 1;

        /// <summary>
        /// This is the inverse of Year and Month: 24278 / 12 + 1 = 2024 and 24278 % 12 + 1 = 3.
        /// </summary>
        private static int ComputeMonthIndex(int year, int month)
        {
            return 12 * (year - 1) + month - 1;
        }

        /// <summary>
        /// Reads the value back through Parse, so malformed text throws the same exceptions Parse
        /// does.
        /// </summary>
        [SerializeConstructor]
        // ReSharper disable once UnusedMember.Local
        private static YearMonth SerializeConstructor(string value)
        {
            return Parse(value);
        }

        /// <summary>
        /// Writes the six-digit ToString text, which Parse accepts, so a round trip yields the same
        /// month.
        /// </summary>
        [SerializeFake]
        // ReSharper disable once UnusedMember.Local
        private static object SerializeFake(YearMonth item)
        {
            return item.ToString();
        }

        #endregion

        #region year-month operations

        /// <summary>
        /// 返回当前年月加上指定年数.
        /// </summary>
        /// <param name="years"></param>
        /// <returns></returns>
        public YearMonth AddYears(int years)
        {
            // The check comes after construction because the private constructor accepts any
            // index. Going before year 1 gives a negative index, which is below MinValue.
            var result = new YearMonth(_monthIndex + years * 12);
            if (result < MinValue || result > MaxValue)
                throw new ArgumentOutOfRangeException(nameof(years));
            return result;
        }

        /// <summary>
        /// 返回当前年月加减一个月数.
        /// </summary>
        /// <param name="months"></param>
        /// <returns></returns>
        public YearMonth AddMonths(int months)
        {
            // This uses the same bounds check as AddYears. For example, MaxValue.AddMonths(1) has
            // an index one past MaxValue and throws.
            var result = new YearMonth(_monthIndex + months);
            if (result < MinValue || result > MaxValue)
                throw new ArgumentOutOfRangeException(nameof(months));
            return result;
        }

        #endregion

        #region toXXX

        /// <summary>
        /// 返回当前年月的某一天.
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        public DateTime GetDate(int day)
        {
            // The day is not checked here. DateTime throws ArgumentOutOfRangeException when the
            // day does not exist in this month, such as 30 in February.
            return new DateTime(Year, Month, day);
        }

        /// <summary>
        /// 返回当前年月的第1天.
        /// </summary>
        /// <returns></returns>
        public DateTime GetFirstDate()
        {
            return GetDate(1);
        }

        /// <summary>
        /// 返回当前年月的最后1天.
        /// </summary>
        /// <returns></returns>
        public DateTime GetLastDate()
        {
            // For December 9999, adding a month to its first day would go past DateTime's range,
            // so the last day is returned directly.
            if (this == MaxValue)
                return new DateTime(9999, 12, 31);

            // The last day is the first day of the next month minus one day. For February 2024,
            // 2024-03-01 minus one day gives 2024-02-29.
            var date = GetFirstDate();
            date = date.AddMonths(1);
            return date.AddDays(-1);
        }

        /// <summary>
        /// 返回由当前年月第1天和下一个年月第1天组成的一个Time Range. <para/>
        /// 9999年12月的下一个月超出了DateTime的范围. <para/>
        /// 这里将其结束时间定义为null.
        /// </summary>
        /// <returns></returns>
        public DateRange GetDateRange()
        {
            var start = GetFirstDate();
            // For example, March 2024 gives a start of 2024-03-01 and an end of 2024-04-01.
            DateTime? end = (this == MaxValue) ? (DateTime?)null : start.AddMonths(1);

            return new DateRange(start, end);
        }

        #endregion

        #region contains

        /// <summary>
        /// 测试一个指定日期是否属于这个年月.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool Contains(DateTime date)
        {
            // Only the year and month are compared, so any time of day within the month counts as
            // contained.
            return date.Year == Year && date.Month == Month;
        }

        #endregion

        #region toString

        /// <summary>
        /// 字符串表达.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // D4 and D2 pad with zeros, so year 5, month 7 gives "000507". Because the year never
            // exceeds 9999, the text is always six digits, which Parse requires.
            return $"{Year:D4}{Month:D2}";
        }

        #endregion

        #region EqualsAndHash

        /// <summary>
        /// Equals.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // This returns true only for a boxed YearMonth with the same index; any other type or
            // null gives false.
            return obj != null && obj is YearMonth && Equals((YearMonth)obj);
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public bool Equals(YearMonth rhs)
        {
            return _monthIndex == rhs._monthIndex;
        }

        /// <summary>
        /// hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Each month has its own index, so equal values hash equal and distinct values never
            // share a hash code.
            return _monthIndex;
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator ==(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex == rhs._monthIndex;
        }

        /// <summary>
        /// NotEquals
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator !=(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex != rhs._monthIndex;
        }

        /// <summary>
        /// CompareTo
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(YearMonth other)
        {
            // Index order is chronological order, because the index grows by 12 per year and by 1
            // per month within a year.
            return _monthIndex.CompareTo(other._monthIndex);
        }

        /// <summary>
        /// GreaterThan
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator >(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex > rhs._monthIndex;
        }

        /// <summary>
        /// LessThan
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator <(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex < rhs._monthIndex;
        }

        /// <summary>
        /// GreaterThanOrEquals
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator >=(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex >= rhs._monthIndex;
        }

        /// <summary>
        /// LessThanOrEquals
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator <=(YearMonth lhs, YearMonth rhs)
        {
            return lhs._monthIndex <= rhs._monthIndex;
        }

        /// <summary>
        /// 返回两个年月间隔的月数.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns>lhs - rhs 的月数</returns>
        public static int operator -(YearMonth lhs, YearMonth rhs)
        {
            // For example, March 2024 minus December 2023 is 24278 - 24275 = 3. The result is
            // negative when lhs is the earlier month.
            return lhs._monthIndex - rhs._monthIndex;
        }

        #endregion

        #region parse

        /// <summary>
        /// 从一个6位数字串中解析.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParse(string s, out YearMonth result)
        {
            // ArgumentNullException and ArgumentOutOfRangeException both derive from
            // ArgumentException, so null, badly formed text and an out-of-range year or month all
            // end up returning false.
            try
            {
                result = Parse(s);
                return true;
            }
            catch (ArgumentException)
            {
                // The default value has index 0, which is equal to MinValue, January of year 1.
                result = default;
                return false;
            }
        }

        /// <summary>
        /// 从一个6位数字串中解析.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static YearMonth Parse(string s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            // The length is tested first, and each character must be an ASCII digit, so signs,
            // spaces and other Unicode digits are rejected before int.Parse runs.
            if (s.Length != 6 || (s as System.Collections.IEnumerable).Cast<char>().Any(x => x < '0' || x > '9'))
                throw new ArgumentException("s应该是6位数字.");

            // For example, "202403" splits into year 2024 and month 3. "000012" has year 0 and
            // "202413" has month 13, so the constructor throws for both.
            var year = int.Parse(s.Substring(0, 4));
            var month = int.Parse(s.Substring(4));
            return new YearMonth(year, month);
        }

        /// <summary>
        /// 返回false， 如果 <see cref="TryParse"/> 失败.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsValid(string s)
        {
            // The parsed value is discarded; only success or failure is reported.
            return TryParse(s, out _);
        }

        #endregion

        /// <summary>
        /// 该种数据可以表达的最小年月.
        /// </summary>
        public static readonly YearMonth MinValue = new YearMonth(0);
        /// <summary>
        /// 该种数据可以表达的最大年月.<para/>
        /// 9999年12月.
        /// </summary>
        public static readonly YearMonth MaxValue = new YearMonth(ComputeMonthIndex(9999, 12));

        // 0 表示的是0001年1月
        private readonly int _monthIndex;
    }
}
