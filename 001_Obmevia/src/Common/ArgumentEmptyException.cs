/*
 * Argument exception for null or empty arguments. Every public constructor funnels into one
 * private constructor that hands message, parameter name and inner exception to ArgumentException.
 * The fixed default message is used when the caller gives none.
 */
using System;
using Obmevia.Text;

namespace Obmevia.Common
{
    /// <summary>
    /// 表示当参数为 null 或空字符串时引发的异常
    /// </summary>
    public class ArgumentEmptyException : ArgumentException {
        /// <summary>
        /// Shared by the parameterless and parameter-name constructors.
        /// </summary>
        private const string DefaultMessage = "值不能为空.";

        /// <summary>
        /// 初始化<see cref="ArgumentEmptyException"/>类的新实例。
        /// </summary>
        public ArgumentEmptyException() : this(DefaultMessage, null, null) { }

        /// <summary>
        /// 初始化<see cref="ArgumentEmptyException"/>类的新实例。
        /// </summary>
        /// <param name="paramName">导致此异常的参数的名称。</param>
        public ArgumentEmptyException(string paramName) : this(DefaultMessage, paramName, null) { }

        /// <summary>
        /// 使用指定的错误消息初始化<see cref="ArgumentEmptyException"/>类的新实例。
        /// </summary>
        /// <param name="message">解释异常原因的错误消息。</param>
        /// <param name="innerException">内部异常。</param>
        public ArgumentEmptyException(string message, Exception innerException) : this(message,null, innerException) { }


        /// <summary>
        /// 使用指定的错误消息初始化<see cref="ArgumentEmptyException"/>类的新实例。
        /// </summary>
        /// <param name="paramName">导致此异常的参数的名称。</param>
        /// <param name="message">解释异常原因的错误消息。</param>
        public ArgumentEmptyException(string paramName,string message) : this(message, paramName,null) { }

        /// <summary>
        /// Takes the message first, while the public two-string overload takes the parameter name
        /// first and swaps the two when forwarding.
        /// </summary>
        private ArgumentEmptyException(string message, string paramName, Exception innerException) : base(message,paramName, innerException) { }
    }
}
