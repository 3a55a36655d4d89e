/*
 * Defines the concrete clipboard entry kinds, text, image, file drop and custom format, along with
 * the preview rows shown for custom formats. Each kind fixes ItemType to a constant string and
 * adds its own payload fields to the shared base. Text entries also derive display and action data
 * on every read: a URL, an existing local path, a title fallback and whether only an icon is
 * shown. These derived members are JsonIgnore, so they are recomputed from Text, Title and Icon
 * rather than stored.
 */
using Newtonsoft.Json;
using System.IO;

namespace ValroTra.Clipboard;

/// <summary>
/// Represents a captured plain text item.
/// </summary>
public class TextClipboardItem : ClipboardItem
{
    /// <summary>
    /// Gets kind name.
    /// </summary>
    public override string ItemType => "Text";

    /// <summary>
    /// Gets or sets plain text content.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the user-defined display title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets icon text for clipboard actions.
    /// </summary>
    public string Icon
    {
        get => _icon;
        set
        {
            // Null becomes empty. There is no equality check, so every assignment, even of the
            // same value, raises change events for both Icon and DisplayIcon.
            _icon = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayIcon));
        }
    }

    /// <summary>
    /// Gets icon text for UI.
    /// </summary>
    [JsonIgnore]
    public string DisplayIcon => Services.ClipboardWebsiteIconPolicy.GetDisplayIcon(this, true);

    /// <summary>
    /// Gets website URL detected in text content.
    /// </summary>
    [JsonIgnore]
    public string Url => TryGetUrl(Text);

    /// <summary>
    /// Gets a value indicating whether text content should be treated as a website action.
    /// </summary>
    [JsonIgnore]
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    /// <summary>
    /// Gets local path detected in text content.
    /// </summary>
    [JsonIgnore]
    public string LocalPath => TryGetLocalPath(Text);

    /// <summary>
    /// Gets a value indicating whether text content should be treated as a local path action.
    /// </summary>
    [JsonIgnore]
    public bool HasLocalPath => !string.IsNullOrWhiteSpace(LocalPath);

    /// <summary>
    /// Gets a value indicating whether the action displays as an icon only.
    /// </summary>
    [JsonIgnore]
    public bool ShowIconOnly => !string.IsNullOrWhiteSpace(Icon) && !HasUrl && !HasLocalPath;

    /// <summary>
    /// Gets the user-defined title when present, otherwise the text content.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Text : Title;

    /// <summary>
    /// Gets a value indicating whether the action has a user-defined title.
    /// </summary>
    [JsonIgnore]
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    /// <summary>
    /// Returns the display title, as the clipboard window's list shows the item.
    /// </summary>
    public override string ToString() => DisplayTitle;

    /// <summary>
    /// Gets or sets whether the item is excluded from history.
    /// </summary>
    [JsonIgnore]
    internal bool ExcludeFromHistory { get; set; }

    /// <summary>
    /// Extracts a website URL from text or returns an empty string.
    /// </summary>
    public static string TryGetUrl(string text)
        => ValroTra.Utilities.Extensions.StringExtensions.TryNormalizeUrl(text, out string url, true)
            ? url : string.Empty;

    /// <summary>
    /// Extracts an existing local path from text or returns an empty string.
    /// </summary>
    public static string TryGetLocalPath(string text)
    {
        // Runs on every read of LocalPath, HasLocalPath and ShowIconOnly, so each of those reads
        // may touch the file system. One pair of surrounding quotes is removed first, so pasted
        // text "C:\My Files" in double quotes becomes C:\My Files.
        string path = TrimPathText(text);
        // Empty or whitespace-only text returns empty before any file-system check.
        if (path.Length == 0)
        {
            return string.Empty;
        }

        // Text starting with file: is parsed as an absolute URI, whose LocalPath gives the plain
        // path with escapes decoded; if parsing fails, the text falls through to the general check
        // below.
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out Uri? fileUri))
        {
            // Returns the path only when the URI is a file URI and that file or directory exists
            // right now; otherwise it returns empty without trying the general check.
            return fileUri.IsFile && (File.Exists(fileUri.LocalPath) || Directory.Exists(fileUri.LocalPath)) ? fileUri.LocalPath : string.Empty;
        }

        // All other text goes to TryNormalizeExistingPath, and its normalized output is returned
        // only when that call reports success.
        return ValroTra.Utilities.Extensions.PathExtensions.TryNormalizeExistingPath(path, out string normalized)
            ? normalized
            : string.Empty;
    }

    private static string TrimPathText(string text)
    {
        // Null is treated as empty, and outer whitespace is dropped before looking for quotes.
        text = (text ?? string.Empty).Trim();
        // Removes exactly one matching pair of double or single quotes and trims the inside again,
        // so a quoted " x " yields x; mismatched ends such as "abc' and a single lone quote
        // character are returned unchanged.
        return text.Length >= 2 && ((text[0] == '"' && text[^1] == '"') || (text[0] == '\'' && text[^1] == '\''))
            ? text[1..^1].Trim()
            : text;
    }

    /// <summary>
    /// Backing field for Icon; it starts empty, so Icon and the icon-only check never see null.
    /// </summary>
    private string _icon = string.Empty;
}

