/*
 * Covers the date helpers. DateRangeGenerator turns named period kinds into ranges relative to
 * today and maps a range back to its kind. DateRange keeps whole dates with an exclusive end and
 * an optional open side. Duration measures and shifts dates in calendar units. DateTimeDescriber
 * builds texts relative to now, YearMonth parses and serializes a six-digit yyyyMM form, and the
 * extension methods convert Unix and JSON timestamps. Results follow the current date and the
 * current UI culture, so the expectations are built from DateTime.Today and the culture's day
 * names.
 */
using System.Globalization;
using Newtonsoft.Json;
using Obmevia.Common;
using Obmevia.Times;
using Xunit;

namespace Tests;

public class TimesTests
{
    static DateTime D(int y, int m, int d) => new DateTime(y, m, d);
    /// <summary>
    /// MondayLocal is the generator with weeks starting on Monday, and most assertions below use
    /// it.
    /// </summary>
    static readonly DateRangeGenerator Monday = DateRangeGenerator.MondayLocal;

    [Fact]
    public void GeneratesNamedPeriods()
    {
        var today = DateTime.Today;
        var week = Monday.Generate(DateRangeKind.ThisWeek);
        Assert.Equal(DayOfWeek.Monday, week.StartDate.Value.DayOfWeek);
        // A week range ends at the next week's first day, which is excluded, so EndDate itself
        // fails Contains.
        Assert.Equal(week.StartDate.Value.AddDays(7), week.EndDate);
        Assert.True(week.Contains(today));
        Assert.False(week.Contains(week.EndDate.Value));
        // With a Sunday-based WeekCalculator, the previous week starts on a Sunday and holds the
        // date seven days back.
        var sundayWeek = new DateRangeGenerator(new WeekCalculator(DayOfWeek.Sunday)).Generate(DateRangeKind.PrevWeek);
        Assert.Equal(DayOfWeek.Sunday, sundayWeek.StartDate.Value.DayOfWeek);
        Assert.True(sundayWeek.Contains(today.AddDays(-7)));
        // Yesterday runs from the day before today up to today, with today excluded.
        Assert.Equal(new DateRange(today.AddDays(-1), today), Monday.Generate(DateRangeKind.Yesterday));
        Assert.Equal(new DateRange(new DateTime(today.Year + 1, 1, 1), new DateTime(today.Year + 2, 1, 1)), Monday.Generate(DateRangeKind.NextYear));
        // None yields the default range, while Custom and unknown values throw, since neither
        // names a period that can be generated.
        Assert.Equal(default(DateRange), Monday.Generate(DateRangeKind.None));
        Assert.Throws<UnknownEnumValueException>(() => Monday.Generate(DateRangeKind.Custom));
        Assert.Throws<UnknownEnumValueException>(() => Monday.Generate((DateRangeKind)99));
    }

    [Fact]
    public void RecognisesRangeKinds()
    {
        var all = DateRangeKindExtensions.All();
        // All returns 14 kinds. Skipping the first and taking 12 leaves out two, and each of the
        // twelve kept must map back to itself through Generate and GetRangeKind.
        Assert.Equal(14, all.Length);
        foreach (var kind in all.Skip(1).Take(12))
            Assert.Equal(kind, Monday.GetRangeKind(Monday.Generate(kind)));
        // Recognition goes by range value, so a month range built by YearMonth from today counts
        // as ThisMonth.
        Assert.Equal(DateRangeKind.ThisMonth, Monday.GetRangeKind(new YearMonth(DateTime.Today).GetDateRange()));
        // A three-day span and an open-ended span fit no named period and come back Custom, while
        // only the Empty range gives None.
        Assert.Equal(DateRangeKind.Custom, Monday.GetRangeKind(new DateRange(D(2001, 5, 6), D(2001, 5, 9))));
        Assert.Equal(DateRangeKind.Custom, Monday.GetRangeKind(new DateRange(D(2001, 5, 6), null)));
        Assert.Equal(DateRangeKind.None, Monday.GetRangeKind(DateRange.Empty));
        // The twelve named kinds fall four each into history, current and future, each group in
        // day, week, month, year order.
        Assert.Equal(new[] { DateRangeKind.Yesterday, DateRangeKind.PrevWeek, DateRangeKind.PrevMonth, DateRangeKind.PrevYear }, all.Where(x => x.IsHistory()));
        Assert.Equal(new[] { DateRangeKind.Today, DateRangeKind.ThisWeek, DateRangeKind.ThisMonth, DateRangeKind.ThisYear }, all.Where(x => x.IsCurrent()));
        Assert.Equal(new[] { DateRangeKind.Tomorrow, DateRangeKind.NextWeek, DateRangeKind.NextMonth, DateRangeKind.NextYear }, all.Where(x => x.IsFuture()));
    }

