/*
 * Small LINQ-style helpers over sequences: first-item lookups with a caller-chosen fallback, a
 * per-item action, list and string conversions, and building an OrderedDictionary in source order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Unlike LINQ's FirstOrDefault, an empty source gives defaultValue rather than default(T);
        /// only the first item is read.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> source, T defaultValue)
        {
            foreach (var item in source)
            {
                return item;
            }

            return defaultValue;
        }

        /// <summary>
        /// Where filters lazily, so the source is read only up to the first match.
        /// </summary>
        public static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate, T defaultValue) => source.Where(predicate).FirstOrDefault(defaultValue);

        /// <summary>
        /// Runs the action on each item in order; an exception from the action stops the loop.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Null gives null, and a list is returned as it is, not copied.
        /// </summary>
        public static List<T> AsList<T>(this IEnumerable<T> source) => source == null ? null : source as List<T> ?? source.ToList();

        public static string JoinWith(this IEnumerable<string> source, string separator) => string.Join(separator, source);

        /// <summary>
        /// Keeps the order of the source; a duplicate key throws ArgumentException.
        /// </summary>
        public static OrderedDictionary<TKey, TValue> ToOrderedDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        {
            var result = new OrderedDictionary<TKey, TValue>();
            foreach (var item in source)
            {
                // Each selector runs once per item, in source order.
                result.Add(keySelector(item), valueSelector(item));
            }

            return result;
        }
    }
}
