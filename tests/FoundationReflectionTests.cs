/*
 * Checks the reflection helpers that copy state between objects and that turn members into
 * delegates taking object arguments. Base and Derived share a private field name and also have a
 * readonly field, a static field and an overridden property, so the copier facts can show which of
 * these are copied. Sample offers constructors, instance and static methods, fields and
 * properties, including write-only and read-only ones, for the delegate facts.
 */
using Obmevia.Reflection;
using Xunit;

namespace Tests;

public class FoundationReflectionTests
{
    class Base
    {
        private int _hidden;
        protected readonly string Label;
        public Base(int hidden = 0, string label = null) { _hidden = hidden; Label = label; }
        public int Hidden => _hidden;
        public string LabelText => Label;
        public virtual int Size { get; set; }
    }

    class Derived : Base
    {
        public static int Shared;
        /// <summary>
        /// Same name as the private field in Base; the two are separate fields, and a copier must
        /// carry both.
        /// </summary>
        private int _hidden;
        public int Own { get; set; }
        public Derived(int baseHidden = 0, int hidden = 0, string label = null) : base(baseHidden, label) { _hidden = hidden; }
        public int DerivedHidden => _hidden;
        public override int Size { get; set; }
        public string Name { get; set; }
        public string ReadOnly => "r";
    }

    [Fact]
    public void FieldCopierCopiesPrivateInheritedAndReadOnlyFields()
    {
        var source = new Derived(1, 2, "x") { Own = 3, Size = 4 };
        var dest = new Derived();
        // The static field is set before copying to show that Copy leaves static state alone.
        Derived.Shared = 9;
        FieldCopier.Copy(source, dest);
        // Private fields of both classes, the readonly Label and the auto-property backing fields
        // all reach the destination.
        Assert.Equal((1, 2, "x", 3, 4), (dest.Hidden, dest.DerivedHidden, dest.LabelText, dest.Own, dest.Size));
        Assert.Equal(9, Derived.Shared);

        var asBase = new Derived();
        // Copying as Base limits the copy to fields declared on Base, so Derived's own fields keep
        // their defaults.
        FieldCopier.Copy<Base>(source, asBase);
        Assert.Equal((1, "x", 0, 0), (asBase.Hidden, asBase.LabelText, asBase.DerivedHidden, asBase.Own));
        // Objects that are not of the given type raise InvalidCastException.
        Assert.Throws<InvalidCastException>(() => FieldCopier.Copy(new object(), new object(), typeof(Derived)));
    }

    [Fact]
    public void PropertyCopierCopiesReadWriteProperties()
    {
        var source = new Derived { Own = 1, Size = 2, Name = "n" };
        var all = new Derived();
        // Only properties with both a getter and a setter are copied; ReadOnly is skipped.
        PropertyCopier.Create(typeof(Derived)).Copy(source, all);
        Assert.Equal((1, 2, "n"), (all.Own, all.Size, all.Name));

        var partial = new Derived();
        // CreatePartial limits the copy to the named properties, so Size stays 0; CreateExclude
        // below copies all but the named ones.
        PropertyCopier.CreatePartial(typeof(Derived), "Name", "Own").Copy(source, partial);
        Assert.Equal((1, 0, "n"), (partial.Own, partial.Size, partial.Name));

        var excluded = new Derived();
        PropertyCopier.CreateExclude(typeof(Derived), "Name").Copy(source, excluded);
        Assert.Equal((1, 2, null), (excluded.Own, excluded.Size, excluded.Name));

        // Name order does not matter: copiers built from the same names compare equal.
        Assert.Equal(PropertyCopier.CreatePartial(typeof(Derived), "B", "A"), PropertyCopier.CreatePartial(typeof(Derived), "A", "B"));
        Assert.Throws<InvalidCastException>(() => PropertyCopier.Create(typeof(Derived)).Copy(new Base(), new Base()));
    }

    class Sample
    {
        public int Field;
        public static string StaticField = "s";
        public static int Shared { get; set; }
        public int Value { get; set; }
        public int WriteOnly { set { } }
        public Sample() { }
        public Sample(int field, string text) { Field = field + text.Length; }
        public int Add(int a, int b) => Field + a + b;
        public static string Twice(string s) => s + s;
        public void Set(int v) => Field = v;
    }

    [Fact]
    public void CompiledPropertyDelegates()
    {
        var sample = new Sample { Value = 5 };
        var value = typeof(Sample).GetProperty("Value");
        Assert.Equal(5, MemberDelegator.PropertyGetter(value)(sample));
        MemberDelegator.PropertySetter(value)(sample, 8);
        Assert.Equal(8, sample.Value);
        // Static properties take null as the target.
        MemberDelegator.PropertySetter(typeof(Sample).GetProperty("Shared"))(null, 3);
        Assert.Equal(3, MemberDelegator.PropertyGetter(typeof(Sample).GetProperty("Shared"))(null));
        // A property that lacks the needed accessor yields null instead of a delegate.
        Assert.Null(MemberDelegator.PropertyGetter(typeof(Sample).GetProperty("WriteOnly")));
        Assert.Null(MemberDelegator.PropertySetter(typeof(Derived).GetProperty("ReadOnly")));
    }

    [Fact]
    public void CompiledMemberDelegates()
    {
        // For a constructor the first argument is ignored and the rest are the constructor's
        // arguments: 1 plus the length 3 of abc gives Field 4.
        var created = (Sample)MemberDelegator.CreateFunc(typeof(Sample).GetConstructor(new[] { typeof(int), typeof(string) }))(null, 1, "abc");
        Assert.Equal(4, created.Field);
        // Instance methods take the target first, then the arguments: 4 + 2 + 3 = 9.
        Assert.Equal(9, MemberDelegator.CreateFunc(typeof(Sample).GetMethod("Add"))(created, 2, 3));
        Assert.Equal("xx", MemberDelegator.CreateFunc(typeof(Sample).GetMethod("Twice"))(null, "x"));
        typeof(Sample).GetMethod("Set").CreateAction()(created, 7);
        Assert.Equal(7, MemberDelegator.CreateFunc(typeof(Sample).GetField("Field"))(created));
        // A field setter takes the value as the first extra argument and ignores any further ones.
        MemberDelegator.CreateAction(typeof(Sample).GetField("Field"))(created, 11, "ignored");
        Assert.Equal(11, created.Field);
        Assert.Equal("s", MemberDelegator.CreateFunc(typeof(Sample).GetField("StaticField"))(null));
        // Arguments are read by position, so passing fewer than the method needs throws
        // IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => MemberDelegator.CreateFunc(typeof(Sample).GetMethod("Add"))(created, 1));
    }
}
