/*
 * Checks the common helpers against small fixed enums and values: enum traits, flags and validity,
 * CombinedValue, base-N integer text, greatest common divisor, build-time versions, random digits,
 * exception text, expando conversion, comparison and emptiness helpers, identifier styles, and
 * attribute titles. FoundationPerm is a byte flags enum with a composite ReadWrite and an untitled
 * Exec. FoundationColor names its default through DefaultValue, and FoundationSize gives two names
 * the same value.
 */
using System.ComponentModel;
using Obmevia.Annotations;
using Obmevia.Coding;
using Obmevia.Common;
using Xunit;
using Desc = Obmevia.Annotations.DescriptionAttribute;

namespace Tests;

[Flags, Title("Permissions"), Desc("What a user may do")]
public enum FoundationPerm : byte
{
    [Title("None")] None = 0,
    [Title("Read"), Desc("may read")] Read = 1,
    [Title("Write"), Desc("may write")] Write = 2,
    Exec = 4,
    [Title("Read+Write")] ReadWrite = 3,
}

[DefaultValue("Green")]
public enum FoundationColor { Red = 1, Green = 2, Blue = 3 }

public enum FoundationSize { [Title("S")] Small = 1, [Title("T")] Tiny = 1 }

public class FoundationCommonTests
{
    [Fact]
    public void EnumTraitsDescribeTheType()
    {
        Assert.True(EnumTraits<FoundationPerm>.IsFlags);
        Assert.False(EnumTraits<FoundationColor>.IsFlags);
        // The default comes from the DefaultValue attribute by name, not from the zero value,
        // which Color does not declare.
        Assert.Equal(FoundationColor.Green, EnumTraits<FoundationColor>.DefaultValue);
        Assert.Equal((1L, 3L), (EnumTraits<FoundationColor>.MinValue, EnumTraits<FoundationColor>.MaxValue));
        Assert.Equal("Blue", EnumTraits<FoundationColor>.ToName(FoundationColor.Blue));
        // ToName only knows declared members: 6 is Write | Exec and has no member of its own, so
        // it gets null.
        Assert.Null(EnumTraits<FoundationPerm>.ToName((FoundationPerm)6));
        // Name matching is case-sensitive unless asked otherwise, and numeric text such as 1 is
        // not accepted as a name.
        Assert.Equal(FoundationColor.Red, EnumTraits<FoundationColor>.FromName("rED", true));
        Assert.Null(EnumTraits<FoundationColor>.FromName("rED"));
        Assert.Null(EnumTraits<FoundationColor>.FromName("1"));
    }

    [Fact]
    public void EnumFlagOperations()
    {
        var rw = FoundationPerm.Read.AddFlags(FoundationPerm.Write);
        Assert.Equal(FoundationPerm.ReadWrite, rw);
        Assert.True(EnumExtensions.HasFlag(rw, FoundationPerm.Write));
        // HasFlag needs every requested bit, so Write | Exec fails on Read | Write. On a null
        // nullable it returns null.
        Assert.False(EnumExtensions.HasFlag(rw, FoundationPerm.Write | FoundationPerm.Exec));
        Assert.Null(((FoundationPerm?)null).HasFlag(FoundationPerm.Read));
        Assert.Equal(FoundationPerm.Write, rw.RemoveFlags(FoundationPerm.Read));
        // ToggleFlags is not a plain XOR, going by these two cases. A value lacking some of the
        // given bits gets all of them (Read becomes Read | Write | Exec), and a value holding all
        // of them loses them (ReadWrite comes off Exec | ReadWrite).
        Assert.Equal(FoundationPerm.Read | FoundationPerm.Write | FoundationPerm.Exec, FoundationPerm.Read.ToggleFlags(FoundationPerm.Read | FoundationPerm.Write | FoundationPerm.Exec));
        Assert.Equal(FoundationPerm.Exec, (FoundationPerm.Exec | FoundationPerm.ReadWrite).ToggleFlags(FoundationPerm.ReadWrite));
        // Splitting 3 returns each declared member whose bits lie inside it, including None and
        // the composite ReadWrite, in value order.
        Assert.Equal(new[] { FoundationPerm.None, FoundationPerm.Read, FoundationPerm.Write, FoundationPerm.ReadWrite }, rw.SplitFlags());
    }

