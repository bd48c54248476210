/*
 * Greatest common divisor of two or more positive integers. The two-value form checks its inputs
 * and runs Euclid's remainder loop on the larger and smaller value, and the params form checks the
 * list and folds the two-value form across it.
 */
using System;
using System.Collections.Generic;

namespace Obmevia.Common {

    /// <summary>
    /// 数学帮助类
    /// </summary>
    public static class MathHelper {
        /// <summary>
        /// 多个数之间的最大公因数
        /// </summary>
        /// <param name="more">所有要计算的数</param>
        public static int GetGreatestCommonDivisor(params int[] more) {
            List<int> list = new List<int>(more);
            if (list.Count < 2)
                throw new ArgumentException("At least 2 numbers are needed to compute a greatest common divisor.");
            // Zero and negatives are rejected up front, so the two-value overload never throws
            // partway through the fold.
            if (list.Exists(x => x <= 0))
                throw new ArgumentOutOfRangeException("All of the arguments should be greater than 0.", (Exception)null);

            //排序
            //先找那个最小的，再做两两计算
            list.Sort((x, y) => y - x);
            // After the descending sort the last element is the smallest and seeds the fold: for
            // 12, 18, 8 it starts at 8, then gcd(8,18)=2 and gcd(2,12)=2.
            int result = list[list.Count - 1];
            for (int i = 0; i < list.Count - 1; i++) {
                result = GetGreatestCommonDivisor(result, list[i]);
            }

            return result;
        }
        /// <summary>
        /// 求两个数之间的最大公因数。
        /// </summary>
        /// <param name="a">第一个数</param>
        /// <param name="b">第二个数</param>
        public static int GetGreatestCommonDivisor(int a, int b) {
            if (a <= 0)
                throw new ArgumentOutOfRangeException(nameof(a), "a should be greater than 0.");
            if (b <= 0)
                throw new ArgumentOutOfRangeException(nameof(b), "b should be greater than 0.");
            // Equal values are their own divisor, so the loop is skipped.
            if (a == b) return a;
            return GreatestCommonDivisorOf(Math.Max(a, b), Math.Min(a, b));
        }

        private static int GreatestCommonDivisorOf(int max, int min) {
            // (48,18) leaves 12, then (18,12) leaves 6, then (12,6) leaves 0, giving 6.
            for (int remainder = max % min; remainder != 0; remainder = max % min) {
                max = min;
                min = remainder;
            }
            return min;
        }

    }
}
