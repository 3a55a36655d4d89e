/*
 * A text clipboard entry with an optional title and icon, plus computed view properties that are
 * left out of JSON. Url and LocalPath are worked out from Text again on every read, and LocalPath
 * checks the file system each time. ShowIconOnly is true only when an icon is set and the text is
 * neither a URL nor an existing local path.
 */
using System.IO;
using Newtonsoft.Json;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Clipboard;

public class TextClipboardItem : ClipboardItem
{
    public string Text { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public override string ItemType => "Text";

    public string Icon { get; set; } = string.Empty;

    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Text : Title;

    [JsonIgnore]
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    [JsonIgnore]
    public string Url => TryGetUrl(Text);

    [JsonIgnore]
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    [JsonIgnore]
    public string LocalPath => TryGetLocalPath(Text);

    [JsonIgnore]
    public bool HasLocalPath => !string.IsNullOrWhiteSpace(LocalPath);

    [JsonIgnore]
    public bool ShowIconOnly => !string.IsNullOrWhiteSpace(Icon) && !HasUrl && !HasLocalPath;

    public static string TryGetUrl(string text)
    {
        return text.TryNormalizeUrl(out var normalized, true) ? normalized : string.Empty;
    }

    public static string TryGetLocalPath(string text)
    {
        // Surrounding whitespace and one pair of matching quotes are removed first, so "\"C:\\a
        // b\\x.txt\"" is checked as C:\a b\x.txt.
        var path = TrimPathText(text);
        if (path.Length == 0)
            return string.Empty;

        // A file: URI is turned into its local path and kept only when that path is an existing
        // file or directory.
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            return uri.IsFile && (File.Exists(uri.LocalPath) || Directory.Exists(uri.LocalPath))
                ? uri.LocalPath
                : string.Empty;
        }

        // Any other text is accepted only if it normalizes to a path that exists.
        return path.TryNormalizeExistingPath(out var normalized)
            ? normalized
            : string.Empty;
    }

    private static string TrimPathText(string text)
    {
        text = (text ?? string.Empty).Trim();
        // Quotes are removed only when both ends carry the same quote mark and the text has at
        // least two characters. "'abc'" becomes abc, while "\"abc'" is left unchanged.
        if (text.Length >= 2
            && ((text[0] == '"' && text[^1] == '"')
                || (text[0] == '\'' && text[^1] == '\'')))
        {
            text = text[1..^1].Trim();
        }

        return text;
    }
}
