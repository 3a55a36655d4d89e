/*
 * Turns texts received from other devices into history items. Each text gets a history id derived
 * from its source device and event id, so the same event always maps to the same id and a repeat
 * is found again. A text whose content is already in history updates that item instead of adding
 * a second one; a new text is inserted where its capture time sorts, newest first.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using ValroTra.Clipboard.Services;

namespace ValroTra.Clipboard.Sync;

internal static class ClipboardSyncHistoryImporter
{
    /// <summary>
    /// "sync-" followed by the first 32 hex digits of SHA-256 over the device and event id, for
    /// example sync-3f1c…; a different device with the same event id gives a different id.
    /// </summary>
    internal static string GetHistoryId(ClipboardSyncText text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.SourceDevice + "\n" + text.EventId));
        return "sync-" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the number of texts added or updated. An event already imported under its history id
    /// is skipped, and an existing item with the same text takes the newer capture time and the
    /// sender as its source.
    /// </summary>
    internal static int Merge(ObservableCollection<ClipboardItem> items, IEnumerable<ClipboardSyncText> texts)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(texts);
        var merged = 0;
        foreach (var text in texts)
        {
            var id = GetHistoryId(text);
            if (items.Any(item => string.Equals(item.Id, id, StringComparison.Ordinal))) continue;
            var capturedAtUtc = text.CapturedAtUtc.UtcDateTime;
            var item = ClipboardHistoryService.FindDuplicate(items, new TextClipboardItem { Text = text.Text });
            if (item is null)
            {
                item = new TextClipboardItem { Id = id, Text = text.Text, CapturedAtUtc = capturedAtUtc };
            }
            else
            {
                items.Remove(item);
                if (capturedAtUtc > item.CapturedAtUtc) item.CapturedAtUtc = capturedAtUtc;
            }
            item.SourceDevice = text.SourceDevice;
            item.SourceProcessPath = text.SourceProcessName;
            // Newest first: the item goes after every item captured at the same time or later.
            items.Insert(items.Count(candidate => candidate.CapturedAtUtc >= item.CapturedAtUtc), item);
            merged++;
        }
        return merged;
    }
}
