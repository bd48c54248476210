/*
 * Checks that TextPart is a span given by start and length, with a string form and value equality,
 * including null on either side of == and !=.
 */
using RegexStudio.Models;
using Xunit;

namespace Tests;

public class TextPartTests
{
    [Fact]
    public void StretchByStartAndLength()
    {
        var part = new TextPart(2, 3);
        Assert.Equal("2+3", part.ToString());
        // Next is start plus length, so 2+3 gives 5, the first index past the span, which is why
        // Contains(5) is false.
        Assert.Equal(5, part.Next);
        Assert.True(part.Contains(4));
        Assert.False(part.Contains(5));
        Assert.False(part.Contains(1));
        // A zero-length part still contains its own start index.
        Assert.True(new TextPart(2, 0).Contains(2));
        Assert.Equal("cde", part.Realize("abcdefg"));
        // Realize would need characters 5 to 7 of a seven-character string, so it throws instead
        // of truncating.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TextPart(5, 3).Realize("abcdefg"));
    }

    [Fact]
    public void ComparesByValue()
    {
        var a = new TextPart(2, 3);
        var b = new TextPart(2, 3);
        Assert.True(a == b);
        Assert.False(a != b);
        Assert.True(a.Equals((object)b));
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.True(a != new TextPart(2, 4));
        Assert.False(a == null);
        Assert.False(null == a);
        Assert.True((TextPart)null == null);
        Assert.False(a.Equals(null));
    }
}
