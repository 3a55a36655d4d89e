/*
 * Checks the string helpers that turn typed or copied text into a normalized web address or an
 * existing full path, and WindowHelper's parsing of saved window bounds and sizes. Only the
 * existing-path test touches the disk, in a temporary folder it deletes in finally.
 */
using System.IO;
using ValroTra.Utilities.Extensions;
using ValroTra.Utilities.Win32;

namespace ValroTra.Tests.Infrastructure;

public class AddressAndPathTests
{
    [Theory]
    [InlineData("example.com", "https://example.com/")]
    [InlineData("  HTTP://Example.com/a?b=1#top ", "http://example.com/a?b=1#top")]
    [InlineData("www.example.com:8080", "https://www.example.com:8080/")]
    [InlineData("localhost:5000", "https://localhost:5000/")]
    [InlineData("192.168.1.1", "https://192.168.1.1/")]
    public void TypedAddress_IsNormalized(string typed, string expected)
    {
        // Normalizing trims, lower-cases scheme and host, adds https when no scheme is given,
        // keeps ports, queries and fragments, and gives a bare host a trailing slash.
        Assert.True(typed.TryNormalizeUrl(out var url, allowPaths: true));
        Assert.Equal(expected, url);
    }

    /// <summary>
    /// Each row gives no link: a number, text with a space, a non-web scheme, a mail address, a
    /// word without a dot, a drive path and a relative file path.
    /// </summary>
    [Theory]
    [InlineData("1.2")]
    [InlineData("hello world.com")]
    [InlineData("ftp://example.com")]
    [InlineData("user@example.com")]
    [InlineData("example")]
    [InlineData("C:\\Windows")]
    [InlineData("src/app.cs")]
    public void CopiedTextThatIsNoAddress_GivesNoLink(string copied)
        => Assert.Equal(string.Empty, ValroTra.Clipboard.TextClipboardItem.TryGetUrl(copied));

    [Fact]
    public void PathsAndFragments_FollowTheirOptions()
    {
        // Paths are refused unless allowPaths is set; an accepted path gets no trailing slash.
        Assert.False("example.com/docs".TryNormalizeUrl(out _));
        Assert.True("example.com/docs".TryNormalizeUrl(out var withPath, allowPaths: true));
        Assert.Equal("https://example.com/docs", withPath);
        // preserveFragment false drops the part after '#'.
        Assert.True("https://example.com/a#b".TryNormalizeUrl(out var noFragment, preserveFragment: false));
        Assert.Equal("https://example.com/a", noFragment);
    }

    [Fact]
    public void ExistingPath_IsUnquotedAndMadeFull()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var file = Path.Combine(folder.FullName, "a.png");
            File.WriteAllText(file, "x");
            // Quotes and surrounding spaces are stripped before the path is checked.
            Assert.True($"  \"{file}\" ".TryNormalizeExistingPath(out var normalized));
            Assert.Equal(file, normalized);
            // A trailing separator is removed from a folder path.
            Assert.True((folder.FullName + Path.DirectorySeparatorChar).TryNormalizeExistingPath(out var directory));
            Assert.Equal(folder.FullName, directory);
            Assert.False(Path.Combine(folder.FullName, "missing.txt").TryNormalizeExistingPath(out _));
            // A bare relative name is refused here.
            Assert.False("a.png".TryNormalizeExistingPath(out _));
            Assert.True(normalized.IsImagePath());
            Assert.False(normalized.IsGifPath());
        }
        finally
        {
            folder.Delete(true);
        }
    }

    [Fact]
    public void SavedPositions_ReadBackThroughSetLocation()
    {
        // The pet saves RECT.ToString(); the clipboard window saves "left,top,width,height".
        var bounds = new RECT { Left = -1280, Top = 40, Right = -880, Bottom = 340 };
        // The RECT.ToString form reads back to equal bounds.
        Assert.True(WindowHelper.TryParseBounds(bounds.ToString(), out var read));
        Assert.Equal(bounds, read);
        // The four numbers are left, top, width and height: right = 100 + 800 = 900, bottom = 200
        // + 600 = 800.
        Assert.True(WindowHelper.TryParseBounds("100, 200, 800, 600", out read));
        Assert.Equal((100, 200, 900, 800), (read.Left, read.Top, read.Right, read.Bottom));
        // A zero width is refused, and so is a percentage pair, which is a size rather than
        // bounds.
        Assert.False(WindowHelper.TryParseBounds("100,200,0,600", out _));
        Assert.False(WindowHelper.TryParseBounds("60%,60%", out _));

        // Percentages scale against the given area, 60% of 1000 giving 600; plain numbers pass
        // through.
        Assert.True(WindowHelper.TryParseSize("60%,400", 1000, 800, out var width, out var height));
        Assert.Equal((600d, 400d), (width, height));
        // A width of 150% is refused.
        Assert.False(WindowHelper.TryParseSize("150%,50%", 1000, 800, out _, out _));
    }
}
