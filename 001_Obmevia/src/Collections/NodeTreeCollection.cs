/*
 * Holds a node's ordered children and keeps each child's parent link and Index in step with its
 * position. Add, AddRange, Remove and Clear all go through Insert and RemoveAt, so those two hold
 * the bookkeeping, while the indexer setter and Sort update indexes themselves. A collection made
 * with the public constructor has no parent, so nodes placed in it get a null parent and Index -1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    /// <summary>
    /// 表示<see cref="NodeTree{T}"/>子节点的集合。
    /// </summary>
    /// <typeparam name="T">树中节点的值类型。</typeparam>
    public class NodeTreeCollection<T> : IList<NodeTree<T>>
    {
        // 父节点
        private readonly NodeTree<T>? _parent;
        // 真正的集合
        private readonly List<NodeTree<T>> _list = new List<NodeTree<T>>();


        /// <summary>
        /// 初始化<see cref="NodeTreeCollection{T}"/>的新实例。
        /// </summary>
        public NodeTreeCollection()
        {
        }


        /// <summary>
        /// 初始化<see cref="NodeTreeCollection{T}"/>的新实例。
        /// </summary>
        /// <param name="parent">父节点。</param>
        internal NodeTreeCollection(NodeTree<T> parent)
        {
            // Only this constructor sets a parent, and only then are children's indexes kept equal
            // to their positions.
            _parent = parent;
        }


        /// <summary>
        /// 返回循环访问集合的枚举数。
        /// </summary>
        public IEnumerator<NodeTree<T>> GetEnumerator()
        {
            return _list.GetEnumerator();
        }


        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// 将指定值添加到集合的末尾。
        /// </summary>
        /// <param name="value">要添加的值。</param>
        /// <returns>新加入的节点。</returns>
        public NodeTree<T> Add(T value)
        {
            // Wraps the value in a new node and returns it, so callers can keep building under it.
            var node = new NodeTree<T>(value);
            Add(node);
            return node;
        }


        /// <summary>
        /// 将对象添加到集合的末尾。
        /// </summary>
        /// <param name="item">要添加的对象。</param>
        public void Add(NodeTree<T> item)
        {
            // Appending goes through Insert, so the parent link and Index are set in one place.
            Insert(_list.Count, item);
        }


        /// <summary>
        /// 将指定值集合添加到集合的末尾。
        /// </summary>
        /// <param name="nodes">要添加的值的集合。</param>
        public void AddRange(IEnumerable<NodeTree<T>> nodes)
        {
            foreach (var node in nodes)
            {
                Add(node);
            }
        }


        /// <summary>
        /// 从集合中移除所有元素。
        /// </summary>
        public void Clear()
        {
            // Removes from the end, so each RemoveAt leaves no later children to renumber.
            // Removing from the front would renumber all the remaining children on every step.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                RemoveAt(i);
            }
        }


        /// <summary>
        /// 确定集合是否包含特定值。
        /// </summary>
        /// <param name="item">要在集合中定位的对象。</param>
        /// <returns>如果<paramref name="item"/> 存在于集合中，则为true；否则为 <see langword="false"/>。</returns>
        public bool Contains(NodeTree<T> item)
        {
            return _list.Contains(item);
        }


        /// <summary>
        /// 从特定的数组索引开始，将元素复制到数组中。
        /// </summary>
        /// <param name="array">目标数组。</param>
        /// <param name="arrayIndex">复制开始位置的索引。</param>
        public void CopyTo(NodeTree<T>[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }


        /// <summary>
        /// 从集合中移除特定对象的第一个匹配项。
        /// </summary>
        /// <param name="item">要移除的对象。</param>
        /// <returns>true（如果从集合中成功移除<paramref name="item"/>）；否则，为false。</returns>
        public bool Remove(NodeTree<T> item)
        {
            // Matches through List.IndexOf, so only the first occurrence is removed.
            int index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }


        /// <summary>
        /// 获取包含在集合中的元素数。
        /// </summary>
        public int Count => _list.Count;


        /// <summary>
        /// 获得一个值，标识集合是否为只读的
        /// </summary>
        public bool IsReadOnly => false;


        /// <summary>
        /// 确定集合中特定值的索引。
        /// </summary>
        /// <param name="item">要在集合中定位的对象。</param>
        /// <returns>如果在列表中找到<paramref name="item"/>，则该节点在集合中的位置；否则为 -1。</returns>
        public int IndexOf(NodeTree<T> item)
        {
            return _list.IndexOf(item);
        }


        /// <summary>
        /// 将一项插入到指定索引处的集合中。
        /// </summary>
        /// <param name="index">应在其中插入 <paramref name="item"/>的从零开始的索引。</param>
        /// <param name="item">要插入的对象。</param>
        public void Insert(int index, NodeTree<T> item)
        {
            _list.Insert(index, item);
            if (_parent != null)
            {
                item.SetParent(_parent);
                // Renumbers from the insertion point onward: inserting at 1 into [a, b] gives the
                // new node Index 1 and b Index 2.
                SetIndexes(index);
            }
            else
            {
                // Nodes in a parentless collection carry no parent and Index -1.
                item.SetParent(null);
                item.Index = -1;
            }
        }


        /// <summary>
        /// 移除指定索引处的集合中的项。
        /// </summary>
        /// <param name="index">要从集合中移除的数据的从零开始的索引。</param>
        public void RemoveAt(int index)
        {
            // Checked before the item is read, so an out-of-range index throws without changing
            // the list.
            if (index < 0 || index >= _list.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            var item = _list[index];

            _list.RemoveAt(index);

            // The removed node is detached before its former siblings are renumbered from the gap.
            // Removing index 1 from [a, b, c] gives b Index -1 and c Index 1.
            item.SetParent(null);
            item.Index = -1;
            SetIndexes(index);
        }


        /// <summary>
        /// 从指定位置起重新设置子节点的索引。
        /// </summary>
        private void SetIndexes(int from)
        {
            // A parentless collection keeps every Index at -1, so there is nothing to renumber.
            if (_parent == null)
            {
                return;
            }

            for (var i = from; i < _list.Count; i++)
            {
                _list[i].Index = i;
            }
        }


        /// <summary>
        /// 获取或设置指定索引处的项。 
        /// </summary>
        /// <param name="index">要获得或设置的项的从零开始的索引。</param>
        /// <returns>指定索引处的项。</returns>
        public NodeTree<T> this[int index]
        {
            get => _list[index];

            set
            {
                var old = _list[index];

                // Replacement leaves every other position unchanged, so only the old and new node
                // are updated and no renumbering runs.
                _list[index] = value;

                old.SetParent(null);
                old.Index = -1;

                if (_parent != null)
                {
                    value.SetParent(_parent);
                    value.Index = index;
                }
                else
                {
                    value.SetParent(null);
                    value.Index = -1;
                }
            }
        }


        /// <summary>
        /// 返回表示当前对象的字符串。
        /// </summary>
        /// <returns>描述集合的字符串。</returns>
        public override string? ToString()
        {
            return _list.ToString();
        }


        /// <summary>
        /// 使用指定的比较器对集合中的元素进行排序。
        /// </summary>
        /// <param name="comparison">比较元素时使用的委托。</param>
        /// <exception cref="ArgumentNullException"><paramref name="comparison"/> 为null。 </exception>
        /// <exception cref="InvalidOperationException">调用比较器时出错。例如，<paramref name="comparison"/> 无法比较<typeparamref name="T"/>的两个成员。</exception>
        public void Sort(Comparison<NodeTree<T>> comparison)
        {
            // Sorting may move any child, so all indexes are rewritten starting from 0.
            _list.Sort(comparison);
            SetIndexes(0);
        }


        internal NodeTreeCollection<T> Clone()
        {
            // The copy is built without a parent, so the cloned nodes get a null parent and Index
            // -1.
            var result = new NodeTreeCollection<T>();
            // Each child is copied through its own Clone, and the copies keep the same order.
            result.AddRange(this.Select(node => node.Clone()));
            return result;
        }
    }
}
