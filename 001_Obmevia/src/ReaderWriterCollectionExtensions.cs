/*
 * Runs a delegate inside one of the collection's lock handles. Each With method checks its
 * arguments, takes a handle, runs the delegate and disposes the handle through using, so the lock
 * is released even if the delegate throws. The other helpers copy items in or out through these
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia
{
    public static class ReaderWriterCollectionExtensions
    {
        public static void WithReader<T>(this IReadWriteCollection<T> collection,
            Action<IReadonlyCollection<T>> action)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            using (var reader = collection.GetReader())
            {
                action(reader);
            }
        }

        /// <summary>
        /// The result is computed while the read lock is held; a lazily evaluated result, such as
        /// an unmaterialized LINQ query, would run after the lock is released.
        /// </summary>
        public static TResult WithReader<T, TResult>(this IReadWriteCollection<T> collection,
            Func<IReadonlyCollection<T>, TResult> compute)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (compute == null)
                throw new ArgumentNullException(nameof(compute));

            using (var reader = collection.GetReader())
            {
                return compute(reader);
            }
        }

        public static void WithWriter<T>(this IReadWriteCollection<T> collection, Action<IWriteableCollection<T>> action)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            using (var writer = collection.GetWriter())
            {
                action(writer);
            }
        }

        public static void WithUpgradeable<T>(this IReadWriteCollection<T> collection,
            Action<IUpgradeableCollection<T>> action)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            using (var reader = collection.GetUpgradeable())
            {
                action(reader);
            }
        }

        /// <summary>
        /// Call this only while the writer is undisposed; each item goes through Add in enumeration
        /// order.
        /// </summary>
        public static void AddRange<T>(this IWriteableCollection<T> writer, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                writer.Add(item);
            }
        }

        public static List<T> ToList<T>(this IReadWriteCollection<T> collection)
        {
            // Copies under a read lock, giving a snapshot that stays the same when writers later
            // change the collection.
            return collection.WithReader(reader => reader.ToList());
        }

        public static IReadWriteCollection<T> ToReaderWriter<T>(this ICollection<T> source)
        {
            // Copies source into a new collection, so the two do not share storage.
            return new ReaderWriterCollection<T>(source);
        }
    }
}
