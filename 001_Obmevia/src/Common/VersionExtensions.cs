/*
 * Encodes a build time into the last two Version fields and decodes it again. Build holds whole
 * days since a fixed epoch, and Revision holds seconds since midnight divided by two, which stays
 * within the 16-bit range of assembly version parts.
 */
using System;

namespace Obmevia.Common {
    

    /// <summary>
    ///     提供<see cref="Version" />的扩展方法。
    /// </summary>
    public static class VersionExtensions {
        /// <summary>
        ///     获取构建时间。
        /// </summary>
        public static DateTime GetBuildTime(this Version version) {
            var date = new DateTime(2000, 1, 1);
            date = date.AddDays(version.Build);
            // Revision is doubled back, giving 2-second resolution; Revision 21600 yields
            // 12:00:00.
            return date.AddSeconds(version.Revision * 2);
        }

        /// <summary>
        ///     从构建时间新建一个<see cref="Version" />。
        /// </summary>
        public static Version FromBuildTime(this DateTime time) {
            var delta = time - new DateTime(2000, 1, 1);
            if (delta < TimeSpan.Zero) {
                throw new ArgumentOutOfRangeException(nameof(time));
            }
            // Whole days only, since the time of day goes into Revision; major and minor are fixed
            // at 1.0.
            var days = delta.Days;
            // 12:00:01 gives 21600.5, which Math.Round's round-half-to-even turns into 21600.
            var seconds = (int)Math.Round(time.TimeOfDay.TotalSeconds / 2);
            return new Version(1, 0, days, seconds);
        }
    }
}
