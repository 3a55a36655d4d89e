/*
 * Builds a read-only view of one clipboard item for the query evaluator to read. Create pulls the
 * trimmed source path and its file name, the title and text that only some item kinds have, and
 * the optional workspace group, then builds the free-search text. GetTextValues then hands each
 * field's present values to the evaluator in a fixed order.
 */
namespace ValroTra.Clipboard;

/// <summary>
/// Normalized, immutable text view of one clipboard item for query evaluation.
/// </summary>

public sealed class ClipboardSearchDocument
{
    private ClipboardSearchDocument(
        string defaultText,
        string itemType,
        string? sourceProcessPath,
        string processName,
        string? groupId,
        string? groupTitle,
        string? title,
        string? text,
        int? length,
        DateTime capturedAtUtc)
    {
        DefaultText = defaultText;
        ItemType = itemType;
        SourceProcessPath = sourceProcessPath;
        ProcessName = processName;
        GroupId = groupId;
        GroupTitle = groupTitle;
        Title = title;
        Text = text;
        Length = length;
        CapturedAtUtc = capturedAtUtc;
    }

    /// <summary>Normalized default search text including title, text, paths, and previews.</summary>
    public string DefaultText { get; }

    /// <summary>Canonical item type such as <c>Text</c>, <c>Image</c>, or <c>File</c>.</summary>
    public string ItemType { get; }

    /// <summary>Source process path from the clipboard snapshot, when available.</summary>
    public string? SourceProcessPath { get; }

    /// <summary>Final component of <see cref="SourceProcessPath"/>; empty when unavailable.</summary>
    public string ProcessName { get; }

    /// <summary>Workspace group identifier from the runtime query context, when available.</summary>
    public string? GroupId { get; }

    /// <summary>Workspace group title from the runtime query context, when available.</summary>
    public string? GroupTitle { get; }

    /// <summary>User-visible item title for text or custom-format records.</summary>
    public string? Title { get; }

    /// <summary>Original text for text items; null for image, file, and custom-format records.</summary>
    public string? Text { get; }

    /// <summary>Original-text length in UTF-16 characters for text items.</summary>
    public int? Length { get; }

    /// <summary>Immutable clipboard-capture timestamp in UTC.</summary>
    public DateTime CapturedAtUtc { get; }

    /// <summary>
    /// Creates an immutable search document for one clipboard item.
    /// </summary>
    /// <param name="item">The clipboard item to represent.</param>
    /// <param name="context">Optional runtime workspace metadata.</param>
    /// <returns>A document with normalized query views.</returns>
    public static ClipboardSearchDocument Create(ClipboardItem item, ClipboardQueryContext? context = null)
    {
        return Create(item, context, includeDefaultText: true);
    }

    /// <summary>
    /// Passing false skips building the free-search text. DefaultText is then empty, and plain
    /// search words cannot match it.
    /// </summary>
    internal static ClipboardSearchDocument Create(
        ClipboardItem item,
        ClipboardQueryContext? context,
        bool includeDefaultText)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Whitespace-only paths become null and the rest are trimmed, so later checks only need to
        // test for null.
        string? sourceProcessPath = string.IsNullOrWhiteSpace(item.SourceProcessPath)
            ? null
            : item.SourceProcessPath.Trim();
        string processName = GetProcessName(sourceProcessPath);
        // Only text and custom-format items have titles, and blank titles become null.
        string? title = item switch
        {
            TextClipboardItem titledText => NullIfEmpty(titledText.Title),
            CustomFormatClipboardItem custom => NullIfEmpty(custom.Title),
            _ => null
        };
        // Text and its UTF-16 length exist only for text items. Length stays null otherwise, which
        // makes every length clause fail.
        string? text = item is TextClipboardItem textItem ? textItem.Text : null;

        return new ClipboardSearchDocument(
            includeDefaultText ? CreateDefaultText(item) : string.Empty,
            item.ItemType,
            sourceProcessPath,
            processName,
            NullIfEmpty(context?.GroupId),
            NullIfEmpty(context?.GroupTitle),
            title,
            text,
            text?.Length,
            item.CapturedAtUtc);
    }

    /// <summary>
    /// Returns the values that a field's text and regex clauses look at, skipping missing ones.
    /// Process gives the path and then the file name, and Group gives the id and then the title
    /// with blanks removed. Fields with no text view, such as Length, give no values.
    /// </summary>
    internal IEnumerable<string> GetTextValues(ClipboardQueryField field)
    {
        return field switch
        {
            ClipboardQueryField.Search => [DefaultText],
            ClipboardQueryField.Process => ProcessName.Length == 0
                ? SourceProcessPath is null ? [] : [SourceProcessPath]
                : SourceProcessPath is null ? [ProcessName] : [SourceProcessPath, ProcessName],
            ClipboardQueryField.Source => SourceProcessPath is null ? [] : [SourceProcessPath],
            ClipboardQueryField.Group => new[] { GroupId, GroupTitle }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!),
            ClipboardQueryField.Title => Title is null ? [] : [Title],
            ClipboardQueryField.Text => Text is null ? [] : [Text],
            _ => []
        };
    }

    /// <summary>
    /// Builds the free-search text: title and text for text items, file paths for file items,
    /// nothing for images, and for custom-format items the title followed by each preview's title,
    /// description and action. Entries are joined with single spaces, and blank entries are dropped
    /// at the outer level.
    /// </summary>
    private static string CreateDefaultText(ClipboardItem item)
    {
        return item switch
        {
            TextClipboardItem text => JoinNonEmpty(text.Title, text.Text),
            FileClipboardItem file => JoinNonEmpty(file.FilePaths ?? []),
            ImageClipboardItem => string.Empty,
            CustomFormatClipboardItem custom => JoinNonEmpty([
                custom.Title,
                .. (custom.PreviewItems ?? [])
                    .OfType<CustomFormatPreviewItem>()
                    .Select(preview => string.Join(" ", preview.Title, preview.Description, preview.Action))]),
            _ => string.Empty
        };
    }

    private static string JoinNonEmpty(params string?[] values)
    {
        return JoinNonEmpty((IEnumerable<string?>)values);
    }

    private static string JoinNonEmpty(IEnumerable<string?> values)
    {
        return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Takes the last segment after splitting on either kind of slash, ignoring empty segments. So
    /// `C:\Tools\app.exe` gives `app.exe`, and a trailing slash is skipped.
    /// </summary>
    private static string GetProcessName(string? sourceProcessPath)
    {
        if (string.IsNullOrWhiteSpace(sourceProcessPath))
            return string.Empty;

        return sourceProcessPath.Trim()
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault() ?? string.Empty;
    }
}
