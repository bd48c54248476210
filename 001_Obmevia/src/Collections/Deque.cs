/*
 * Stores items in a circular array: logical index i lives at slot (_head + i) modulo the array
 * length, so removing the front only moves _head while Add writes just after the last item. When
 * the array is full, Add doubles it and copies the items in logical order, resetting _head to 0.
 * Removing from the middle shifts later items down one slot, and freed slots are reset to default
 * so they keep no references to removed items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obmevia.Collections
{
    /// <summary>
    /// A list kept in a ring buffer, so items are added at the end and taken from the front cheaply.
    /// Not thread-safe.
    /// </summary>
    public class Deque<T> : IEnumerable<T>
    {
        /// <summary>
        /// Starts with four slots; the array length is the capacity, and it only ever grows, by
        /// doubling, since Clear keeps the array.
        /// </summary>
        private T[] _buffer = new T[4];
        private int _head;
        private int _count;

        public int Count => _count;

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                // Example: with 4 slots, _head 3 and two items, index 1 maps to slot (3 + 1) % 4 =
                // 0.
                return _buffer[(_head + index) % _buffer.Length];
            }
        }

        public void Add(T item)
        {
            if (_count == _buffer.Length)
            {
                // Copying through the indexer unwraps the ring, so item 0 lands in slot 0 and
                // _head can be reset.
                var buffer = new T[_buffer.Length * 2];
                for (var i = 0; i < _count; i++)
                    buffer[i] = this[i];
                _buffer = buffer;
                _head = 0;
            }

            _buffer[(_head + _count) % _buffer.Length] = item;
            _count++;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _count)
                throw new ArgumentOutOfRangeException(nameof(index));

            // Removing the first item only advances _head, without moving any other item.
            if (index == 0)
            {
                _buffer[_head] = default(T);
                _head = (_head + 1) % _buffer.Length;
                _count--;
                return;
            }

            // Each later item moves one place toward the front; the indexer still uses the old
            // _count until the loop ends.
            for (var i = index; i < _count - 1; i++)
                _buffer[(_head + i) % _buffer.Length] = this[i + 1];
            _buffer[(_head + _count - 1) % _buffer.Length] = default(T);
            _count--;
        }

        public bool Remove(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < _count; i++)
            {
                if (comparer.Equals(this[i], item))
                {
                    RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every item that matches, keeping the order of the rest.
        /// </summary>
        /// <returns>The removed items, in order.</returns>
        public T[] RemoveWhere(Predicate<T> predicate)
        {
            var removed = new List<T>();
            var kept = 0;
            for (var i = 0; i < _count; i++)
            {
                var item = this[i];
                if (predicate(item))
                    removed.Add(item);
                else
                    _buffer[(_head + kept++) % _buffer.Length] = item;
            }

            for (var i = kept; i < _count; i++)
                _buffer[(_head + i) % _buffer.Length] = default(T);
            _count = kept;

            return removed.ToArray();
        }

        public void Clear()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// Reads through the indexer at each step rather than from a snapshot of the items.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < _count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
