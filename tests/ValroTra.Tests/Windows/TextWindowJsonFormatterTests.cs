/*
 * Tests TextWindowJsonFormatter. CanFormat accepts only an object or array root, allowing trailing
 * commas and a comment after the root. TryFormat indents by two spaces with Environment.NewLine
 * and keeps number text exactly as written. It turns a trailing line comment into a block comment
 * and returns an empty string on failure.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Windows;

public class TextWindowJsonFormatterTests
{
    [Theory]
    [InlineData("{\"a\":[1,2,]}", true)]
    [InlineData("{\"a\":1} // after the root", true)]
    [InlineData("[1] 2", false)]
    [InlineData("[1] // a */ b", false)]
    [InlineData("{\"a\":", false)]
    [InlineData("\"text\"", false)]
    public void CanFormat_AcceptsOnlyAnObjectOrArrayRoot(string? text, bool expected)
    {
        Assert.Equal(expected, TextWindowJsonFormatter.CanFormat(text));
    }

    [Fact]
    public void TryFormat_IndentsAndKeepsNumberDigits()
    {
        // The 30-digit integer and 1e400 do not fit in double, and 1.10 has a trailing zero. All
        // three must come out digit for digit.
        var ok = TextWindowJsonFormatter.TryFormat("{\"big\":123456789012345678901234567890,\"e\":[1e400,1.10]}", out var formatted);

        Assert.True(ok);
        var nl = Environment.NewLine;
        Assert.Equal("{" + nl + "  \"big\": 123456789012345678901234567890," + nl + "  \"e\": [" + nl + "    1e400," + nl + "    1.10" + nl + "  ]" + nl + "}", formatted);
    }

    [Fact]
    public void TryFormat_KeepsACommentAfterTheRoot()
    {
        Assert.True(TextWindowJsonFormatter.TryFormat("[1] // done", out var formatted));
        Assert.Equal("[" + Environment.NewLine + "  1" + Environment.NewLine + "]/* done*/", formatted);
    }

    [Fact]
    public void TryFormat_LeavesInvalidTextEmpty()
    {
        Assert.False(TextWindowJsonFormatter.TryFormat("{\"a\":1,,}", out var formatted));
        // Failure sets the output to an empty string, not null.
        Assert.Equal(string.Empty, formatted);
    }
}
