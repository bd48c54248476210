/*
 * Builds NodeTree forests in two ways. The generic builder places each element of a flat list
 * under the first element the predicate accepts as its parent, and repeats passes over the list
 * until a pass places nothing. The static overloads instead grow a tree downward from a root
 * value, asking delegates for each node's children and recursing. In the generic builder, the map
 * from list index to created node is the state shared across passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    /// <summary>
    /// 提供从集合构造树的方法的类。
    /// </summary>
    /// <typeparam name="T">树中节点的值类型。</typeparam>
    public class NodeTreeBuilder<T>
    {
        /// <summary>
        /// Called as (candidate child, candidate parent); an element is attached under the first
        /// list element for which this returns true.
        /// </summary>
        private readonly Func<T, T, bool> _isChildAndParent;
        private bool _built;
        private readonly List<T> _list;
        /// <summary>
        /// Maps a list index to the node created for that element. An index is in the map exactly
        /// when its element has been placed, which keeps equal values at different positions apart.
        /// </summary>
        private readonly Dictionary<int, NodeTree<T>> _map = new Dictionary<int, NodeTree<T>>();
        /// <summary>
        /// Root nodes, in the order they were placed.
        /// </summary>
        private readonly List<NodeTree<T>> _result = new List<NodeTree<T>>();

        /// <summary>
        /// Starts at -1 so the outer loop runs at least once. With an empty source, 0 &gt; -1
        /// enters the loop, one empty pass leaves the count at 0, and 0 == 0 passes the final
        /// check.
        /// </summary>
        private int _countOfLastTime = -1;

        public NodeTreeBuilder(IEnumerable<T> source, Func<T, T, bool> isChildAndParent)
        {
            _isChildAndParent = isChildAndParent;
            _list = source.AsList();
        }

        public IEnumerable<NodeTree<T>> Build()
        {
            if (!_built)
            {
                // Set before building, so every later call returns the same roots without running
                // the passes again.
                _built = true;

                // Repeats while the previous pass placed something. Example: for [A root, C under
                // B, B under A], pass 1 places A and B (C is skipped because B is not yet placed
                // when i = 1), pass 2 places C, and pass 3 places nothing, so the loop ends with 3
                // nodes.
                while (_map.Count > _countOfLastTime)
                {
                    _countOfLastTime = _map.Count;
                    for (int i = 0; i < _list.Count; i++)
                    {
                        if (!_map.ContainsKey(i))
                        {
                            var value = _list[i];
                            // Scans the whole list for every unplaced element, so one pass costs
                            // O(n²) predicate calls. An element whose first match is itself, or
                            // whose parents form a cycle, is never placed and ends in the
                            // exception below.
                            var parentIndex = _list.FindIndex(x => _isChildAndParent(value, x));
                            if (parentIndex < 0)
                            {
                                var newNode = new NodeTree<T>(value);
                                _result.Add(newNode);
                                _map.Add(i, newNode);
                            }
                            else if (_map.ContainsKey(parentIndex))
                            {
                                // The parent is already placed, so the element is attached under
                                // it; otherwise the element waits for a later pass.
                                var newNode = _map[parentIndex].Children.Add(value);
                                _map[i] = newNode;
                            }
                        }
                    }
                }

                // An element still unplaced after the last productive pass has no placed parent,
                // so this call throws instead of returning the roots.
                if (_map.Count != _list.Count)
                {
                    throw new ArgumentException("尚有未被加入树中的值。");
                }
            }

            return _result;
        }
    }

    /// <summary>
    /// 提供从集合构造树的方法的类（静态方法）。
    /// </summary>
    public static class NodeTreeBuilder
    {
        /// <summary>
        /// 从列表构建一棵树。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="source">构造树的原列表。</param>
        /// <param name="isChildAndParent">代表两个节点互为父子关系的表达式。</param>
        /// <returns>树的根节点组成的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Build<T>(IEnumerable<T> source,
            Func<T, T, bool> isChildAndParent)
        {
            // Each call uses a fresh builder, so the one-time Build state is never shared between
            // calls.
            return new NodeTreeBuilder<T>(source, isChildAndParent).Build();
        }


        /// <summary>
        /// 从查找子节点的方法代理构建一个树。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="value">根节点的值。</param>
        /// <param name="getChildren">查找子节点的方法代理。</param>
        /// <returns>建立的树。</returns>
        /// <remarks>
        /// 查找子节点的方法<paramref name="getChildren"/>须能接受树中任意节点的值为参数，并能
        /// 返回该值的所有直接子节点的值。返回的每一个值相互之间都不能相同，不能具有相同引用、
        /// 或依循<see cref="IEquatable{T}.Equals(T)"/>相等、或依循<see cref="object.Equals(object?)"/>相等、
        /// 或依循<see cref="IComparable{T}.CompareTo(T)"/>相同、或依循<see cref="IComparable.CompareTo(object?)"/>相同。
        /// 传入此方法的值同样具有这一要求。
        /// </remarks>
        public static NodeTree<T> Build<T>(T value, Func<T, IEnumerable<T>> getChildren)
        {
            var tree = new NodeTree<T>(value);
            tree.BuildDescendants(getChildren);
            return tree;
        }


        /// <inheritdoc cref="BuildDescendants{T}(NodeTree{T}, Func{T, int}, Func{T, int, T})"/>
        private static void BuildDescendants<T>(this NodeTree<T> node, Func<T, IEnumerable<T>> getChildren)
        {
            // Works depth-first: each child's full subtree is built before the next child is
            // created, using one stack frame per level of the tree.
            foreach (var child in getChildren(node.Value))
            {
                var newChild = new NodeTree<T>(child);
                node.Children.Add(newChild);
                newChild.BuildDescendants(getChildren);
            }
        }


        /// <summary>
        /// 从查找子节点的方法代理构建一个树。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="value">根节点的值。</param>
        /// <param name="getChildCount">查找子节点的个数的方法代理。</param>
        /// <param name="getChild">查找指定下标的子节点的的值的方法代理。</param>
        /// <returns>建立的树。</returns>
        /// <remarks>
        /// <para>
        /// 查找子节点的个数的方法<paramref name="getChildCount"/>须能接受树中任意节点的值为参
        /// 数，并能返回该值的直接子节点的个数。
        /// 查找指定下标的子节点的的值的方法<paramref name="getChild"/>须能接受该节点值和一个下标值为
        /// 参数，并能返回相应子节点的值。返回的每一个值相互之间都不能相同，不能具有相同引用、
        /// 或依循<see cref="IEquatable{T}.Equals(T)"/>相等、或依循<see cref="object.Equals(object?)"/>相等、
        /// 或依循<see cref="IComparable{T}.CompareTo(T)"/>相同、或依循<see cref="IComparable.CompareTo(object?)"/>相同。
        /// 传入此方法的值同样具有这一要求。
        /// </para>
        /// <para>
        /// 也即是说，指定直接子节点的个数及可根据指定的序号值查询到对应元素的方式来构建一棵树。
        /// </para>
        /// </remarks>
        public static NodeTree<T> Build<T>(T value, Func<T, int> getChildCount, Func<T, int, T> getChild)
        {
            var tree = new NodeTree<T>(value);
            tree.BuildDescendants(getChildCount, getChild);
            return tree;
        }


        /// <inheritdoc cref="BuildDescendants{T}(NodeTree{T}, Func{T, int}, Func{T, int, T})"/>
        private static void BuildDescendants<T>(this NodeTree<T> node, Func<T, int> getChildCount, Func<T, int, T> getChild)
        {
            // The count is read once per node, and getChild is then called with indexes 0 to count
            // - 1. A count of zero or less makes the node a leaf.
            int count = getChildCount(node.Value);
            for (int i = 0; i < count; i++)
            {
                var newChild = new NodeTree<T>(getChild(node.Value, i));
                node.Children.Add(newChild);
                newChild.BuildDescendants(getChildCount, getChild);
            }
        }
    }
}