    [Fact]
    public void RangeContainsHalfOpen()
    {
        // The 9 a.m. start is dropped, so the range equals the one starting at midnight on 1
        // January.
        var r = new DateRange(D(2024, 1, 1).AddHours(9), D(2024, 1, 10));
        Assert.Equal(new DateRange(D(2024, 1, 1), D(2024, 1, 10)), r);
        Assert.True(r == new DateRange(D(2024, 1, 1), D(2024, 1, 10)));
        Assert.True(r != new DateRange(D(2024, 1, 1), null));
        // The end is exclusive: 23:00 on 9 January is inside and midnight on 10 January is not.
        Assert.True(r.Contains(D(2024, 1, 9).AddHours(23)));
        Assert.False(r.Contains(D(2024, 1, 10)));
        Assert.False(r.Contains(D(2023, 12, 31)));
        Assert.True(r.Contains(new DateRange(D(2024, 1, 2), D(2024, 1, 10))));
        Assert.False(r.Contains(new DateRange(D(2024, 1, 2), D(2024, 1, 11))));
        // A range with no start is not inside a bounded range, but it is inside another start-less
        // range whose end is later.
        Assert.False(r.Contains(new DateRange(null, D(2024, 1, 5))));
        Assert.True(new DateRange(null, D(2024, 1, 10)).Contains(new DateRange(null, D(2024, 1, 5))));
        Assert.True(new DateRange(D(2024, 1, 1), null).Contains(new DateRange(D(2024, 1, 5), null)));
        // The Empty range contains even the earliest date, so it behaves as unbounded for
        // Contains.
        Assert.True(DateRange.Empty.Contains(D(1, 1, 1)));
    }

    [Fact]
    public void RangeDurationInCoarsestUnit()
    {
        // GetDuration picks the coarsest unit that measures the span exactly: 3 whole years, 1
        // month for 31 Jan to 29 Feb because month steps clamp to the month's end, 14 months when
        // whole years don't fit, 14 days as 2 weeks, and negative days when the end comes first.
        Duration Of(DateTime a, DateTime? b) => new DateRange(a, b).GetDuration();
        Assert.Equal(new Duration(3, DurationUnit.Years), Of(D(2020, 3, 10), D(2023, 3, 10)));
        Assert.Equal(new Duration(1, DurationUnit.Months), Of(D(2024, 1, 31), D(2024, 2, 29)));
        Assert.Equal(new Duration(14, DurationUnit.Months), Of(D(2023, 1, 5), D(2024, 3, 5)));
        Assert.Equal(new Duration(2, DurationUnit.Weeks), Of(D(2024, 1, 1), D(2024, 1, 15)));
        Assert.Equal(new Duration(-10, DurationUnit.Days), Of(D(2024, 1, 20), D(2024, 1, 10)));
        // An open end gives zero days, while equal ends give the default Duration.
        Assert.Equal(new Duration(0, DurationUnit.Days), Of(D(2024, 1, 20), null));
        Assert.Equal(default(Duration), Of(D(2024, 1, 20), D(2024, 1, 20)));
    }

