/*
 * Converts DateTime values to and from Unix timestamps in seconds or milliseconds, and to and from
 * the "/Date(n)/" JSON text form, which carries milliseconds.
 */
using System;
using System.Text.RegularExpressions;

namespace Obmevia.Times
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimestamp(this DateTime time)
        {
            time = time.ToUniversalTime();
#pragma warning disable 618
            // Integer division truncates toward zero, so sub-second parts are dropped and times
            // before 1970 round toward the epoch.
            return ((time.Ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerSecond);
#pragma warning restore 618

        }
        public static long ToUnixTimestampMillis(this DateTime time)
        {
            time = time.ToUniversalTime();
#pragma warning disable 618
            return ((time.Ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond);
#pragma warning restore 618
        }

        public static DateTime FromUnixTimestamp(this long timestamp, DateTimeKind kind = DateTimeKind.Local)
        {
            var res = UnixEpoch.AddSeconds(timestamp);
            // Any kind other than Utc, including Unspecified, yields local time.
            return kind == DateTimeKind.Utc ? res : res.ToLocalTime();
        }
        public static DateTime FromUnixTimestampMillis(this long timestamp, DateTimeKind kind = DateTimeKind.Local)
        {
            var res = UnixEpoch.AddMilliseconds(timestamp);
            return kind == DateTimeKind.Utc ? res : res.ToLocalTime();
        }

        public static DateTime FromJsonLiteral(string value, DateTimeKind kind)
        {
            // Takes the digits, with an optional minus sign, from the first "/Date(n)/" match.
            // With no match the group is empty and long.Parse throws a FormatException.
            var str = Regex.Match(value, @"/Date\((-?\d+)\)/").Groups[1].Value;
            var timestamp = long.Parse(str);
            return FromUnixTimestampMillis(timestamp, kind);
        }
        public static string ToJsonLiteral(this DateTime time)
        {
            var timestamp = time.ToUnixTimestampMillis();
            return $"/Date({timestamp})/";
        }

        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
