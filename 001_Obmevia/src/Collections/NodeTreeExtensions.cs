using System;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Collections
{
    /// <summary>
    /// 提供节点扩展的一系列方法。
    /// </summary>
    public static class NodeTreeExtensions
    {
        /// <summary>
        /// 指示当前节点是否是其父节点的唯一子节点。
        /// </summary>
        /// <param name="node">要判断的节点。</param>
        /// <returns>是则返回 <c>true</c>，否则返回 <c>false</c>。本节点为根节点时也返回 <c>false</c>。</returns>
        public static bool IsOnlyChild<T>(this NodeTree<T> node)
        {
            if (node.Parent == null)
            {
                return false;
            }

            return node.Parent.Children.Count == 1;
        }


        /// <summary>
        /// 指示当前节点是否是其父节点的第一个子节点。
        /// </summary>
        /// <param name="node">要判断的节点。</param>
        /// <returns>是则返回 <c>true</c>，否则返回 <c>false</c>。本节点为根节点时也返回 <c>false</c>。</returns>
        public static bool IsFirstChild<T>(this NodeTree<T> node)
        {
            if (node.Parent == null)
            {
                return false;
            }

            return node.Index == 0;
        }


        /// <summary>
        /// 指示当前节点是否是其父节点的最后一个子节点。
        /// </summary>
        /// <param name="node">要判断的节点。</param>
        /// <returns>是则返回 <c>true</c>，否则返回 <c>false</c>。本节点为根节点时也返回 <c>false</c>。</returns>
        public static bool IsLastChild<T>(this NodeTree<T> node)
        {
            if (node.Parent == null)
            {
                return false;
            }

            return node.Index == node.Parent.Children.Count - 1;
        }


        /// <summary>
        /// 获得当前节点的直接子节点列表。
        /// </summary>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Children<T>(this NodeTree<T> node)
        {
            return node.Children;
        }


        /// <summary>
        /// 获得当前节点的直接子节点列表，并符合指定的条件。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Children<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.Children.Where(predicate);
        }


        /// <summary>
        /// 获得当前节点的兄弟节点（除了本节点）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Siblings<T>(this NodeTree<T> node)
        {
            if (node.Parent == null)
            {
                return Enumerable.Empty<NodeTree<T>>();
            }

            return node.Parent.Children.Where(x => x != node);
        }


        /// <summary>
        /// 获得当前节点的兄弟节点（除了本节点），并符合指定的条件。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Siblings<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.Siblings().Where(predicate);
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的所有子节点
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndDescendants<T>(this NodeTree<T> node)
        {
            yield return node;
            foreach (var descendant in node.Descendants())
            {
                yield return descendant;
            }
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的所有子节点，并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点仍然会被继续判断。
        /// 如果要在不符合条件时不继续判断，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndDescendants<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.SelfAndDescendants().Where(predicate);
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的所有子节点（只遍历指定的层数）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndDescendants<T>(this NodeTree<T> node, int depth)
        {
            yield return node;
            foreach (var descendant in node.Descendants(depth))
            {
                yield return descendant;
            }
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的所有子节点，并符合指定的条件（只遍历指定的层数）。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点数据深度仍然会被累计。
        /// 如果要在不符合条件时节点数据深度不累加，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndDescendants<T>(this NodeTree<T> node,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return node.SelfAndDescendants(depth).Where(predicate);
        }


        /// <summary>
        /// 获得当前节点的所有直接和间接的子节点。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Descendants<T>(this NodeTree<T> node)
        {
            return node.Children.SelectMany(x => x.SelfAndDescendants());
        }


        /// <summary>
        /// 获得当前节点的所有直接和间接的子节点，并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点仍然会被继续判断。
        /// 如果要在不符合条件时不继续判断，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Descendants<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.Descendants().Where(predicate);
        }


        /// <summary>
        /// 获得当前节点的所有直接和间接的子节点（只遍历指定的层数）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Descendants<T>(this NodeTree<T> node, int depth)
        {
            return Descendants(node.Children, depth);
        }


        /// <summary>
        /// 获得当前节点的所有直接和间接的子节点，并符合指定的条件（只遍历指定的层数）。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点数据深度仍然会被累计。
        /// 如果要在不符合条件时节点数据深度不累加，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Descendants<T>(this NodeTree<T> node,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return node.Descendants(depth).Where(predicate);
        }


        private static IEnumerable<NodeTree<T>> Descendants<T>(IEnumerable<NodeTree<T>> nodes, int depth)
        {
            if (depth <= 0)
            {
                yield break;
            }

            int newDepth = depth - 1;

            foreach (var node in nodes)
            {
                yield return node;

                if (newDepth <= 0)
                {
                    continue;
                }

                foreach (var child in Descendants(node.Children, newDepth))
                {
                    yield return child;
                }
            }
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的全部祖先节点（即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndAncestors<T>(this NodeTree<T> node)
        {
            yield return node;
            foreach (var ancestor in node.Ancestors())
            {
                yield return ancestor;
            }
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的全部祖先节点，并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndAncestors<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.SelfAndAncestors().Where(predicate);
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的全部祖先节点（向上递归直到指定的层数），
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndAncestors<T>(this NodeTree<T> node, int depth)
        {
            yield return node;
            foreach (var ancestor in node.Ancestors(depth))
            {
                yield return ancestor;
            }
        }


        /// <summary>
        /// 获得当前节点以及它直接和间接的全部祖先节点（向上递归直到指定的层数），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> SelfAndAncestors<T>(this NodeTree<T> node,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return node.SelfAndAncestors(depth).Where(predicate);
        }


        /// <summary>
        /// 获得当前节点的全部祖先节点（即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Ancestors<T>(this NodeTree<T> node)
        {
            var current = node.Parent;
            while (current != null)
            {
                yield return current;
                current = current.Parent;
            }
        }


        /// <summary>
        /// 获得当前节点的全部祖先节点，并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Ancestors<T>(this NodeTree<T> node,
            Func<NodeTree<T>, bool> predicate)
        {
            return node.Ancestors().Where(predicate);
        }


        /// <summary>
        /// 获得当前节点的全部祖先节点（向上递归直到指定的层数）。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>当前节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> Ancestors<T>(this NodeTree<T> node, int depth)
        {
            var current = node.Parent;
            while (current != null && depth-- > 0)
            {
                yield return current;
                current = current.Parent;
            }
        }


        /// <summary>
        /// 获得当前节点的全部祖先节点（向上递归直到指定的层数），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="node">节点。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>当前节点的一个满足指定条件的集合。</returns>
        public static IEnumerable<NodeTree<T>> Ancestors<T>(this NodeTree<T> node,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return node.Ancestors(depth).Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的父节点的当前。如果没有，则不对应元素。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <returns>输入节点的父节点的一个集合（即不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllParent<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.Select(x => x.Parent).Where(x => x != null);
        }


        /// <summary>
        /// 获得输入的全部节点的父节点的当前，并符合指定的条件。如果没有，则不对应元素。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点的父节点的一个满足指定条件的集合（即不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllParent<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllParent().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的下一个相邻兄弟节点（即同一父节点下的序号加一的节点）。
        /// 如果没有，则不对应元素（即，如果输入的n个节点均为其父节点的最后一个子节点，则输出为空集合）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <returns>下一个相邻兄弟节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllNext<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.Select(x => x.Next()).Where(x => x != null);
        }


        /// <summary>
        /// 获得输入的全部节点的下一个相邻兄弟节点（即同一父节点下的序号加一的节点）并符合指定条件。
        /// 如果没有，则不对应元素（即，如果输入的n个节点均为其父节点的最后一个子节点，则输出为空集合）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>下一个相邻兄弟节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllNext<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllNext().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的上一个相邻兄弟节点（即同一父节点下的序号减一的节点）。
        /// 如果没有，则不对应元素（即，如果输入的n个节点均为其父节点的第一个子节点，则输出为空集合）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <returns>上一个相邻兄弟节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllPrevious<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.Select(x => x.Previous()).Where(x => x != null);
        }


        /// <summary>
        /// 获得输入的全部节点的上一个相邻兄弟节点（即同一父节点下的序号减一的节点）并符合指定条件。
        /// 如果没有，则不对应元素（即，如果输入的n个节点均为其父节点的第一个子节点，则输出为空集合）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>上一个相邻兄弟节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllPrevious<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllPrevious().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的直接子节点列表。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <returns>输入节点的直接子节点的集合。</returns>
        public static IEnumerable<NodeTree<T>> AllChildren<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.SelectMany(x => x.Children);
        }


        /// <summary>
        /// 获得输入的全部节点的直接子节点列表并符合指定条件。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点的直接子节点的集合。</returns>
        public static IEnumerable<NodeTree<T>> AllChildren<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllChildren().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的兄弟节点（即同一父节点的子节点）列表（除了输入的这些节点）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <returns>兄弟节点的集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSiblings<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.SelectMany(x => x.Siblings()).Except(nodes);
        }


        /// <summary>
        /// 获得输入的全部节点的兄弟节点（即同一父节点的子节点）列表（除了输入的这些节点）
        /// 并符合指定条件。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>兄弟节点的集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSiblings<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllSiblings().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的的所有子节点）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndDescendants<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.SelectMany(x => x.SelfAndDescendants());
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的的所有子节点），并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点仍然会被继续判断。
        /// 如果要在不符合条件时不继续判断，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndDescendants<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllSelfAndDescendants().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的的所有子节点，只遍历指定的层数）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndDescendants<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth)
        {
            return nodes.SelectMany(x => x.SelfAndDescendants(depth));
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的的所有子节点，只遍历指定的层数），并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点数据深度仍然会被累计。
        /// 如果要在不符合条件时节点数据深度不累加，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndDescendants<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllSelfAndDescendants(depth).Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的所有直接和间接的子节点。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <returns>输入节点的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllDescendants<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.AllChildren().SelectMany(x => x.SelfAndDescendants());
        }


        /// <summary>
        /// 获得输入的全部节点的所有直接和间接的子节点，并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点仍然会被继续判断。
        /// 如果要在不符合条件时不继续判断，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllDescendants<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllDescendants().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点的所有直接和间接的子节点（只遍历指定的层数）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>输入节点的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllDescendants<T>(this IEnumerable<NodeTree<T>> nodes, int depth)
        {
            return nodes.SelectMany(x => x.Descendants(depth));
        }


        /// <summary>
        /// 获得输入的全部节点的所有直接和间接的子节点（只遍历指定的层数），并符合指定的条件。
        /// </summary>
        /// <remarks>
        /// 当一个节点不符合条件时，其子节点数据深度仍然会被累计。
        /// 如果要在不符合条件时节点数据深度不累加，请使用其它重载。
        /// </remarks>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点的所有子节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllDescendants<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllDescendants(depth).Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点）。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndAncestors<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.SelectMany(x => x.SelfAndAncestors()).Distinct();
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllSelfAndAncestors().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点，向上递归直到指定的层数）。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth)
        {
            return nodes.SelectMany(x => x.SelfAndAncestors(depth)).Distinct();
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的<paramref name="depth"/>层祖先节点），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合。</returns>
        public static IEnumerable<NodeTree<T>> AllSelfAndAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllSelfAndAncestors(depth).Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点）。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合（不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllAncestors<T>(this IEnumerable<NodeTree<T>> nodes)
        {
            return nodes.SelectMany(x => x.Ancestors()).Distinct();
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合（不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllAncestors().Where(predicate);
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的全部祖先节点，向上递归直到指定的层数）。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合（不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth)
        {
            return nodes.SelectMany(x => x.Ancestors(depth)).Distinct();
        }


        /// <summary>
        /// 获得输入的全部节点（以及它们各自直接和间接的<paramref name="depth"/>层祖先节点），并符合指定的条件。
        /// （即，父节点以及父节点向上递归一直到树的顶）。
        /// </summary>
        /// <typeparam name="T">树中节点的值类型。</typeparam>
        /// <param name="nodes">输入节点集合。</param>
        /// <param name="depth">最大递归深度。大于零（即至少一层）。</param>
        /// <param name="predicate">用于测试每个元素是否满足条件的函数。</param>
        /// <returns>输入节点以及它们各自直接和间接的的所有祖先节点节点的一个集合（不包括输入节点）。</returns>
        public static IEnumerable<NodeTree<T>> AllAncestors<T>(this IEnumerable<NodeTree<T>> nodes,
            int depth, Func<NodeTree<T>, bool> predicate)
        {
            return nodes.AllAncestors(depth).Where(predicate);
        }
    }
}
