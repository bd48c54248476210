/*
 * Builds a random string of 1 to 8 decimal digits from one Random.Next call.
 */
using System;
using System.Linq;
using Obmevia.Collections;

namespace Obmevia.Common {

    /// <summary>
    /// <see cref="Random"/>类的扩展方法。
    /// </summary>
    public static class RandomExtensions {

        /// <summary>
        /// 返回具有指定长度的纯数字随机数。
        /// </summary>
        /// <param name="random">指定的基础随机实例。默认为null，则会在内部自动新建。</param>
        /// <param name="length">要返回的随机数的长度，取值范围为1到8。</param>
        /// <returns>返回一个随机数的文本表示。</returns>
        public static string GenerateDigits(this Random random, int length) {
            if (length <= 0 || length > 8)
                throw new ArgumentOutOfRangeException(nameof(length));
            random = random ?? new Random();

            // "d8" pads to at least eight digits, and reversing takes the low-order digits first:
            // 1234 becomes "00001234", then "43210000", and length 3 takes '4','3','2'.
            return random.Next().ToString("d8").Cast<char>().Reverse().Take(length).ConcatAsString();
        }

    }
}
