using System;
using System.Collections.Generic;

namespace Obmevia
{
    /// <summary>
    /// A collection read and written through lock-holding views: each view holds its lock until
    /// it is disposed.
    /// </summary>
    public interface IReadWriteCollection<T>
    {
        IReadonlyCollection<T> GetReader();

        IWriteableCollection<T> GetWriter();

        IUpgradeableCollection<T> GetUpgradeable();
    }

    public interface IReadonlyCollection<T> : IEnumerable<T>, IDisposable
    {
        bool Contains(T item);

        int Count { get; }
    }

    public interface IWriteableCollection<T> : IReadonlyCollection<T>
    {
        void Add(T item);

        bool Remove(T item);

        void Clear();
    }

    public interface IUpgradeableCollection<T> : IReadonlyCollection<T>
    {
        IWriteableCollection<T> Upgrade();
    }
}