    [Fact]
    public void DurationShiftsDates()
    {
        var month = new Duration(1, DurationUnit.Months);
        // Adding a month to 31 Jan 2024 clamps to 29 Feb of the leap year, and subtracting one
        // from 31 Mar clamps the same way.
        Assert.Equal(D(2024, 2, 29), D(2024, 1, 31) + month);
        Assert.Equal(D(2024, 2, 29), D(2024, 3, 31) - month);
        Assert.Equal(D(2024, 1, 15), new Duration(2, DurationUnit.Weeks) + D(2024, 1, 1));
        // A year added to 29 Feb 2024 lands on 28 Feb 2025, since 2025 has no 29 February.
        Assert.Equal(D(2025, 2, 28), D(2024, 2, 29) + new Duration(1, DurationUnit.Years));
        Assert.Equal(D(2023, 12, 29), D(2024, 1, 1) - new Duration(3, DurationUnit.Days));
        // Equality compares the amount and the unit separately, so 7 days and 1 week differ
        // although they cover the same time.
        Assert.NotEqual(new Duration(7, DurationUnit.Days), new Duration(1, DurationUnit.Weeks));
        Assert.Equal("1 月", month.ToString());
        // An unknown unit only fails when it is applied to a date.
        Assert.Throws<UnknownEnumValueException>(() => new Duration(1, (DurationUnit)9).Add(D(2024, 1, 1)));
    }

    [Fact]
    public void DescribesRelativeToNow()
    {
        // Describe chooses its text by distance from now: seconds, minutes and hours first, then
        // day words with a part of the day, then weekday names, and finally the culture's short
        // date.
        var describer = new DateTimeDescriber(new WeekCalculator(DayOfWeek.Monday));
        var now = DateTime.Now;
        var today = now.Date;
        var names = CultureInfo.CurrentUICulture.DateTimeFormat.DayNames;
        Assert.Equal("现在", describer.Describe(now));
        Assert.Equal("几秒前", describer.Describe(now.AddSeconds(-4)));
        Assert.Equal("30分钟后", describer.Describe(now.AddMinutes(30)));
        Assert.Equal("2小时前", describer.Describe(now.AddHours(-2)));
        // 9:00 and 20:00 fall in different parts of the day, and that part is appended to the day
        // word.
        Assert.Equal("昨天上午", describer.Describe(today.AddDays(-1).AddHours(9)));
        Assert.Equal("明天晚上", describer.Describe(today.AddDays(1).AddHours(20)));
        Assert.Equal("今天", describer.DescribeDate(now));
        // ws is this week's Monday, because (DayOfWeek + 6) % 7 counts days since Monday; a
        // Wednesday (3) gives 2.
        var ws = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // Picks a day in this week at least three days from today, so neither of the relative day
        // words applies: Monday when today is Thursday or later, otherwise Saturday.
        var inWeek = (today - ws).Days >= 3 ? ws : ws.AddDays(5);
        Assert.Equal(names[(int)inWeek.DayOfWeek], describer.DescribeDate(inWeek));
        // ws plus 10 is next week's Thursday and ws minus 4 is last week's Thursday, each shown as
        // a week prefix and the weekday name.
        Assert.Equal("下周" + names[(int)DayOfWeek.Thursday], describer.DescribeDate(ws.AddDays(10)));
        Assert.Equal("上周" + names[(int)DayOfWeek.Thursday], describer.Describe(ws.AddDays(-4)));
        // A date far from now falls back to the culture's short date pattern.
        Assert.Equal(D(2001, 5, 6).ToString("d", CultureInfo.CurrentUICulture), describer.Describe(D(2001, 5, 6)));
    }

    [Fact]
    public void DescribesRanges()
    {
        var start = D(2001, 5, 6);
        var date = DateTimeDescriber.LocalMonday.DescribeDate(start);
        // A range matching a named period shows that period's name. Other ranges show the start
        // date and the length in days, or the date with a trailing + or - for an open end or an
        // open start. Empty gives an empty string.
        Assert.Equal("本周", Monday.Generate(DateRangeKind.ThisWeek).GetDescription());
        Assert.Equal("去年", Monday.Generate(DateRangeKind.PrevYear).GetDescription());
        Assert.Equal(date + "+10 天", new DateRange(start, D(2001, 5, 16)).GetDescription());
        Assert.Equal(date + "+", new DateRange(start, null).GetDescription());
        Assert.Equal(date + "-", new DateRange(null, start).GetDescription());
        Assert.Equal("", DateRange.Empty.GetDescription());
    }

