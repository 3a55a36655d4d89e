/*
 * Produces read-only lists of either clipboard history or grouped common snippets. Read first asks
 * ClipboardWindowHost for a live snapshot, and loads the stored JSON file only when that call
 * returns null. Both sources then pass through two stages. The Capture methods run each item
 * through ClipboardItemSnapshot.Create and attach its group labels. ProjectCaptured then orders
 * the results and builds the entries. Cancellation is checked before each stage and on every item,
 * so a cancelled read throws instead of returning a partial list.
 */
using System.IO;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.Storage;

namespace ValroTra.Clipboard;

public static class ClipboardLibrary
{
    public static IReadOnlyList<ClipboardLibraryEntry> ReadHistory() => Read(common: false, CancellationToken.None);

    public static IReadOnlyList<ClipboardLibraryEntry> ReadCommon() => Read(common: true, CancellationToken.None);

    /// <summary>
    /// Task.Run also gets the token, so a token that is already cancelled yields a cancelled task
    /// without Read ever running.
    /// </summary>
    public static Task<IReadOnlyList<ClipboardLibraryEntry>> ReadHistoryAsync(CancellationToken cancellationToken = default) => Task.Run(() => Read(common: false, cancellationToken), cancellationToken);

    public static Task<IReadOnlyList<ClipboardLibraryEntry>> ReadCommonAsync(CancellationToken cancellationToken = default) => Task.Run(() => Read(common: true, cancellationToken), cancellationToken);

    private static IReadOnlyList<ClipboardLibraryEntry> Read(bool common, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only a null result triggers the file fallback; an empty live list is returned as it is.
        return ClipboardWindowHost.ReadLibrarySnapshot(common, cancellationToken)
            ?? ReadPersisted(ClipboardFileStateStore.DefaultRootDirectory, common, cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> ReadPersisted(string rootDirectory, bool common, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        cancellationToken.ThrowIfCancellationRequested();

        // Both lists sit side by side under the same root, for example rootDirectory plus
        // "common.json" when common is true.
        var key = common ? "common" : "clipboard";
        var path = Path.Combine(rootDirectory!, key + ".json");
        string json;
        try
        {
            json = ClipboardFileStateStore.ReadStateFile(path);
        }
        catch (FileNotFoundException)
        {
            // A missing file or directory means nothing has been saved yet, so the result is an
            // empty list; any other read error reaches the caller.
            return Array.Empty<ClipboardLibraryEntry>();
        }
        catch (DirectoryNotFoundException)
        {
            return Array.Empty<ClipboardLibraryEntry>();
        }
        // The token is checked again after the file read so that parsing is skipped once
        // cancellation has been requested.
        cancellationToken.ThrowIfCancellationRequested();

        return common
            ? SnapshotCommon(ClipboardHistoryJson.ReadCommonGroupsCollection(json), cancellationToken)
            : SnapshotHistory(ClipboardHistoryJson.ReadItems(json), cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> SnapshotHistory(IEnumerable<ClipboardItem> items, CancellationToken cancellationToken = default)
        => ProjectCaptured(CaptureHistory(items, cancellationToken), sortHistory: true, cancellationToken);

    internal static IReadOnlyList<ClipboardLibraryEntry> SnapshotCommon(IEnumerable<CommonGroup> groups, CancellationToken cancellationToken = default)
        => ProjectCaptured(CaptureCommon(groups, cancellationToken), sortHistory: false, cancellationToken);

    internal static IReadOnlyList<CapturedItem> CaptureHistory(IEnumerable<ClipboardItem> items, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new List<CapturedItem>();
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // History items belong to no group, so both group fields are empty strings rather than
            // null.
            result.Add(new CapturedItem(ClipboardItemSnapshot.Create(item), string.Empty, string.Empty));
        }
        return result.AsReadOnly();
    }

    internal static IReadOnlyList<CapturedItem> CaptureCommon(IEnumerable<CommonGroup> groups, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new List<CapturedItem>();
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every item takes its group's id and title. Groups and items keep their stored order,
            // because SnapshotCommon passes sortHistory false.
            var groupId = group.Id;
            var groupTitle = group.Title;
            foreach (var item in group.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(new CapturedItem(ClipboardItemSnapshot.Create(item), groupId, groupTitle));
            }
        }
        return result.AsReadOnly();
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> ProjectCaptured(IEnumerable<CapturedItem> captured, bool sortHistory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // History puts pinned items first, since true sorts above false when descending, and then
        // the newest CapturedAtUtc first. Ties keep their input order because LINQ ordering is
        // stable.
        var ordered = sortHistory
            ? captured.OrderByDescending(static value => value.Item.IsPinned).ThenByDescending(static value => value.Item.CapturedAtUtc)
            : captured;
        var result = new List<ClipboardLibraryEntry>();
        foreach (var value in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This uses the internal constructor, which does not call ClipboardItemSnapshot.Create
            // again because the Capture stage already did.
            result.Add(new ClipboardLibraryEntry(value));
        }
        return result.AsReadOnly();
    }

    internal sealed record CapturedItem(ClipboardItem Item, string GroupId, string GroupTitle);
}
