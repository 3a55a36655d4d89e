using ValroTra.UI.Controls;

namespace ValroTra.Tests.UiInfrastructure;

/// <summary>
/// The icon texts the windows hand to IconControl: which draw a Font Awesome glyph, in what style
/// and color.
/// </summary>
public class IconTextTests
{
    [Theory]
    [InlineData("fa:Regular_Bookmark:#4E9382", "Regular", '\uf02e', "#4E9382")]
    [InlineData("fa:Solid_ExternalLinkAlt:#24779C", "Solid", '\uf35d', "#24779C")]
    [InlineData("fa:Solid_ChevronUp", "Solid", '\uf077', null)]
    [InlineData("Expand", "Solid", '\uf065', null)]
    public void FontAwesomeText_GivesStyleGlyphAndColor(string text, string style, char glyph, string? color)
    {
        Assert.True(FontAwesomeIcons.TryParse(text, out var parsedStyle, out var parsedGlyph, out var parsedColor));
        Assert.Equal(style, parsedStyle.ToString());
        Assert.Equal(glyph, parsedGlyph);
        Assert.Equal(color, parsedColor);
    }

    [Theory]
    [InlineData("fa:Solid_NoSuchIcon")]
    [InlineData("fa:Light_Copy")]
    [InlineData("fa:Copy")]
    [InlineData("icon:C:\\Windows\\notepad.exe")]
    [InlineData("NoSuchIcon")]
    public void OtherText_IsNoFontAwesomeIcon(string text)
    {
        Assert.False(FontAwesomeIcons.TryParse(text, out _, out _, out _));
    }
}
