/*
 * Checks how IconImageLoader unwraps icon text and which texts it accepts as loadable images.
 */
using ValroTra.UI.Controls;

namespace ValroTra.Tests.UiInfrastructure;

/// <summary>
/// Which icon texts IconControl hands to the image loader, and how the loader unwraps them.
/// </summary>
public class IconImageLoaderTests
{
    /// <summary>
    /// Brackets are stripped before quotes, so a quoted bracket text keeps its brackets, and null
    /// becomes an empty string.
    /// </summary>
    [Theory]
    [InlineData("[\"/icons/a.png\"]", "/icons/a.png")]
    [InlineData(" '[x]' ", "[x]")]
    [InlineData(null, "")]
    public void NormalizeIconText_StripsBracketsThenQuotes(string? text, string expected)
    {
        Assert.Equal(expected, IconImageLoader.NormalizeIconText(text));
    }

    /// <summary>
    /// http(s), url:, an icon: file name and pack URIs resolve. ftp, an icon: file URI, font-icon
    /// names, plain words and the empty string don't.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/favicon.png", true)]
    [InlineData("url:https://example.com/logo", true)]
    [InlineData("icon:file.pdf", true)]
    [InlineData("icon:file:///C:/a.exe", false)]
    [InlineData("pack://application:,,,/Images/logo.png", true)]
    [InlineData("ftp://example.com/a.png", false)]
    [InlineData("fa:Solid_Copy", false)]
    [InlineData("Copy", false)]
    [InlineData("", false)]
    public void CanResolve_AcceptsWhatTheLoaderCanLoad(string text, bool expected)
    {
        Assert.Equal(expected, IconImageLoader.CanResolve(text));
    }
}
