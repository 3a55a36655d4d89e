/*
 * Chooses the icon text a text item shows. An icon set on the item wins; a website address shows
 * the local globe glyph, since website icons are no longer fetched online; a local path shows the
 * shell icon of that path; otherwise the source program's icon or the plain text glyph is used.
 */
namespace ValroTra.Clipboard.Services;

internal static class ClipboardWebsiteIconPolicy
{
    internal const string WebsiteIcon = "fa:Solid_Globe:#3C7FB1";
    internal const string TextIcon = "fa:Regular_FileAlt:#597594";

    /// <summary>
    /// With useSourceProcessIcon the executable that copied the text gives the icon of plain text;
    /// library entries pass false and keep the text glyph.
    /// </summary>
    internal static string GetDisplayIcon(TextClipboardItem item, bool useSourceProcessIcon)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!string.IsNullOrWhiteSpace(item.Icon)) return item.Icon;
        if (item.HasUrl) return WebsiteIcon;
        var localPath = item.LocalPath;
        if (localPath.Length > 0) return localPath;
        return useSourceProcessIcon && !string.IsNullOrWhiteSpace(item.SourceProcessPath)
            ? item.SourceProcessPath.Trim()
            : TextIcon;
    }
}
