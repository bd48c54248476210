/*
 * Names date ranges relative to today, by day, week, month and year, with Chinese display titles;
 * None and Custom carry no title.
 */
using Obmevia.Annotations;

namespace Obmevia.Times
{
    public enum DateRangeKind
    {
        None,
        [Title("今天")] Today,
        [Title("昨天")] Yesterday,
        [Title("明天")] Tomorrow,
        [Title("本周")] ThisWeek,
        [Title("上周")] PrevWeek,
        [Title("下周")] NextWeek,
        [Title("本月")] ThisMonth,
        [Title("上月")] PrevMonth,
        [Title("下月")] NextMonth,
        [Title("今年")] ThisYear,
        [Title("去年")] PrevYear,
        [Title("明年")] NextYear,
        Custom,
    }
}
