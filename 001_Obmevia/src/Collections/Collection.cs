/*
 * A non-generic ICollection that wraps a private List<object> and forwards adding, enumeration,
 * copying, counting and synchronization members to it; items can be added but not removed.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obmevia.Collections
{
    public class Collection : ICollection
    {
        public void Add(object value) => _store.Add(value);

        public IEnumerator GetEnumerator() => _store.GetEnumerator();

        public void CopyTo(System.Array array, int index)
        {
            ((ICollection) _store).CopyTo(array, index);
        }

        public int Count => _store.Count;

        public bool IsSynchronized => ((ICollection) _store).IsSynchronized;

        public object SyncRoot => ((ICollection) _store).SyncRoot;

        private readonly List<object> _store = new List<object>();
    }
}
