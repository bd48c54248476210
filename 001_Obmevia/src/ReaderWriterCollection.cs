/*
 * Wraps a List<T> in a ReaderWriterLockSlim and hands out disposable handles that hold the lock
 * while they live: a reader holds the shared read lock, a writer the exclusive write lock, and an
 * upgradeable handle the upgradeable read lock, from which a writer can be taken. Each handle
 * enters its mode in its constructor and leaves it in Dispose, so a handle must be disposed on the
 * thread that created it. Handles skip locking when the current thread already holds a mode that
 * covers them, which lets handles nest on one thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obmevia.Serialization;
using Newtonsoft.Json;

namespace Obmevia
{
    [JsonConverter(typeof(JsonNetConverter))]
    public class ReaderWriterCollection<T> : IReadWriteCollection<T>
    {
        private readonly List<T> _list = new List<T>();
        /// <summary>
        /// Built with the parameterless constructor, so recursion is not allowed: entering a mode
        /// the thread already holds throws LockRecursionException, which is why each handle
        /// constructor tests the Is...Held flags first.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public ReaderWriterCollection()
        {
        }

        public ReaderWriterCollection(IEnumerable<T> source)
        {
            // A null source gives an empty collection; otherwise items are copied, so later
            // changes to source are not seen here.
            if (source != null)
                _list.AddRange(source);
        }

        /// <summary>
        /// Static hook marked for the serialization layer; it returns a list copy of the current
        /// items.
        /// </summary>
        [SerializeFake]
        private static IEnumerable<T> SerializeFake(ReaderWriterCollection<T> item)
        {
            return item.ToList();
        }

        [SerializeConstructor]
        private static ReaderWriterCollection<T> SerializeConstructor(IEnumerable<T> source)
        {
            return new ReaderWriterCollection<T>(source);
        }

        public IReadonlyCollection<T> GetReader()
        {
            return new ReadonlyCollection(this);
        }

        public IWriteableCollection<T> GetWriter()
        {
            return new WriteableCollection(this);
        }

        public IUpgradeableCollection<T> GetUpgradeable()
        {
            return new UpgradeableCollection(this);
        }

        private class ReadonlyCollection : IReadonlyCollection<T>
        {
            private readonly bool _ignoreLocking;
            protected readonly ReaderWriterCollection<T> _collection;

            public ReadonlyCollection(ReaderWriterCollection<T> collection)
                : this(collection, false)
            {
            }

            protected ReadonlyCollection(ReaderWriterCollection<T> collection, bool ignoreLocking)
            {
                _collection = collection;
                // Locking is skipped when a subclass manages its own mode or the thread already
                // holds any mode; e.g. GetReader inside a writer on the same thread takes no read
                // lock, and its Dispose releases nothing.
                _ignoreLocking = ignoreLocking ||
                                 _collection._lock.IsReadLockHeld ||
                                 _collection._lock.IsUpgradeableReadLockHeld ||
                                 _collection._lock.IsWriteLockHeld;
                if (!_ignoreLocking)
                    _collection._lock.EnterReadLock();
            }

            /// <summary>
            /// Enumerates the live list rather than a copy, so finish enumerating before disposing
            /// the handle.
            /// </summary>
            public IEnumerator<T> GetEnumerator()
            {
                return _collection._list.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public virtual void Dispose()
            {
                if (!_ignoreLocking)
                    _collection._lock.ExitReadLock();
            }

            public bool Contains(T item)
            {
                return _collection._list.Contains(item);
            }

            public int Count => _collection._list.Count;
        }

        private sealed class WriteableCollection : ReadonlyCollection, IWriteableCollection<T>
        {
            private readonly bool _ignoreLocking;

            public WriteableCollection(ReaderWriterCollection<T> collection)
                : base(collection, true)
            {
                // Passing true above keeps the base from taking a read lock before this write
                // lock. From an upgradeable handle this step upgrades, but a thread holding only a
                // read lock must not ask for a writer, as the lock refuses that step.
                _ignoreLocking = _collection._lock.IsWriteLockHeld;
                if (!_ignoreLocking)
                    _collection._lock.EnterWriteLock();
            }

            public void Add(T item)
            {
                _collection._list.Add(item);
            }

            public bool Remove(T item)
            {
                return _collection._list.Remove(item);
            }

            public void Clear()
            {
                _collection._list.Clear();
            }

            public override void Dispose()
            {
                if (!_ignoreLocking)
                    _collection._lock.ExitWriteLock();
                base.Dispose();
            }
        }

        private sealed class UpgradeableCollection : ReadonlyCollection, IUpgradeableCollection<T>
        {
            private readonly bool _ignoreLocking;

            public UpgradeableCollection(ReaderWriterCollection<T> collection)
                : base(collection, true)
            {
                _ignoreLocking = _collection._lock.IsUpgradeableReadLockHeld || _collection._lock.IsWriteLockHeld;
                if (!_ignoreLocking)
                    _collection._lock.EnterUpgradeableReadLock();
            }

            public IWriteableCollection<T> Upgrade()
            {
                return new WriteableCollection(_collection);
            }

            public override void Dispose()
            {
                if (!_ignoreLocking)
                    _collection._lock.ExitUpgradeableReadLock();
                base.Dispose();
            }
        }
    }
}
