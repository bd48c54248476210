/*
 * Checks NodeTree building, navigation, cloning and sibling bookkeeping, then the byte, list, set
 * and dictionary helpers and the non-generic Hashmap and Collection. Sample builds r with children
 * a and b, where a has a1 (which holds a11) and a2. Sequences are read in pre-order.
 */
using System.Collections;
using Obmevia.Collections;
using Xunit;
using Extensions = Obmevia.Collections.CollectionExtensions;

namespace Tests;

public class FoundationCollectionsTests
{
    static string Values(IEnumerable<NodeTree<string>> nodes) => string.Join(",", nodes.Select(x => x.Value));

    static NodeTree<string> Sample() =>
        NodeTreeBuilder.Build("r", v => v switch { "r" => new[] { "a", "b" }, "a" => new[] { "a1", "a2" }, "a1" => new[] { "a11" }, _ => new string[0] });

    [Fact]
    public void NodeTreeBuiltFromParentRelation()
    {
        // Items whose parent id matches no item (parent 0 here) become roots in input order, so 1
        // and 5 come back.
        var items = new List<(int id, int parent)> { (4, 2), (2, 1), (3, 1), (1, 0), (5, 0) };
        var roots = NodeTreeBuilder.Build(items, (child, parent) => child.parent == parent.id).ToList();
        Assert.Equal(new[] { 1, 5 }, roots.Select(x => x.Value.id));
        var four = roots[0].Descendants().Single(x => x.Value.id == 4);
        // Ancestors run nearest first, and depth counts edges from the root, so 4 under 2 under 1
        // has depth 2.
        Assert.Equal(new[] { 2, 1 }, four.Ancestors().Select(x => x.Value.id));
        Assert.Equal(2, four.Depth);

        var cycle = new[] { (1, 2), (2, 1) };
        Assert.Throws<ArgumentException>(() => NodeTreeBuilder.Build(cycle, (c, p) => c.Item2 == p.Item1));
        // Delegates give the child count and each child value. 3 has two children, 3-1-0=2 and
        // 3-1-1=1; 2 has 1 and 0; values of 1 or less are leaves. Pre-order gives 3,2,1,0,1.
        var byIndex = NodeTreeBuilder.Build(3, v => v > 1 ? 2 : 0, (v, i) => v - 1 - i);
        Assert.Equal(new[] { 3, 2, 1, 0, 1 }, byIndex.SelfAndDescendants().Select(x => x.Value));
    }

    [Fact]
    public void NodeTreeNavigation()
    {
        var root = Sample();
        var a = root.Children[0];
        Assert.Equal("r,a,a1,a11,a2,b", Values(root.SelfAndDescendants()));
        // A depth limit of 2 stops below a1, so a11 is left out.
        Assert.Equal("a,a1,a2,b", Values(root.Descendants(2)));
        // The predicate filters the output but does not prune the walk: a fails the test, yet its
        // descendants a1 and a11 are still found.
        Assert.Equal("a1,a11", Values(root.Descendants(x => x.Value.StartsWith("a1"))));
        Assert.Equal("b", Values(a.Siblings()));
        // A limit of 1 stops after the parent a1, so neither a nor r appears.
        Assert.Equal("a11,a1", Values(a.Children[0].Children[0].SelfAndAncestors(1)));
        Assert.True(a.IsFirstChild() && !a.IsLastChild() && !a.IsOnlyChild());
        Assert.True(a.Children[0].Children[0].IsOnlyChild());
        Assert.False(root.IsFirstChild());
        // Results are concatenated and missing ones skipped: a gives b, a1 gives a2, and the root
        // has no next sibling.
        Assert.Equal("b,a2", Values(new[] { a, a.Children[0], root }.AllNext()));
        // AllParent keeps duplicates, whereas AllAncestors below gives a and r once each.
        Assert.Equal("a,a", Values(a.Children.AllParent()));
        Assert.Equal("a,a1,a2,b", Values(new[] { a, root.Children[1] }.AllSelfAndDescendants(1)));
        Assert.Equal("a,r", Values(a.Children.AllAncestors()));
        // Siblings that are themselves in the input are excluded, so a1 and a2 together yield
        // nothing.
        Assert.Equal("a2,a", Values(new[] { a.Children[0], root.Children[1] }.AllSiblings()));
        Assert.Equal("", Values(a.Children.AllSiblings()));
    }

