/*
 * Extension helpers for generic collections: null-or-empty tests, finding an index by predicate,
 * and adding many items at once.
 */
using System.Collections.Generic;
using static Obmevia.Collections.EnumerableExtensions;
using System.Linq;

namespace Obmevia.Collections
{
    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;

        public static bool NotNullNorEmpty<T>(this ICollection<T> collection) => collection != null && collection.Count > 0;

        public static int FindIndex<T>(this ICollection<T> collection, System.Predicate<T> condition)
        {
            // Pairs each item with its enumeration position and returns the first position whose
            // item matches, or -1 when none do.
            return collection.Select((x, i) => new {x, i}).Where(x => condition(x.x)).Select(x => x.i)
                .FirstOrDefault(-1);
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Returns how many values were new, because HashSet.Add returns false for duplicates;
        /// adding {1,2,2} to a set holding {1} returns 1.
        /// </summary>
        public static int AddRange<T>(this HashSet<T> set, IEnumerable<T> values) => Enumerable.Count(values, set.Add);
    }
}