/// <summary>
/// Represents a captured image item.
/// </summary>
public class ImageClipboardItem : ClipboardItem
{
    /// <summary>
    /// Gets kind name.
    /// </summary>
    public override string ItemType => "Image";

    /// <summary>
    /// Gets or sets stored image path.
    /// </summary>
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets image width in pixels.
    /// </summary>
    public int PixelWidth { get; set; }

    /// <summary>
    /// Gets or sets image height in pixels.
    /// </summary>
    public int PixelHeight { get; set; }

    /// <summary>
    /// Gets or sets image hash.
    /// </summary>
    public string ImageHash { get; set; } = string.Empty;

    /// <summary>
    /// Returns the pixel size, as the clipboard window's list shows the item.
    /// </summary>
    public override string ToString() => $"{PixelWidth}×{PixelHeight}";
}

/// <summary>
/// Represents a captured file-drop item.
/// </summary>
public class FileClipboardItem : ClipboardItem
{
    /// <summary>
    /// Gets kind name.
    /// </summary>
    public override string ItemType => "File";

    /// <summary>
    /// Gets or sets captured file paths.
    /// </summary>
    public string[] FilePaths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Returns the paths one per line, as the clipboard window's list shows the item.
    /// </summary>
    public override string ToString() => string.Join(Environment.NewLine, FilePaths);
}

/// <summary>
/// Represents a custom format item with display metadata.
/// </summary>
public class CustomFormatClipboardItem : ClipboardItem
{
    /// <summary>
    /// Gets kind name.
    /// </summary>
    public override string ItemType => "CustomFormat";

    /// <summary>
    /// Gets or sets clipboard format name.
    /// </summary>
    public string DataFormat { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets user-facing title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets stored JSON payload.
    /// </summary>
    public string PayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets user-facing preview rows.
    /// </summary>
    public List<CustomFormatPreviewItem> PreviewItems { get; set; } = new();

    /// <summary>
    /// Returns the title, or the format name when the title is empty, as the clipboard window's
    /// list shows the item.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Title) ? DataFormat : Title;

    /// <summary>
    /// Ensures the preview list exists.
    /// </summary>
    public void EnsurePreviewItems()
    {
        // Restores an empty list when PreviewItems was set to null, for example by a caller or a
        // deserializer; an existing list is kept with its rows.
        PreviewItems ??= new List<CustomFormatPreviewItem>();
    }
}

/// <summary>
/// Represents one preview row of a custom-format item.
/// </summary>
public class CustomFormatPreviewItem
{
    /// <summary>
    /// Gets or sets an icon hint.
    /// </summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the primary visible label.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets optional secondary text.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional action label.
    /// </summary>
    public string Action { get; set; } = string.Empty;
}
