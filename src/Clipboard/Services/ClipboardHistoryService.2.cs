/*
 * Keeps the clipboard history list in order. New captures go to the front, and a capture whose
 * content matches an existing entry moves that entry back to the front with refreshed data. When
 * unpinned entries exceed the limit, they are trimmed from the end, and the removed items are
 * returned to the caller. Recent items are listed with pinned entries first. Search calls delegate
 * to a parsed `ClipboardQuery`.
 */
using ValroTra.Clipboard;
using System.Collections.ObjectModel;
using System.IO;

namespace ValroTra.Clipboard.Services;

internal static class ClipboardHistoryService
{
    public static IReadOnlyList<ClipboardItem> GetRecentItems(
        IEnumerable<ClipboardItem> items,
        int count = 5)
    {
        // Pinned items sort first because descending order puts true before false, and newer
        // capture times come next. The count is clamped, so a count of 0 returns one item and a
        // count of 50 returns at most 20.
        return [.. items
            .OrderByDescending(item => item.IsPinned)
            .ThenByDescending(item => item.CapturedAtUtc)
            .Take(Math.Clamp(count, 1, 20))];
    }

    public static ClipboardItem AddOrPromote(ObservableCollection<ClipboardItem> items, ClipboardItem item)
    {
        ClipboardItem? duplicate = FindDuplicate(items, item);
        if (duplicate is null)
        {
            items.Insert(0, item);
            return item;
        }

        // The existing entry keeps its identity and takes the new capture's data. Removing it and
        // reinserting it at index 0 moves it to the top instead of adding a second copy.
        UpdateDuplicate(duplicate, item);
        items.Remove(duplicate);
        items.Insert(0, duplicate);
        return duplicate;
    }

    public static List<ClipboardItem> TrimToMaxItems(ObservableCollection<ClipboardItem> items, int maxItems)
    {
        List<ClipboardItem> trimmedItems = [];
        // Pinned items are not counted toward the limit and are never removed. For example, with 3
        // pinned, 7 unpinned and a limit of 5, the two unpinned items nearest the end are removed,
        // leaving 8 items.
        int unpinnedCount = items.Count(item => !item.IsPinned);

        while (unpinnedCount > maxItems)
        {
            // The unpinned item nearest the end is removed, so items near the front, where
            // AddOrPromote places entries, are kept longest.
            ClipboardItem? trimTarget = items.LastOrDefault(item => !item.IsPinned);
            if (trimTarget is null)
            {
                // With a negative limit, every unpinned item is removed, the count reaches 0 and
                // is still above the limit, and this break ends the loop.
                break;
            }

            items.Remove(trimTarget);
            trimmedItems.Add(trimTarget);
            unpinnedCount--;
        }

        return trimmedItems;
    }

    public static bool MatchesSearch(ClipboardItem item, string searchText)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The search text is parsed again on every call, and no query context is supplied.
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
        // Only items of the same type are compared. Text matches case-sensitively, and file lists
        // must have the same paths in the same order, ignoring case. An image matches only when
        // the existing hash is non-empty and equal ignoring case. A custom format needs both the
        // format and the payload equal. Other item types never match.
        return item switch
        {
            TextClipboardItem text => items.OfType<TextClipboardItem>()
                .FirstOrDefault(existing => string.Equals(existing.Text, text.Text, StringComparison.Ordinal)),
            FileClipboardItem file => items.OfType<FileClipboardItem>()
                .FirstOrDefault(existing => existing.FilePaths.SequenceEqual(
                    file.FilePaths,
                    StringComparer.OrdinalIgnoreCase)),
            ImageClipboardItem image => items.OfType<ImageClipboardItem>()
                .FirstOrDefault(existing => !string.IsNullOrEmpty(existing.ImageHash)
                    && string.Equals(existing.ImageHash, image.ImageHash, StringComparison.OrdinalIgnoreCase)),
            CustomFormatClipboardItem custom => items.OfType<CustomFormatClipboardItem>()
                .FirstOrDefault(existing => string.Equals(existing.DataFormat, custom.DataFormat, StringComparison.Ordinal)
                    && string.Equals(existing.PayloadJson, custom.PayloadJson, StringComparison.Ordinal)),
            _ => null
        };
    }

    private static void UpdateDuplicate(ClipboardItem target, ClipboardItem source)
    {
        target.CapturedAtUtc = source.CapturedAtUtc;
        target.SourceProcessPath = source.SourceProcessPath;
        target.HtmlText = source.HtmlText;

        // Type-specific fields are copied only when the source has the same type as the target,
        // which FindDuplicate's per-type matching gives.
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
                // The image path the entry already has is kept while its file still exists. The
                // new path is adopted only when the old one is blank or its file is gone.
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