    [Fact]
    public void NodeTreeCloneAndTransform()
    {
        var root = Sample();
        // Clone is deep: changing a value in the clone leaves the source alone, and the copied
        // children point back to the clone as parent.
        var clone = root.Clone();
        clone.Children[0].Value = "x";
        Assert.Equal("a", root.Children[0].Value);
        Assert.Same(clone, clone.Children[1].Parent);
        Assert.Equal(1, clone.Children[1].Index);
        // Transform keeps the shape and maps each value, so r,a,a1,a11,a2,b becomes their lengths
        // 1,1,2,3,2,1.
        var lengths = root.Transform(v => v.Length);
        Assert.Equal(new[] { 1, 1, 2, 3, 2, 1 }, lengths.SelfAndDescendants().Select(x => x.Value));
    }

    [Fact]
    public void NodeTreeCollectionKeepsSiblingIndexes()
    {
        var root = new NodeTree<string>("r");
        var a = root.Children.Add("a");
        var b = root.Children.Add("b");
        var c = root.Children.Add("c");
        // Removing through the children collection detaches the node (index -1, no parent) and
        // renumbers the rest, so b becomes first.
        root.Children.RemoveAt(0);
        Assert.Null(b.Previous());
        Assert.True(c.IsLastChild());
        Assert.Equal(-1, a.Index);
        Assert.Null(a.Parent);

        root.Children.Insert(0, a);
        Assert.Equal(new[] { 0, 1, 2 }, new[] { a.Index, b.Index, c.Index });
        Assert.Same(b, a.Next());

        // The comparer sorts in descending order, giving c,b,a. Indexes are reassigned to match,
        // and Next and IsLastChild follow them.
        root.Children.Sort((x, y) => string.CompareOrdinal(y.Value, x.Value));
        Assert.Equal(new[] { 2, 1, 0 }, new[] { a.Index, b.Index, c.Index });
        Assert.Same(b, c.Next());
        Assert.True(a.IsLastChild());

        Assert.True(root.Children.Remove(b));
        Assert.Same(a, c.Next());
        Assert.Throws<ArgumentOutOfRangeException>(() => root.Children.RemoveAt(2));
        root.Children.Clear();
        Assert.Empty(root.Children);
    }

    [Fact]
    public void ByteHelpers()
    {
        var bytes = new byte[] { 0x0A, 0xFF, 0x00, 0x7c };
        Assert.Equal("0AFF007C", bytes.ToHexString());
        // Output is upper-case hex, parsing accepts either case, and an odd-length string throws.
        Assert.Equal(bytes, BytesExtensions.FromHexString("0aff007C"));
        Assert.Null(((byte[])null).ToHexString());
        Assert.Throws<ArgumentException>(() => BytesExtensions.FromHexString("abc"));
        Assert.Equal(new byte[] { 1, 2, 3 }, new byte[] { 1 }.Concat(new byte[] { 2, 3 }));
        Assert.Throws<ArgumentNullException>(() => BytesExtensions.Concat(null, new byte[0]));
        Assert.True(new byte[] { 1, 2 }.ContainsSameData(new byte[] { 1, 2 }));
        Assert.True(BytesExtensions.ContainsSameData(null, null));
        Assert.False(new byte[] { 1, 2 }.ContainsSameData(new byte[] { 1, 3 }));
        Assert.False(new byte[] { 1 }.ContainsSameData(null));
        Assert.True(bytes.StartsWith(new byte[] { 0x0A, 0xFF }));
        Assert.False(bytes.StartsWith(new byte[] { 0xFF }));
        // StartsWithReversed reads the given prefix backwards, so FF,0A matches the leading 0A,FF.
        Assert.True(bytes.StartsWithReversed(new byte[] { 0xFF, 0x0A }));
        Assert.False(new byte[] { 1 }.StartsWith(new byte[] { 1, 2 }));
    }

