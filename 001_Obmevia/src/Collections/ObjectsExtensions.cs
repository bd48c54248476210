using System.Collections.Generic;
using System.Linq;
using Obmevia.Common;

namespace Obmevia.Collections
{
    /// <summary>
    /// 提供任意对象的集合的一系列扩展方法。
    /// </summary>
    public static class ObjectsExtensions
    {
        /// <summary>
        /// 用指定的分隔符连接字符串集合。
        /// </summary>
        /// <param name="source">包含要连接的字符串的集合。</param>
        /// <param name="seperator">分隔符。</param>
        /// <returns>
        /// 如果<paramref name="source"/>没有任何元素，则返回空字符串。否则返回的连接结果，
        /// 其中在<paramref name="source"/>中的每一对相邻元素之间插入<paramref name="seperator"/>。
        /// </returns>
        /// <example>
        /// <c>JoinAsString(["a", "b", "c"], '_')</c> 返回 "a_b_c"。
        /// </example>
        public static string JoinAsString<T>(this IEnumerable<T> source, char seperator)
        {
            return source.Select(x => x.AsString()).JoinWith(new string(seperator, 1));
        }


        /// <summary>
        /// 用指定的分隔符连接字符串集合。
        /// </summary>
        /// <param name="source">包含要连接的字符串的集合。</param>
        /// <param name="seperator">分隔符。</param>
        /// <returns>
        /// 如果<paramref name="source"/>没有任何元素，则返回空字符串。否则返回的连接结果，
        /// 其中在<paramref name="source"/>中的每一对相邻元素之间插入<paramref name="seperator"/>。
        /// </returns>
        /// <example>
        /// <c>JoinAsString(["a", "b", "c"], "_")</c> 返回 "a_b_c"。
        /// </example>
        public static string JoinAsString<T>(this IEnumerable<T> source, string seperator)
        {
            return source.Select(x => x.AsString()).JoinWith(seperator);
        }


        /// <summary>
        /// 将字符串集合中的字符串无分隔符连接。
        /// </summary>
        /// <param name="source">包含要连接的字符串的集合。</param>
        /// <returns>source 中没有分隔符连接的元素的连接。</returns>
        public static string ConcatAsString<T>(this IEnumerable<T> source)
        {
            return string.Concat(source);
        }
    }
}
