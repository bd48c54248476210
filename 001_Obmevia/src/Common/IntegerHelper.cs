/*
 * Converts between long values and text in any base, where the base is the size of the supplied
 * symbol table and each symbol's index is its digit value. Formatting divides by the base
 * repeatedly, collecting remainders least significant first, then reverses them. Parsing reads
 * left to right, multiplying by the base. The base-36 helpers use digits followed by lowercase
 * letters, and the Try variants turn the parsers' ArgumentException into false.
 */
using System;
using Obmevia.Collections;
using System.Collections.Generic;

namespace Obmevia.Common {
    /// <summary>
    /// 整数帮助类
    /// </summary>
    public static class IntegerHelper {
        /// <summary>
        /// 将long型的数字转换为36进制的数字，返回它的字符串表示形式。
        /// </summary>
        public static string ToBase36String(long value) {
            return ToBaseNString(value, "0123456789abcdefghijklmnopqrstuvwxyz".ToCharArray());
        }

        /// <summary>
        /// 将long型的数字按照指定的码表转换为指定进制的数字，返回它的字符串表示形式。
        /// </summary>
        public static string ToBaseNString(long value, IEnumerable<char> chars) {
            var list = chars.AsList();
            if (list == null)
                throw new ArgumentNullException(nameof(chars));

            var n = list.Count;
            if (n == 0)
                throw new ArgumentEmptyException(nameof(chars));

            if (value == long.MinValue) //避免取反的时候导致溢出。
                throw new ArgumentOutOfRangeException(nameof(value));


            List<char> quotientChars = new List<char>();
            var isNegative = false;
            if (value < 0) {
                isNegative = true;
                value = -value;
            }
            // In base 36, 100 gives remainder 28 ('s') and leaves 2, producing "2s" after the
            // reversal.
            while (value >= n) {
                //使用本进制基数做除法，并换算成整数及取余数。
                var remainder = (int)(value % n);
                value /= n;
                quotientChars.Add(list[remainder]);
            }
            // The top digit is always added, so zero yields the first symbol, "0" in base 36.
            quotientChars.Add(list[(int)value]);
            if (isNegative) {
                // The sign goes in last so that the reversal puts it in front.
                quotientChars.Add('-');
            }
            quotientChars.Reverse();
            return new string(quotientChars.ToArray());
        }


        /// <summary>
        /// 将36进制的字符串表示形式的数字转换为等效的long类型的数字。
        /// </summary>
        public static long ParseBase36String(string value) {
            return ParseBaseNString(value, "0123456789abcdefghijklmnopqrstuvwxyz".ToCharArray());
        }

        /// <summary>
        /// 将字符串表示形式的数字按照指定的码表转换为指定进制的long类型数字。
        /// </summary>
        public static long ParseBaseNString(string value, IEnumerable<char> chars) {
            var list = chars.AsList();
            if (list == null)
                throw new ArgumentNullException(nameof(chars));

            var n = list.Count;
            if (n == 0)
                throw new ArgumentEmptyException(nameof(chars));

            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value.Length == 0)
                throw new ArgumentEmptyException(nameof(value));

            int i = 0;
            //将字符串中的字符还原成整数数字的各个位数
            long quotient = 0;
            var sign = 1;
            // A lone "-" gives 0, because the loop below then has nothing to read.
            if (value[0] == '-') {
                sign = -1;
                i = 1;
            }
            while (i < value.Length) {
                // Matching is exact, so upper-case letters are rejected in base 36.
                var index = list.IndexOf(value[i]);
                if (index < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (quotient > (long.MaxValue - index) / n)
                    throw new ArgumentOutOfRangeException(nameof(value));
                // "2s" gives 0*36+2 = 2, then 2*36+28 = 100.
                quotient = quotient * n + index;
                i++;
            }
            return quotient * sign;
        }

        /// <summary>
        /// 将36进制的字符串表示形式的数字转换为等效的long类型的数字。
        /// 如果失败，则返回 false 。
        /// </summary>
        public static bool TryParseBase36String(string value, out long result) {
            result = 0;
            try {
                result = ParseBase36String(value);
                return true;
            }
            catch (ArgumentException) {
                return false;
            }

        }

        /// <summary>
        /// 将字符串表示形式的数字按照指定的码表转换为指定进制的long类型数字。
        /// 如果失败，则返回 false 。
        /// </summary>
        public static bool TryParseBaseNString(string value, IEnumerable<char> chars, out long result) {
            result = 0;
            try {
                result = ParseBaseNString(value, chars);
                return true;
            }
            catch (ArgumentException) {
                return false;
            }

        }


    }
}