    [Fact]
    public void CollectionAndJoinHelpers()
    {
        ICollection<int> list = new List<int> { 5, 6 };
        Assert.Equal(0, list.FindIndex(x => x == 5));
        Assert.Equal(1, list.FindIndex(x => x > 5));
        Assert.Equal(-1, list.FindIndex(x => x > 9));
        list.AddRange(new[] { 7 });
        Assert.Equal(new[] { 5, 6, 7 }, list);
        Assert.True(Extensions.IsNullOrEmpty<int>(null) && new List<int>().IsNullOrEmpty() && list.NotNullNorEmpty());
        // The set's AddRange returns how many items were new: only 2 is, so it returns 1.
        Assert.Equal(1, new HashSet<int> { 1 }.AddRange(new[] { 1, 2, 2 }));
        Assert.Equal("a,,2", new object[] { "a", null, 2 }.JoinAsString(','));
        Assert.Equal("a - b", new[] { "a", "b" }.JoinAsString(" - "));
        Assert.Equal("", new string[0].JoinAsString(","));
        Assert.Equal("ab1", new object[] { "a", "b", 1 }.ConcatAsString());
        // The prototype only fixes the anonymous element type and is not added, so the first
        // element is the one added afterwards.
        var typed = Lists.CreateByPrototype(new { X = 1 });
        typed.Add(new { X = 2 });
        Assert.Equal(2, typed[0].X);
    }

    [Fact]
    public void DictionaryHelpers()
    {
        IDictionary<string, int> dict = new Dictionary<string, int> { ["a"] = 1 };
        Assert.Equal(1, dict.GetValueOrDefault("a", 9));
        Assert.Equal(9, dict.GetValueOrDefault("b", 9));
        Assert.Equal("1!", dict.GetValueOrDefault("a", v => v + "!", "none"));
        Assert.Equal("none", dict.GetValueOrDefault("z", v => v + "!", "none"));
        var calls = 0;
        // The factory runs only for a missing key. The first call computes 1 + 2 - 1 = 2 and
        // stores it; the second returns the stored 2 without calling, so calls stays 1.
        Assert.Equal(2, dict.GetValueOrAdd("bb", k => ++calls + k.Length - 1));
        Assert.Equal(2, dict.GetValueOrAdd("bb", k => ++calls));
        Assert.Equal(1, calls);
        // Merging overwrites existing keys (a becomes 5) and adds new ones. HasSameContents
        // ignores order but compares values.
        dict.MergeWith(new Dictionary<string, int> { ["a"] = 5, ["c"] = 3 });
        Assert.True(dict.HasSameContents(new Dictionary<string, int> { ["c"] = 3, ["bb"] = 2, ["a"] = 5 }));
        Assert.False(dict.HasSameContents(new Dictionary<string, int> { ["c"] = 3, ["bb"] = 2, ["a"] = 1 }));
        Assert.Throws<ArgumentNullException>(() => dict.HasSameContents(null));

        // Keys keep source order, and the int indexer reads by position, so ordered[1] is the
        // length of a.
        var ordered = new[] { "zz", "a", "mmm" }.ToOrderedDictionary(x => x, x => x.Length);
        Assert.Equal(new[] { "zz", "a", "mmm" }, ordered.Keys);
        Assert.Equal((1, 3), (ordered[1], ordered["mmm"]));
        Assert.Equal(new KeyValuePair<string, int>("zz", 2), ordered.ToArray()[0]);
        Assert.Throws<ArgumentException>(() => new[] { "a", "a" }.ToOrderedDictionary(x => x, x => 0));
    }

    [Fact]
    public void NonGenericHashmapAndCollection()
    {
        // Hashmap enumerates in insertion order and returns null for a missing key. It rejects a
        // null key and a duplicate Add.
        var map = new Hashmap { { "a", 1 }, { 2, "b" } };
        var seen = new List<object>();
        foreach (DictionaryEntry e in map)
            seen.Add(e.Key + "=" + e.Value);
        Assert.Equal(new object[] { "a=1", "2=b" }, seen);
        var it = map.GetEnumerator();
        Assert.True(it.MoveNext());
        Assert.Equal(("a", 1), (it.Key, it.Value));
        map["a"] = 3;
        map.Remove(2);
        Assert.True(map.Contains("a") && !map.Contains(2));
        Assert.Equal(new object[] { "a" }, map.Keys.Cast<object>());
        Assert.Throws<ArgumentException>(() => map.Add("a", 0));
        Assert.Null(map["missing"]);
        Assert.Throws<ArgumentNullException>(() => map[null]);

        var collection = new Collection { 1, "x" };
        var array = new object[3];
        collection.CopyTo(array, 1);
        Assert.Equal(new object[] { null, 1, "x" }, array);
        Assert.Equal(new object[] { 1, "x" }, collection.Cast<object>());
        Assert.Equal(2, collection.Count);
    }
}
