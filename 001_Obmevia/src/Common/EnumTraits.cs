/*
 * Caches reflection data for each enum type in the static fields of a generic class, so the work
 * runs once per TEnum on first use. The static constructor compiles delegates that convert between
 * the enum and long. It then loads the declared values with their names in matching order, a hash
 * set for membership, the numeric range, the [Flags] marker and an optional DefaultValueAttribute
 * value. EnumExtensions relies on ToLong and FromLong for all its bit work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Obmevia.Common {

    /// <summary>
    /// 提供枚举类型的自省信息。
    /// </summary>
    /// <typeparam name="TEnum">枚举类型。</typeparam>
    public static class EnumTraits<TEnum> where TEnum : struct, Enum {
        /// <summary>
        /// In the order of Enum.GetValues; _names[i] names _values[i], an index pairing that ToName
        /// and FromName depend on.
        /// </summary>
        private static readonly TEnum[] _values;
        private static readonly string[] _names;
        /// <summary>
        /// Lets IsDefined use a hash lookup instead of scanning the array.
        /// </summary>
        private static readonly HashSet<TEnum> _valuesSet;
        private static readonly Func<TEnum, long> _toLong;
        private static readonly Func<long, TEnum> _fromLong;

        static EnumTraits() {
            // The converters must be built first, because the ToLong calls below that find the
            // range use them.
            _toLong = PopulateToLong();
            _fromLong = PopulateFromLong();
            var type = typeof(TEnum);

            _values = (TEnum[])Enum.GetValues(typeof(TEnum));
            _names = Enum.GetNames(typeof(TEnum));
            _valuesSet = new HashSet<TEnum>(_values);

            var ls = _values.Select(ToLong).ToList();
            // An enum with no members leaves MinValue and MaxValue at 0 and DefaultValue null.
            IsEmpty = ls.Count == 0;
            if (!IsEmpty) {
                MinValue = ls.Min();
                MaxValue = ls.Max();
                DefaultValue = PopulateDefaultValue();
            }
        
            // Only an attribute declared on the type itself counts, since inherit is false.
            IsFlags = type.IsDefined(typeof(FlagsAttribute), false);
            
        }

        private static TEnum? PopulateDefaultValue() {
            var type = typeof(TEnum);
            var attributes = (DefaultValueAttribute[])type.GetCustomAttributes(typeof(DefaultValueAttribute), false);
            // Exactly one DefaultValueAttribute is needed; none or several give null.
            if (attributes.Length != 1) {
                return null;
            }

            var attribute = attributes[0];
            if (attribute.Value==null) {
                return null;
            }
            // Strings are parsed as a member name or number, such as "Red" or "Red, Blue"; an
            // unknown name gives null instead of an exception.
            if (attribute.Value is string) {
                try {
                    return  (TEnum)Enum.Parse(type, (string)attribute.Value);
                }
                catch (ArgumentException) {
                    return null;
                }
            }


            try {
                // Other values, such as an int, are converted to the underlying type and the boxed
                // result is unboxed as TEnum; values out of range or not convertible give null.
                return (TEnum)Convert.ChangeType(attribute.Value, Enum.GetUnderlyingType(type));
            }
            catch (OverflowException) {
                return null;
            }
            catch (InvalidCastException) {
                return null;
            }
            
        }

        /// <summary>
        /// 创建将枚举类型转成<see cref="long"/>数字的方法。
        /// 此时假设枚举类型的基础类型是有限的几种类型。
        /// </summary>
        private static Func<TEnum, long> PopulateToLong() {
            var parameter = Expression.Parameter(typeof(TEnum));
            // The cast is compiled once into a delegate, so each ToLong call is a plain delegate
            // invocation without reflection.
            var converted = Expression.Convert(parameter, typeof(long));
            var lambda = Expression.Lambda<Func<TEnum, long>>(converted, parameter);
            return lambda.Compile();
        }
        

        /// <summary>
        /// 创建将<see cref="long"/>数字转成枚举类型的方法。
        /// </summary>
        private static Func<long, TEnum> PopulateFromLong() {
            var parameter = Expression.Parameter(typeof(long));
            // The reverse cast is unchecked and truncates the long to the underlying type's width.
            var converted = Expression.Convert(parameter, typeof(TEnum));
            var lambda = Expression.Lambda<Func<long, TEnum>>(converted, parameter);
            return lambda.Compile();
        }
        
        /// <summary>
        /// 获取一个值，指示枚举是否是空的。
        /// </summary>
        public static bool IsEmpty { get; }

        /// <summary>
        /// 获取一个值，指示枚举是否是标记枚举（此类型的定义具有值为Flags的<see cref="FlagsAttribute"/>特性）。
        /// </summary>
        public static bool IsFlags { get; }

        /// <summary>
        /// 获取枚举的最小值（转为long类型）。
        /// </summary>
        public static long MinValue { get; }

        /// <summary>
        /// 获取枚举的最大值（转为long类型）。
        /// </summary>
        public static long MaxValue { get; }

        /// <summary>
        /// 获取此类型定义中的<see cref="DefaultValueAttribute"/>特性的值。
        /// </summary>
        public static TEnum? DefaultValue { get; }

        /// <summary>
        /// 获取枚举的值。
        /// </summary>
        public static IReadOnlyList<TEnum> Values => _values;

        /// <summary>
        /// 获取枚举值对应的名称。
        /// </summary>
        public static IReadOnlyList<string> Names => _names;

        /// <summary>
        /// 判断某个值是否是当前枚举类型的定义值。
        /// </summary>
        public static bool IsDefined(TEnum value) => _valuesSet.Contains(value);

        /// <summary>
        /// 将枚举值转换成等效的64位有符号整数数值。
        /// </summary>
        public static long ToLong(TEnum value) => _toLong(value);

        /// <summary>
        /// 将64位有符号整数数值转换成等效的枚举数值。
        /// </summary>
        public static TEnum FromLong(long value) => _fromLong(value);

        /// <summary>
        /// 根据枚举数值获取对应的文本值，相当于调用<see cref="Enum.GetName(Type,object)">
        /// Enum.GetName(</see>)。
        /// </summary>
        /// <param name="value">枚举值</param>
        /// <returns>与枚举值对应的名称。如果没有对应的名称，则返回 null。</returns>
        public static string ToName(TEnum value) {
            // A linear search; a value with no member of its own, such as a combined flag value,
            // gives null.
            var index = Array.IndexOf(_values, value);
            return index < 0 ? null : _names[index];
        }

        /// <summary>
        /// 根据名称获取对应的枚举值，相当于调用<see cref="Enum.Parse(Type,string,bool)">
        /// Enum.Parse</see>(...)，不同的是在解析失败时，不会引发异常，而是返回false。
        /// </summary>
        /// <param name="name">名称。</param>
        /// <param name="ignoreCase">是否忽略大小写。</param>
        /// <returns>与名称对应的枚举值，如果没有对应的名称，则返回 null。</returns>
        public static TEnum? FromName(string name, bool ignoreCase = false) {
            // With ignoreCase the first name matching ordinally without case wins, otherwise an
            // exact ordinal match is required; unlike Enum.Parse, numbers and comma lists are not
            // accepted.
            var index = ignoreCase
                                ? Array.FindIndex(_names,
                                                        x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))
                                : Array.IndexOf(_names, name);
            return index < 0 ? (TEnum?)null : _values[index];
        }
    }
}
