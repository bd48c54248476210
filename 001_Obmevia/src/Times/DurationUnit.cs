/*
 * Duration units from days to years, each with a Chinese display title.
 */
using Obmevia.Annotations;

namespace Obmevia.Times
{
    public enum DurationUnit
    {
        [Title("天")] Days,
        [Title("周")] Weeks,
        [Title("月")] Months,
        [Title("年")] Years,
    }
}
