/*
 * Adds items to an ObservableCollection one at a time, so each Add raises its own change
 * notification rather than a single notification for the batch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obmevia.Collections
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// 将指定集合的元素添加到 ObservableCollection[T] 的末尾。
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
