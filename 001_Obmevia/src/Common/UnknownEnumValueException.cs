/*
 * Exception for an enum value the application does not handle, such as a switch's default branch;
 * it stores the value and builds its message from the value and the name of its enum type.
 */
using System;
using System.Reflection;

namespace Obmevia.Common {

    /// <summary>
    /// 表示一个在应用程序中未解析的枚举类型值。
    /// </summary>
    public class UnknownEnumValueException : Exception {
        private readonly object _value;

        /// <summary>
        /// 使用枚举类型的值初始化
        /// ＜see cref="UnknownEnumValueException"/>类的新实例。
        /// </summary>
        /// <param name="value">枚举类型的值。</param>
        public UnknownEnumValueException(object value) {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Only boxed enum values are accepted, so the message always has an enum type name to
            // report.
            if (!value.GetType().GetTypeInfo().IsEnum)
                throw new ArgumentException("类型错误,只接受枚举(enum)类型的值.");
            _value = value;
        }

        /// <summary>
        /// 获取描述当前错误的消息。
        /// </summary>
        public override string Message => $"未处理的枚举值{_value},类型:{_value.GetType().Name}.";

        /// <summary>
        /// 获取未解析的值。
        /// </summary>
        public object Value => _value;
    }
}
