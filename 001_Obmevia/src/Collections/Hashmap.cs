/*
 * A non-generic IDictionary that wraps a private Dictionary<object, object> and forwards its
 * members to it. Reading a missing key through the indexer yields null instead of throwing, so a
 * stored null and an absent key look the same to callers.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obmevia.Collections
{
    public class Hashmap : IDictionary
    {
        public void Add(object key, object value) => _store.Add(key, value);

        public void Clear() => _store.Clear();

        public bool Contains(object key) => _store.ContainsKey(key);

        public IDictionaryEnumerator GetEnumerator() => ((IDictionary) _store).GetEnumerator();

        /// <summary>
        /// The removal result of the wrapped dictionary is discarded, so removing a key that is not
        /// present does nothing.
        /// </summary>
        public void Remove(object key) => _store.Remove(key);

        public bool IsFixedSize => false;

        public bool IsReadOnly => false;

        public object this[object key]
        {
            get => _store.TryGetValue(key, out var value) ? value : null;
            // Setting adds or overwrites, while Add throws on a key that is already present.
            set => _store[key] = value;
        }

        public ICollection Keys
        {
            get => _store.Keys;
        }

        public ICollection Values
        {
            get => _store.Values;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void CopyTo(System.Array array, int index)
        {
            ((ICollection) _store).CopyTo(array, index);
        }

        public int Count => _store.Count;

        public bool IsSynchronized => ((ICollection) _store).IsSynchronized;

        public object SyncRoot => ((ICollection) _store).SyncRoot;

        private readonly Dictionary<object, object> _store = new Dictionary<object, object>();
    }
}
