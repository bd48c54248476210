/*
 * Generic flag operations and validity checks for enums. Each value is widened to a 64-bit integer
 * through EnumTraits, combined with bitwise operators and narrowed back. Splitting walks every
 * declared member of the type and keeps those whose bits are all present. Validity builds on that
 * split for flag enums and on an exact member match otherwise.
 */
using System;
using System.Linq;

namespace Obmevia.Common {
    /// <summary>
    /// 由枚举类型<see cref="Enum"/>的扩展方法所组成的静态类。
    /// </summary>
    public static class EnumExtensions {

        /// <summary>
        /// 指示当前实例是否设置有指定的 <paramref name="flag"/> 标记。
        /// <paramref name="flag"/> 参数可以是多个标记的组合。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <param name="flag">要查找的标记。</param>
        /// <returns>如果是，则返回 true，否则返回 false 。</returns>
        public static bool HasFlag<T>(this T value, T flag) where T : struct, Enum =>
            (EnumTraits<T>.ToLong(flag) is long flags) &&
            (EnumTraits<T>.ToLong(value) & flags) == flags;

        /// <summary>
        /// 指示当前实例是否设置有指定的 <paramref name="flag"/> 标记。
        /// <paramref name="flag"/> 参数可以是多个标记的组合。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <param name="flag">要查找的标记。</param>
        /// <returns>如果是，则返回 true，否则返回 false 。</returns>
        public static bool? HasFlag<T>(this T? value, T flag) where T : struct, Enum =>
            value == null ? (bool?)null : HasFlag(value.Value, flag);

        /// <summary>
        /// 设置多个标记。如果已经设置，则忽略。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <param name="flags">要设置的标记。可以是多个标记。</param>
        public static T AddFlags<T>(this T value, T flags) where T : struct, Enum {
            // OR keeps every bit already set, including bits no member declares; e.g. Read(1) plus
            // Write(2) gives 3.
            var flagValue = EnumTraits<T>.ToLong(flags);
            var originValue = EnumTraits<T>.ToLong(value);
            return EnumTraits<T>.FromLong(originValue | flagValue);
        }

        /// <summary>
        /// 取消设置多个标记。如果已经未设置，则忽略。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <param name="flags">要取消的标记。可以是多个标记。</param>
        public static T RemoveFlags<T>(this T value, T flags) where T : struct, Enum {
            var flagValue = EnumTraits<T>.ToLong(flags);
            var originValue = EnumTraits<T>.ToLong(value);
            // AND with ~flags clears exactly the flag bits; the high bits ~ sets are dropped when
            // FromLong narrows to the underlying type.
            return EnumTraits<T>.FromLong(originValue & (~flagValue));
        }

        /// <summary>
        /// 如果目标标记都已经设置，则取消设置，否则设置。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <param name="flags">要设置的标记。可以是多个标记。</param>
        public static T ToggleFlags<T>(this T value, T flags) where T : struct, Enum {
            var flagValue = EnumTraits<T>.ToLong(flags);
            var originValue = EnumTraits<T>.ToLong(value);
            // All flags set clears them all; otherwise all are set: with flags Read|Write and value
            // Read, the result is Read|Write.
            return EnumTraits<T>.FromLong((originValue & flagValue) == flagValue ? originValue & ~flagValue : originValue | flagValue);
        }

        /// <summary>
        /// 将具有 Flags 特性的复合值拆分成单独的标记值。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要拆分的实例。</param>
        public static T[] SplitFlags<T>(this T value) where T : struct, Enum {
            // Any member whose bits are all in value is kept, in the order of EnumTraits.Values,
            // so a zero-valued member always appears and composite members like ReadWrite appear
            // alongside Read and Write.
            return EnumTraits<T>.Values.Where(flag => HasFlag(value, flag)).ToArray();
        }

        /// <summary>
        /// 指示当前实例是否是一种已定义的值。非标记类型的枚举等效于<see cref="Enum.IsDefined"/>，无法检查标记类型是否已定义。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <returns>如果是，则返回 true，否则返回 false。</returns>
        public static bool IsDefined<T>(this T value) where T : struct , Enum
            => EnumTraits<T>.IsDefined(value);

        /// <summary>
        /// 判断此枚举值是否是有效的。与 <see cref="IsDefined{T}"/> 方法有所区别，同时还检查此值的组合值是否为已定义的值。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value">要检查的实例。</param>
        /// <returns>如果是，则返回 true，否则返回 false。</returns>
        public static bool IsValid<T>(this T value) where T : struct, Enum {
            // IsFlags comes from the [Flags] attribute, read once per type in EnumTraits.
            if (EnumTraits<T>.IsFlags) {
                // Every set bit must belong to a declared member: the split members together give
                // back the value only when no undefined bit is left over.
                return value.SplitFlags().Aggregate(0L, (bits, x) => bits | EnumTraits<T>.ToLong(x)) == EnumTraits<T>.ToLong(value);
            }
            // A non-flag value must equal a declared member; (Color)42 is invalid when no member
            // has the value 42.
            return value.IsDefined();
        }
    }
}
