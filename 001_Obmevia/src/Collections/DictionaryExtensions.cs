/*
 * Extension helpers for IDictionary: lookups that fall back to a default or create and store a
 * missing value, a lookup that transforms any hit, an overwriting merge, and a content comparison.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dict,
            TKey key,
            TValue defaultValue = default
        )
        {
            return dict.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static TValue GetValueOrAdd<TKey, TValue>(
            this IDictionary<TKey, TValue> dict,
            TKey key,
            System.Func<TKey, TValue> createValue
        )
        {
            if (!dict.TryGetValue(key, out var value))
            {
                // createValue runs only on a miss, and its result is stored, so later calls for
                // the same key get that stored value back without calling createValue again.
                value = createValue(key);
                dict.Add(key, value);
            }

            return value;
        }

        public static TResult GetValueOrDefault<TKey, TValue, TResult>(
            this IDictionary<TKey, TValue> dict,
            TKey key,
            System.Func<TValue, TResult> transform,
            TResult defaultValue = default
        )
        {
            // transform is applied only when the key exists; on a miss the default is returned
            // without being transformed.
            return dict.TryGetValue(key, out var value) ? transform(value) : defaultValue;
        }

        public static void MergeWith<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (var kv in source)
            {
                // Indexer assignment overwrites keys that already exist, so values from source win
                // on conflicts instead of throwing as Add would.
                target[kv.Key] = kv.Value;
            }
        }

        public static bool HasSameContents<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> other)
        {
            if (dict == null)
            {
                throw new System.ArgumentNullException(nameof(dict));
            }

            if (other == null)
            {
                throw new System.ArgumentNullException(nameof(other));
            }

            // Equal counts plus every key of dict being found in other with an equal value
            // (default comparer) means both hold the same key set, since dictionary keys are
            // unique.
            return dict.Count == other.Count && dict.Keys.All(
                       k => other.ContainsKey(k)
                            && EqualityComparer<TValue>.Default.Equals(dict[k], other[k])
                   );
        }
    }
}
