/*
 * Treats a value type's default, as made by new T(), as empty. The nullable overloads also count
 * null as empty. Equality goes through the type's Equals, so a struct that overrides Equals
 * decides what empty means.
 */
using System;

namespace Obmevia.Common {
    /// <summary>
    /// 值类型扩展方法
    /// </summary>
    public static class ValueTypeExtensions {


        /// <summary>
        /// 如果值为空，则返回指定的默认值，否则返回此实例的值。
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="value">可空值类型实例</param>
        /// <param name="defaultValue">默认值</param>
        public static T GetValueOrDefault<T>(this T? value, T defaultValue) where T : struct => value ?? defaultValue;

        /// <summary>
        /// 指示值类型是否等于该类型的默认值。
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="value">要检查的值。</param>
        public static bool IsNullOrEmpty<T>(this T? value) where T : struct {
            // Both null and a present default count: (int?)0 and (int?)null are empty, while
            // (int?)5 is not.
            return value == null || value.Value.Equals(new T());
        }

        /// <summary>
        /// 指示值类型是否等于该类型的默认值。
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="value">要检查的值。</param>
        public static bool IsEmpty<T>(this T value) where T : struct => value.Equals(new T());


        /// <summary>
        /// 指示值类型是否不为该类型的默认值。
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="value">要检查的值。</param>
        public static bool NotEmpty<T>(this T value) where T : struct => !IsEmpty(value);


        /// <summary>
        /// 返回本身，如果满足条件（为非empty的值），或返回其他值。
        /// </summary>
        /// <typeparam name="T">类型T</typeparam>
        /// <param name="value">类型T的实例</param>
        /// <param name="altValue">如果满足条件的话，会返回的实例</param>
        public static T IfEmptyThen<T>(this T value, T altValue) where T : struct => IsEmpty(value) ? altValue : value;
    }
}
