/*
 * Picks the larger or smaller of two comparable values and tests membership in a half-open range,
 * using only CompareTo.
 */
using System;

namespace Obmevia.Common {

    /// <summary>
    /// 支持<see cref="IComparable{T}"/>的扩展方法
    /// </summary>
    public static class CompareableExtensions {
        /// <summary>
        /// 获取两个值中较大的那个。
        /// </summary>
        /// <typeparam name="T">要比较的类型。</typeparam>
        /// <param name="a">要比较的第一个对象。</param>
        /// <param name="b">要比较的第二个对象。</param>
        /// <returns>较大的那个。</returns>
        public static T MaxBetween<T>(this T a, T b) where T : IComparable<T> {
            // When the two compare equal, a is returned, so ties favour the first argument.
            if (a.CompareTo(b)<0) {
                return b;
            }
            return a;
        }

        /// <summary>
        /// 获取两个值中较小的那个。
        /// </summary>
        /// <typeparam name="T">要比较的类型。</typeparam>
        /// <param name="a">要比较的第一个对象。</param>
        /// <param name="b">要比较的第二个对象。</param>
        /// <returns>较小的那个。</returns>
        public static T MinBetween<T>(this T a, T b) where T : IComparable<T> {
            // Ties also return a, matching MaxBetween.
            if (a.CompareTo(b)>0) {
                return b;
            }
            return a;
        }

        /// <summary>
        /// 判断一个值是否位于指定的最小值（包含最小值）和最大值（不包含最大值）之间。
        /// 此方法等效于 <c>value &gt;= min AND value &lt; max</c>
        /// 例：判断age是否在13到18之间：
        /// <c>var teenage = age.IsInBetween(13,19);</c>
        /// </summary>
        /// <typeparam name="T">要比较的类型。</typeparam>
        /// <param name="value">值。</param>
        /// <param name="min">最小值。</param>
        /// <param name="max">最大值。</param>
        /// <returns>是否位于最小值和最大值之间。</returns>
        public static bool IsInBetween<T> (this T value, T min, T max) where T : IComparable<T> {
            // Half-open: 5.IsInBetween(1,5) is false and 1.IsInBetween(1,5) is true; when min is
            // not below max, no value passes.
            return value.CompareTo(min) >= 0 && value.CompareTo(max) < 0;
        }
        
    }
}