    [Fact]
    public void EnumValidity()
    {
        // 5 is valid because both its bits belong to declared members, but it is not defined
        // because no single member equals 5.
        Assert.True((FoundationPerm.Read | FoundationPerm.Exec).IsValid());
        Assert.False((FoundationPerm.Read | FoundationPerm.Exec).IsDefined());
        // undefined bit 8 next to a defined one
        Assert.False(((FoundationPerm)9).IsValid());
        Assert.False(((FoundationPerm)8).IsValid());
        Assert.True(FoundationColor.Blue.IsValid());
        Assert.False(((FoundationColor)42).IsValid());
    }

    [Fact]
    public void CombinedValueAsCompositeKey()
    {
        var map = new Dictionary<CombinedValue<int, string>, int> { [CombinedValue.Create(1, "a")] = 1 };
        Assert.Equal(1, map[new CombinedValue<int, string>(1, "a")]);
        Assert.False(map.ContainsKey(CombinedValue.Create(1, "b")));
        // Ordering compares the first value, then the second, so 1 with z sorts before 2 with a.
        Assert.True(CombinedValue.Create(1, "z") < CombinedValue.Create(2, "a"));
        Assert.True(CombinedValue.Create(2, "a") <= CombinedValue.Create(2, "b"));
        Assert.False(CombinedValue.Create(1, "a").Equals((object)CombinedValue.Create(1L, "a")));
        var (first, second) = CombinedValue.Create(3, "abc");
        Assert.Equal("(3,abc)", CombinedValue.Create(first, second).ToString());
    }

    [Fact]
    public void IntegersAsBaseNText()
    {
        // 100 is 2 × 36 + 28, and 28 is written s because the digits 0-9 are followed by
        // lower-case letters. Negatives get a leading minus sign.
        Assert.Equal("2s", IntegerHelper.ToBase36String(100));
        Assert.Equal("-2s", IntegerHelper.ToBase36String(-100));
        Assert.Equal("0", IntegerHelper.ToBase36String(0));
        Assert.Equal(-100, IntegerHelper.ParseBase36String("-2s"));
        // Symbols stand for digits by position: with 0 and 1, 5 is 101; with a and b, ba reads as
        // 1 × 2 + 0 = 2.
        Assert.Equal("101", IntegerHelper.ToBaseNString(5, new List<char> { '0', '1' }));
        Assert.Equal(long.MaxValue, IntegerHelper.ParseBase36String(IntegerHelper.ToBase36String(long.MaxValue)));
        Assert.True(IntegerHelper.TryParseBaseNString("ba", "ab", out var v) && v == 2);
    }

    [Fact]
    public void BaseNRejectsBadSymbolsOrText()
    {
        Assert.Equal("chars", Assert.Throws<ArgumentEmptyException>(() => IntegerHelper.ToBaseNString(1, "")).ParamName);
        Assert.Throws<ArgumentNullException>(() => IntegerHelper.ParseBaseNString("1", null));
        // long.MinValue is rejected, and 2S fails because only lower-case letters are symbols.
        Assert.Throws<ArgumentOutOfRangeException>(() => IntegerHelper.ToBase36String(long.MinValue));
        Assert.Throws<ArgumentOutOfRangeException>(() => IntegerHelper.ParseBase36String("2S"));
        Assert.Equal("value", Assert.Throws<ArgumentEmptyException>(() => IntegerHelper.ParseBase36String("")).ParamName);
        Assert.False(IntegerHelper.TryParseBase36String("x!", out var r));
        // Fourteen z digits exceed the long range, so TryParse returns false instead of
        // overflowing. A failed parse leaves the output at 0.
        Assert.False(IntegerHelper.TryParseBase36String("zzzzzzzzzzzzzz", out _));
        Assert.Equal(0, r);
        Assert.False(IntegerHelper.TryParseBaseNString("1", null, out _));
    }

