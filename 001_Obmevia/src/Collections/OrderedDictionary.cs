/*
 * Pairs a Dictionary holding the values with a List holding the keys in order; every write updates
 * both, so they keep the same set of keys. Lookups by key go to the dictionary, while positions,
 * enumeration, Keys and Values follow the list. Removing by key also searches the list, so it
 * costs time in proportion to Count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    /// <summary>
    /// A dictionary that keeps its keys in insertion order and reads its values by position too.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : IOrderedDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _store = new Dictionary<TKey, TValue>();
        private readonly List<TKey> _keys = new List<TKey>();

        public TValue this[int index]
        {
            get => _store[_keys[index]];
            // Replaces the value at a position; the key and its position stay as they are.
            set => _store[_keys[index]] = value;
        }

        public TValue this[TKey key]
        {
            get => _store[key];
            set
            {
                // A new key is appended at the end; an existing key keeps its position and only
                // its value changes.
                if (!_store.ContainsKey(key))
                {
                    _keys.Add(key);
                }

                _store[key] = value;
            }
        }

        /// <summary>
        /// A read-only view over the live key list, so it shows later additions and removals.
        /// </summary>
        public ICollection<TKey> Keys => _keys.AsReadOnly();

        /// <summary>
        /// A copy taken now, in key order; later changes do not show in it.
        /// </summary>
        public ICollection<TValue> Values => _keys.Select(x => _store[x]).ToList().AsReadOnly();

        public int Count => _keys.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// Returns the index of the added pair; a duplicate key throws ArgumentException.
        /// </summary>
        public int Add(TKey key, TValue value)
        {
            // The dictionary add comes first so a duplicate key throws before the key list
            // changes.
            _store.Add(key, value);
            _keys.Add(key);
            return _keys.Count - 1;
        }

        void IDictionary<TKey, TValue>.Add(TKey key, TValue value) => Add(key, value);

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public void Insert(int index, TKey key, TValue value)
        {
            // index may equal Count, which appends. Example: keys a, b; Insert(0, c, v) gives
            // order c, a, b and this[0] returns v.
            if (index < 0 || index > _keys.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _store.Add(key, value);
            _keys.Insert(index, key);
        }

        public void RemoveAt(int index)
        {
            // An out-of-range index throws here, before anything is removed.
            _store.Remove(_keys[index]);
            _keys.RemoveAt(index);
        }

        /// <summary>
        /// If the key is absent, &amp;&amp; stops before the list search and false is returned.
        /// </summary>
        public bool Remove(TKey key) => _store.Remove(key) && _keys.Remove(key);

        /// <summary>
        /// Removes only when both key and value match, values compared by the inner dictionary's
        /// Contains.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);

        public void Clear()
        {
            _store.Clear();
            _keys.Clear();
        }

        public bool ContainsKey(TKey key) => _store.ContainsKey(key);

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_store).Contains(item);

        public bool TryGetValue(TKey key, out TValue value) => _store.TryGetValue(key, out value);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => this.Select(x => x).ToList().CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _keys.Select(x => new KeyValuePair<TKey, TValue>(x, _store[x])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
