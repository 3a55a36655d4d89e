/*
 * Reads the Font Awesome icon text that IconControl draws: "fa:Style_Name" with an optional
 * ":#color" after it, or a bare name, which means the solid style. Style is Solid or Regular,
 * and Name is the icon's name in PascalCase ("ExternalLinkAlt" for external-link-alt).
 * Only the names the program uses are mapped; their code points come from the metadata
 * (metadata/icons.yml) of @fortawesome/fontawesome-free 5.15.4, whose solid and regular font files
 * ship in Fonts/. Plain strings only, so the rules hold without a desktop runtime.
 */
namespace ValroTra.UI.Controls;

/// <summary>
/// Font Awesome Free 5 字体样式。
/// </summary>
internal enum FontAwesomeStyle
{
    Solid,
    Regular,
}

/// <summary>
/// Font Awesome 图标文字解析与码位表。
/// </summary>
internal static class FontAwesomeIcons
{
    private const string Prefix = "fa:";

    private static readonly Dictionary<string, char> CodePoints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bookmark"] = '\uf02e',
        ["Calculator"] = '\uf1ec',
        ["Check"] = '\uf00c',
        ["ChevronDown"] = '\uf078',
        ["ChevronUp"] = '\uf077',
        ["Clipboard"] = '\uf328',
        ["Cog"] = '\uf013',
        ["Copy"] = '\uf0c5',
        ["Cube"] = '\uf1b2',
        ["Exclamation"] = '\uf12a',
        ["Expand"] = '\uf065',
        ["ExternalLinkAlt"] = '\uf35d',
        ["FileAlt"] = '\uf15c',
        ["FolderOpen"] = '\uf07c',
        ["Globe"] = '\uf0ac',
        ["History"] = '\uf1da',
        ["Image"] = '\uf03e',
        ["Info"] = '\uf129',
        ["Paste"] = '\uf0ea',
        ["Pen"] = '\uf304',
        ["Search"] = '\uf002',
        ["Star"] = '\uf005',
        ["Thumbtack"] = '\uf08d',
        ["Times"] = '\uf00d',
    };

    /// <summary>
    /// Reads "fa:Style_Name[:#color]" or a bare mapped name. The color is returned as written
    /// (null when absent) for the caller to convert. Text with the prefix but an unknown style or
    /// name, and bare text that is no mapped name, is refused.
    /// </summary>
    internal static bool TryParse(string? text, out FontAwesomeStyle style, out char glyph, out string? color)
    {
        style = FontAwesomeStyle.Solid;
        glyph = default;
        color = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return CodePoints.TryGetValue(text, out glyph);
        }

        var body = text[Prefix.Length..];
        var colorStart = body.IndexOf(':');
        if (colorStart >= 0)
        {
            color = body[(colorStart + 1)..].Trim();
            body = body[..colorStart];
            if (color.Length == 0)
            {
                color = null;
            }
        }

        var separator = body.IndexOf('_');
        return separator > 0
            && Enum.TryParse(body[..separator], ignoreCase: true, out style)
            && Enum.IsDefined(style)
            && CodePoints.TryGetValue(body[(separator + 1)..], out glyph);
    }
}