    [Fact]
    public void GreatestCommonDivisor()
    {
        Assert.Equal(6, MathHelper.GetGreatestCommonDivisor(48, 18));
        Assert.Equal(7, MathHelper.GetGreatestCommonDivisor(7, 7));
        Assert.Equal(2, MathHelper.GetGreatestCommonDivisor(12, 18, 8));
        // At least two numbers are needed, and zero or negative inputs are out of range.
        Assert.Throws<ArgumentException>(() => MathHelper.GetGreatestCommonDivisor(new[] { 4 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => MathHelper.GetGreatestCommonDivisor(4, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => MathHelper.GetGreatestCommonDivisor(4, 8, -2));
    }

    [Fact]
    public void BuildTimeToAndFromVersion()
    {
        var time = new DateTime(2021, 3, 4, 10, 20, 30);
        var version = time.FromBuildTime();
        // Minor 7733 is the number of days from 2000-01-01 to 2021-03-04, and revision 18615 is
        // 10:20:30 as 37230 seconds halved. A date before 2000 throws.
        Assert.Equal(new Version(1, 0, 7733, 18615), version);
        Assert.Equal(time, version.GetBuildTime());
        Assert.Throws<ArgumentOutOfRangeException>(() => new DateTime(1999, 12, 31).FromBuildTime());
    }

    [Fact]
    public void RandomDigits()
    {
        // 0 and 9 digits are out of range while 3 and 8 work, and a null Random still yields
        // digits.
        var digits = new Random(7).GenerateDigits(8);
        Assert.Matches("^[0-9]{8}$", digits);
        Assert.Matches("^[0-9]{3}$", ((Random)null).GenerateDigits(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Random().GenerateDigits(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Random().GenerateDigits(9));
    }

    [Fact]
    public void DetailedExceptionTextWritesEachExceptionOnce()
    {
        // Each message sits on exactly one line, so the aggregate's inner exceptions are not
        // repeated. They are written depth-first: first, then its inner deep, then second.
        var text = new AggregateException(new InvalidOperationException("first", new IOException("deep")), new FormatException("second")).ToDetailedString();
        foreach (var message in new[] { "first", "deep", "second" })
            Assert.Single(text.Split('\n'), l => l.EndsWith(": " + message));
        Assert.True(text.IndexOf(": first") < text.IndexOf(": deep") && text.IndexOf(": deep") < text.IndexOf(": second"));

        var chain = new Exception("outer", new ArgumentException("inner")).ToDetailedString();
        Assert.Contains("System.Exception: outer", chain);
        Assert.Contains("System.ArgumentException: inner", chain);
    }

    class Base { public int A { get; set; } = 1; public string B => "base"; }
    class Derived : Base { public new string B => "derived"; private int C => 3; public static int S => 4; }

    [Fact]
    public void ObjectToExpandoAndAsString()
    {
        IDictionary<string, object> anon = ObjectExtensions.ToExpando(new { X = 1, Y = "y" });
        Assert.Equal(new[] { "X", "Y" }, anon.Keys);
        Assert.Equal("y", anon["Y"]);
        // Derived hides B with new, and the expando holds a single B with the derived value. The
        // keys A, B, C show that the private C is included and the static S is not.
        IDictionary<string, object> derived = ObjectExtensions.ToExpando(new Derived());
        Assert.Equal("derived", derived["B"]);
        Assert.Equal(new[] { "A", "B", "C" }, derived.Keys.Order());
        Assert.Null(ObjectExtensions.ToExpando(null));
        Assert.Equal("", ((object)null).AsString());
        Assert.Equal("5", 5.AsString());
    }

    [Fact]
    public void BetweenAndEmptyHelpers()
    {
        Assert.Equal(5, 3.MaxBetween(5));
        Assert.Equal(3, 3.MinBetween(5));
        // IsInBetween includes the lower bound and excludes the upper one, and with reversed
        // bounds 3 is not between 5 and 1.
        Assert.True(1.IsInBetween(1, 5));
        Assert.False(5.IsInBetween(1, 5));
        Assert.False(3.IsInBetween(5, 1));
        Assert.True(Guid.Empty.IsEmpty());
        // For nullable numbers, 0 counts as empty as well as null. IfEmptyThen replaces the
        // default 0 and keeps any other value.
        Assert.True(((int?)0).IsNullOrEmpty() && ((int?)null).IsNullOrEmpty());
        Assert.False(((int?)5).IsNullOrEmpty());
        Assert.Equal(7, 0.IfEmptyThen(7));
        Assert.Equal(2, 2.IfEmptyThen(7));
        Assert.Equal(9, ((int?)null).GetValueOrDefault(9));
    }

    [Fact]
    public void IdentifierStyleConversion()
    {
        Assert.Equal("HelloWorld", CodeIdentifierStyle.Convert("hello_world", CodeIdentifierStyle.SnakeCase, CodeIdentifierStyle.PascalCase));
        Assert.Equal("HELLO_WORLD", CodeIdentifierStyle.PascalCase.Convert("HelloWorld", CodeIdentifierStyle.UpperSnakeCase));
        Assert.Equal("hello-big-world", CodeIdentifierStyle.CamelCase.Convert("helloBigWorld", CodeIdentifierStyle.KebabCase));
        // A prefix is stripped on reading and a postfix appended on writing: m_my_field gives my
        // and field, hence myField, and getData becomes GetDataAsync.
        Assert.Equal("myField", CodeIdentifierStyle.SnakeCase.WithPrefix("m_").Convert("m_my_field", CodeIdentifierStyle.CamelCase));
        Assert.Equal("GetDataAsync", CodeIdentifierStyle.CamelCase.Convert("getData", CodeIdentifierStyle.PascalCase.WithPostfix("Async")));
        Assert.Equal(new[] { "a", "", "b" }, CodeIdentifierStyle.SnakeCase.Split("a__b"));
        Assert.Equal("", CodeIdentifierStyle.SnakeCase.Merge(new string[0]));
        Assert.Equal("code_identifier_style", CodeIdentifierStyle.SnakeCase.ToString());
    }

    [Fact]
    public void IdentifierStylePresetsAndEquality()
    {
        // Styles compare by their settings, so a newly built snake style equals the preset and
        // shares its hash, while adding a prefix makes it differ.
        var snake = new CodeIdentifierStyle(CharCase.Lower, CharCase.Lower, CharCase.Lower, '_');
        Assert.True(snake == CodeIdentifierStyle.SnakeCase);
        Assert.Equal(snake.GetHashCode(), CodeIdentifierStyle.SnakeCase.GetHashCode());
        Assert.True(snake != snake.WithPrefix("m_"));
        // Known returns the shared preset instances (KabebCase gives KebabCase) and throws for an
        // undeclared value. The parameterless constructor equals PascalCase.
        Assert.Same(CodeIdentifierStyle.KebabCase, CodeIdentifierStyle.Known(KnownIdentifierStyle.KabebCase));
        Assert.Equal(CodeIdentifierStyle.PascalCase, new CodeIdentifierStyle());
        Assert.Throws<ArgumentOutOfRangeException>(() => CodeIdentifierStyle.Known((KnownIdentifierStyle)99));
    }

    class Titled { [Title("Name"), Desc("The name")] public string Name { get; set; } }

    [Fact]
    public void TitlesAndDescriptionsFromAttributes()
    {
        Assert.Equal("Permissions", AnnotationManager.GetTitle(typeof(FoundationPerm)));
        Assert.Equal("What a user may do", AnnotationManager.GetDescirption(typeof(FoundationPerm)));
        var name = typeof(Titled).GetProperty("Name");
        Assert.Equal(("Name", "The name"), (AnnotationManager.GetTitle(name), AnnotationManager.GetDescription(name)));
        Assert.Null(AnnotationManager.GetTitle(typeof(Titled)));
        Assert.Equal("Read+Write", AnnotationManager.GetTitleForEnum(FoundationPerm.ReadWrite));
        Assert.Null(AnnotationManager.GetTitleForEnum(FoundationPerm.Exec));
        Assert.Null(AnnotationManager.GetTitleForEnum((FoundationPerm?)null));
        Assert.Null(AnnotationManager.GetTitleForEnum((FoundationColor)42));
        // Small and Tiny share value 1, and the title of Tiny, declared later, comes back even for
        // Small.
        Assert.Equal("T", AnnotationManager.GetTitleForEnum(FoundationSize.Small));
    }

    [Fact]
    public void FlagTitlesAreSplitAndJoined()
    {
        // A combined value lists the titles of each titled member whose bits it contains,
        // comma-separated in value order. The untitled Exec and the zero None are left out, so 7
        // gives Read,Write,Read+Write.
        Assert.Equal("Read,Write,Read+Write", AnnotationManager.GetTitleForEnum(FoundationPerm.Write | FoundationPerm.Exec | FoundationPerm.Read));
        Assert.Equal("Read", AnnotationManager.GetTitleForEnum(FoundationPerm.Read | FoundationPerm.Exec));
        // Only members that have a description contribute, joined with semicolons, and neither
        // ReadWrite nor Exec has one.
        Assert.Equal("may read;may write", AnnotationManager.GetDescriptionForEnum((FoundationPerm?)(FoundationPerm.ReadWrite | FoundationPerm.Exec)));
    }
}
