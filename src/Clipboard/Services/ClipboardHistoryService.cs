/*
 * Provides stateless helpers for the history list. They pick the most recent entries, insert a new
 * capture or move a matching earlier one to the front, trim the oldest unpinned entries past a
 * limit, and test items against a search query. AddOrPromote depends on FindDuplicate to decide
 * whether an item is new. When it is not new, UpdateDuplicate copies the fresh capture's data onto
 * the existing entry.
 */
using System.IO;
using System.Collections.ObjectModel;

namespace ValroTra.Clipboard.Services;

internal static class ClipboardHistoryService
{
    /// <summary>
    /// Pinned items come first, then newest first; count is clamped, so 0 yields 1 item and 50
    /// yields at most 20.
    /// </summary>
    public static IReadOnlyList<ClipboardItem> GetRecentItems(IEnumerable<ClipboardItem> items, int count = 5) =>
        items
            .OrderByDescending(item => item.IsPinned)
            .ThenByDescending(item => item.CapturedAtUtc)
            .Take(Math.Clamp(count, 1, 20))
            .ToArray();

    /// <summary>
    /// Returns the instance that ends up in the list; for a repeat this is the older entry, and the
    /// passed item is not added.
    /// </summary>
    public static ClipboardItem AddOrPromote(ObservableCollection<ClipboardItem> items, ClipboardItem item)
    {
        var duplicate = FindDuplicate(items, item);
        if (duplicate is null)
        {
            items.Insert(0, item);
            return item;
        }

        UpdateDuplicate(duplicate, item);
        // Removing and reinserting moves the entry to index 0.
        items.Remove(duplicate);
        items.Insert(0, duplicate);
        return duplicate;
    }

    public static List<ClipboardItem> TrimToMaxItems(ObservableCollection<ClipboardItem> items, int maxItems)
    {
        var removed = new List<ClipboardItem>();
        // Pinned items are never counted or removed, so the list can stay longer than maxItems; a
        // maxItems of zero or less removes every unpinned item.
        var removableCount = items.Count(item => !item.IsPinned);

        while (removableCount > maxItems)
        {
            // MinBy keeps the first minimum it meets, so reversing makes ties on CapturedAtUtc
            // remove the entry nearest the end of the list. Example: maxItems 2 with four unpinned
            // items removes the two oldest.
            var oldestUnpinned = items
                .Reverse()
                .Where(item => !item.IsPinned)
                .MinBy(item => item.CapturedAtUtc);

            if (oldestUnpinned is null)
                break;

            items.Remove(oldestUnpinned);
            removed.Add(oldestUnpinned);
            removableCount--;
        }

        return removed;
    }

    /// <summary>
    /// Parses the text on every call; the overload below takes a parsed query so it can be reused
    /// across many items.
    /// </summary>
    public static bool MatchesSearch(ClipboardItem item, string searchText)
    {
        ArgumentNullException.ThrowIfNull(item);

        return ClipboardQueryParser.Parse(searchText).Matches(item, null);
    }

    internal static bool MatchesSearch(
        ClipboardItem item,
        ClipboardQuery query,
        ClipboardQueryContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(query);

        return query.Matches(item, context);
    }

    public static ClipboardItem? FindDuplicate(IEnumerable<ClipboardItem> items, ClipboardItem item)
    {
        // A match requires the same item type. File paths must match in the same order and ignore
        // case. Images with an empty hash never match. Unknown types always count as new.
        return item switch
        {
            TextClipboardItem text => items
                .OfType<TextClipboardItem>()
                .FirstOrDefault(x => string.Equals(x.Text, text.Text, StringComparison.Ordinal)),
            FileClipboardItem file => items
                .OfType<FileClipboardItem>()
                .FirstOrDefault(x => x.FilePaths.SequenceEqual(file.FilePaths, StringComparer.OrdinalIgnoreCase)),
            ImageClipboardItem image => items
                .OfType<ImageClipboardItem>()
                .FirstOrDefault(x => !string.IsNullOrEmpty(x.ImageHash)
                    && string.Equals(x.ImageHash, image.ImageHash, StringComparison.OrdinalIgnoreCase)),
            CustomFormatClipboardItem custom => items
                .OfType<CustomFormatClipboardItem>()
                .FirstOrDefault(x => string.Equals(x.DataFormat, custom.DataFormat, StringComparison.Ordinal) &&
                                     string.Equals(x.PayloadJson, custom.PayloadJson, StringComparison.Ordinal)),
            _ => null
        };
    }

    private static void UpdateDuplicate(ClipboardItem target, ClipboardItem source)
    {
        target.CapturedAtUtc = source.CapturedAtUtc;
        target.SourceProcessPath = source.SourceProcessPath;
        target.SourceDevice = source.SourceDevice;
        // Combined with OR, so once either capture asks for exclusion the entry stays excluded.
        target.ExcludeFromCloudClipboard |= source.ExcludeFromCloudClipboard;
        target.HtmlText = source.HtmlText;

        switch (target)
        {
            case TextClipboardItem textTarget when source is TextClipboardItem textSource:
                textTarget.Text = textSource.Text;
                textTarget.Icon = textSource.Icon;
                break;
            case FileClipboardItem fileTarget when source is FileClipboardItem fileSource:
                fileTarget.FilePaths = fileSource.FilePaths;
                break;
            case ImageClipboardItem imageTarget when source is ImageClipboardItem imageSource:
                // The existing image path is kept unless it is blank or the file no longer exists.
                if (string.IsNullOrWhiteSpace(imageTarget.ImagePath) || !File.Exists(imageTarget.ImagePath))
                    imageTarget.ImagePath = imageSource.ImagePath;
                imageTarget.PixelWidth = imageSource.PixelWidth;
                imageTarget.PixelHeight = imageSource.PixelHeight;
                imageTarget.ImageHash = imageSource.ImageHash;
                break;
            case CustomFormatClipboardItem customTarget when source is CustomFormatClipboardItem customSource:
                customTarget.DataFormat = customSource.DataFormat;
                customTarget.Title = customSource.Title;
                customTarget.PayloadJson = customSource.PayloadJson;
                customTarget.PreviewItems = customSource.PreviewItems;
                break;
        }
    }
}