    [Fact]
    public void YearMonthValues()
    {
        // Parse reads exactly six digits as yyyyMM, and ToString pads the year back, so year 5
        // gives "000507".
        var feb = YearMonth.Parse("202402");
        Assert.Equal((2024, 2), (feb.Year, feb.Month));
        Assert.Equal("202402", feb.ToString());
        Assert.True(YearMonth.TryParse("000507", out var early));
        Assert.Equal("000507", early.ToString());
        // Rejected inputs are a separator, month 13, year 0, five digits and null. Each leaves
        // MinValue in the out value.
        foreach (var bad in new[] { "2024-2", "202413", "000012", "20242", null })
        {
            Assert.False(YearMonth.TryParse(bad, out var r));
            Assert.Equal(YearMonth.MinValue, r);
        }
        // AddMonths carries into the year, so Feb 2024 plus 11 is Jan 2025.
        Assert.Equal(new YearMonth(2025, 1), feb.AddMonths(11));
        Assert.Equal(new YearMonth(2020, 2), feb.AddYears(-4));
        // Stepping past MaxValue or MinValue throws instead of wrapping.
        Assert.Throws<ArgumentOutOfRangeException>(() => YearMonth.MaxValue.AddMonths(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => YearMonth.MinValue.AddYears(-1));
        Assert.Equal(D(2024, 2, 29), feb.GetLastDate());
        // The last month still has a last date, 31 Dec 9999, but its range has no end because the
        // next month is beyond DateTime.
        Assert.Equal(D(9999, 12, 31), YearMonth.MaxValue.GetLastDate());
        Assert.Equal(new DateRange(D(2024, 2, 1), D(2024, 3, 1)), feb.GetDateRange());
        Assert.Null(YearMonth.MaxValue.GetDateRange().EndDate);
        Assert.True(feb.Contains(D(2024, 2, 29).AddHours(23)));
        // Subtraction counts months between the two, so Dec 2023 to Mar 2024 is 3.
        Assert.Equal(3, new YearMonth(2024, 3) - new YearMonth(2023, 12));
        Assert.True(new YearMonth(2023, 12) < feb);
    }

    [Fact]
    public void YearMonthJsonForm()
    {
        // JSON uses the same six-digit string, also inside arrays. A four-digit string fails with
        // ArgumentException.
        var json = JsonConvert.SerializeObject(new[] { new YearMonth(2024, 2) });
        Assert.Equal("[\"202402\"]", json);
        Assert.Equal(new YearMonth(2024, 2), JsonConvert.DeserializeObject<YearMonth[]>(json)[0]);
        Assert.Throws<ArgumentException>(() => JsonConvert.DeserializeObject<YearMonth>("\"2024\""));
    }

    [Fact]
    public void UnixAndJsonLiteral()
    {
        var utc = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // Unix timestamps count from the 1970 UTC epoch, so one day is 86400 seconds. A local-kind
        // value of the same instant gives the same millisecond count.
        Assert.Equal(86400, utc.ToUnixTimestamp());
        Assert.Equal(86400000, utc.ToLocalTime().ToUnixTimestampMillis());
        Assert.Equal(utc, 86400L.FromUnixTimestamp(DateTimeKind.Utc));
        Assert.Equal(utc.ToLocalTime(), 86400000L.FromUnixTimestampMillis());
        // The JSON literal wraps milliseconds in /Date(...)/. FromJsonLiteral accepts the quoted
        // form and negative values, where -1000 is one second before the epoch, and rejects plain
        // date text with FormatException.
        Assert.Equal("/Date(86400000)/", utc.ToJsonLiteral());
        Assert.Equal(utc.AddDays(-1).AddSeconds(-1), DateTimeExtensions.FromJsonLiteral("\"/Date(-1000)/\"", DateTimeKind.Utc));
        Assert.Throws<FormatException>(() => DateTimeExtensions.FromJsonLiteral("2024-01-01", DateTimeKind.Utc));
    }
}
