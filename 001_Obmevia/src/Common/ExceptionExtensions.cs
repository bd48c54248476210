/*
 * Builds one text report of an exception and everything nested in it. Each exception adds its
 * type, message, stack trace and a separator line. The outer loop follows the InnerException
 * chain, while ExtractException recurses into the children of AggregateException and the loader
 * errors of ReflectionTypeLoadException.
 */
using System;
using System.Reflection;
using System.Text;

namespace Obmevia.Common {
    /// <summary>
    /// <see cref="Exception"/> 类型的扩展方法。
    /// </summary>
    public static class ExceptionExtensions {

        /// <summary>
        ///  创建并返回当前异常及其<see cref="Exception.InnerException"/>以及<see cref="AggregateException.InnerExceptions"/>
        ///  的合并字符串。
        /// </summary>
        public static string ToDetailedString(this Exception exception) {
            var sb = new StringBuilder();
            while (exception != null) {
                // ExtractException returns the next InnerException, so the loop stops when the
                // chain runs out.
                exception = ExtractException(sb, exception);
            }
            return sb.ToString();
        }

        private static Exception ExtractException(StringBuilder sb, Exception exception) {
            sb.AppendLine(exception.GetType() + ": " + exception.Message);
            // An exception that was never thrown has a null stack trace, which yields an empty
            // line.
            sb.AppendLine(exception.StackTrace);
            sb.AppendLine("----------------------------------------");

            if (exception is AggregateException aex) {
                foreach (var ex in aex.InnerExceptions) {
                    // Each child is written with its own chain; the outer InnerException is the
                    // first child, so it is not followed again.
                    var inner = ex;
                    while (inner != null) {
                        inner = ExtractException(sb, inner);
                    }
                }

                return null;
            }

            if (exception is ReflectionTypeLoadException reflectEx) {
                foreach (var ex in reflectEx.LoaderExceptions) {
                    ExtractException(sb, ex);
                }
            }

            return exception.InnerException;
        }
    }
}
