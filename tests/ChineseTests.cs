/*
 * Checks HalfWidthString, which compares and hashes text after folding full-width letters, digits,
 * punctuation and the ideographic space to half-width, leaving Chinese text unchanged.
 */
using Obmevia.Chinese;
using Xunit;

namespace Tests;

public class ChineseTests
{
    [Fact]
    public void HalfWidthStringIgnoresWidth()
    {
        Assert.True(new HalfWidthString("ＡＢ１") == new HalfWidthString("AB1"));
        Assert.Equal(new HalfWidthString("AB1").GetHashCode(), new HalfWidthString("ＡＢ１").GetHashCode());
        Assert.Equal("a b!~中文。", (string)new HalfWidthString("ａ　ｂ！～中文。"));
    }

    [Fact]
    public void HalfWidthStringRules()
    {
        var a = new HalfWidthString("ａ");
        Assert.NotEqual(new HalfWidthString("A"), a);
        // Ordering follows character codes and keeps case, so B (66) sorts before a (97).
        Assert.True(new HalfWidthString("Ｂ").CompareTo(a) < 0);
        Assert.Equal(1, a.CompareTo(null));
        Assert.False(a.Equals((object)"a"));
        Assert.Null((HalfWidthString)(string)null);
        Assert.Null((string)(HalfWidthString)null);
        Assert.Throws<ArgumentNullException>(() => new HalfWidthString(null));
    }
}
