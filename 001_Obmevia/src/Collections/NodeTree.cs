/*
 * A generic ordered tree: each node holds a value, its own child collection, a link to its parent
 * and its position among its siblings. Parent and Index can only be set through internal members,
 * and Depth and the sibling navigation read them. Clone and both Transform overloads build new
 * trees by recursing through the children.
 */
using System.Linq;

namespace Obmevia.Collections
{
    public class NodeTree<T>
    {
        public NodeTree()
        {
            _children = new NodeTreeCollection<T>(this);
        }

        public NodeTree(T value)
        {
            Value = value;
            _children = new NodeTreeCollection<T>(this);
        }

        public T Value { get; set; }
        public int Index { get; internal set; }

        /// <summary>
        /// Counts ancestors recursively, so a root is 0 and a grandchild is 2.
        /// </summary>
        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        public NodeTreeCollection<T> Children => _children;

        private readonly NodeTreeCollection<T> _children;

        public NodeTree<T> Parent => _parent;

        private NodeTree<T> _parent;

        internal void SetParent(NodeTree<T> value)
        {
            _parent = value;
        }

        public NodeTree<T> Previous()
        {
            if (Parent == null)
            {
                return null;
            }

            if (Index != 0)
            {
                // Index 0 marks the first child, which has no previous sibling.
                return Parent.Children[Index - 1];
            }

            return null;
        }

        public NodeTree<T> Next()
        {
            if (Parent == null)
            {
                return null;
            }

            if (Index < Parent.Children.Count - 1)
            {
                return Parent.Children[Index + 1];
            }

            return null;
        }

        public override string ToString()
        {
            // Indents by one space per level of depth before the value.
            return new string(' ', Depth) + Value;
        }

        public NodeTree<T> Clone()
        {
            var ret = new NodeTree<T>(Value);
            // Only the node structure is copied; Value is passed on as it is, so values of
            // reference types are shared with the original tree.
            ret.Children.AddRange(Children.Clone());
            return ret;
        }
        
        public NodeTree<TDestValue> Transform<TDestValue>(System.Func<T, TDestValue> transform)
        {
            var dest = new NodeTree<TDestValue>(transform(Value));
            dest.Children.AddRange(Children.Select(x => x.Transform(transform)));
            return dest;
        }

        public NodeTree<TDestValue> Transform<TDestValue>(System.Func<NodeTree<T>, NodeTree<TDestValue>> transform)
        {
            // The callback builds each destination node, and the transformed children are then
            // appended after any children the callback already added.
            var dest = transform(this);
            dest.Children.AddRange(Children.Select(x => x.Transform(transform)));
            return dest;
        }
    }
}
