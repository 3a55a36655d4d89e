using System.IO;

namespace ValroTra.Clipboard;

/// <summary>
/// 读取智能剪贴板已经保存的独立记录文件，不依赖其他 Quicker 节点。
/// </summary>
public static class ClipboardLibrary
{
    /// <summary>
    /// 获取剪贴板历史记录的只读快照。
    /// </summary>
    public static IReadOnlyList<ClipboardLibraryEntry> ReadHistory()
        => Read(false, CancellationToken.None);

    /// <summary>
    /// 获取常用记录的只读快照，保留每个常用记录所在的分组。
    /// </summary>
    public static IReadOnlyList<ClipboardLibraryEntry> ReadCommon()
        => Read(true, CancellationToken.None);

    /// <summary>
    /// 异步读取剪贴板历史记录，避免调用方读取大型记录库阻塞 WPF 线程。
    /// </summary>
    public static Task<IReadOnlyList<ClipboardLibraryEntry>> ReadHistoryAsync(
        CancellationToken cancellationToken = default)
        => Task.Run(() => Read(false, cancellationToken), cancellationToken);

    /// <summary>
    /// 异步读取常用记录库，避免调用方读取大型记录库阻塞 WPF 线程。
    /// </summary>
    public static Task<IReadOnlyList<ClipboardLibraryEntry>> ReadCommonAsync(
        CancellationToken cancellationToken = default)
        => Task.Run(() => Read(true, cancellationToken), cancellationToken);

    private static IReadOnlyList<ClipboardLibraryEntry> Read(
        bool common,
        CancellationToken cancellationToken)
    {
        // Check before handing the read over to the window's dispatcher, so a cancelled call does
        // no work.
        cancellationToken.ThrowIfCancellationRequested();

        // 前台节点的状态变量由 WPF 线程维护，后台读取器不能跨线程直接读取这些集合。
        // 通过 WPF 调度器拷贝一次只读快照后，外部节点就不会与实时收集或编辑操作竞争。
        var snapshot = ClipboardWindowHost.ReadLibrarySnapshot(common, cancellationToken);
        // With no snapshot from the running window, fall back to the saved files under the default
        // root.
        return snapshot ?? ReadPersisted(
            Storage.ClipboardFileStateStore.DefaultRootDirectory,
            common,
            cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> ReadPersisted(
        string rootDirectory,
        bool common,
        CancellationToken cancellationToken = default)
    {
        // The root must be a non-blank path; Path.Combine would otherwise quietly build a relative
        // file name.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        cancellationToken.ThrowIfCancellationRequested();

        // History and common entries live in separate files, so each read touches only one of
        // them.
        var fileName = common ? "common.json" : "clipboard.json";
        var path = Path.Combine(rootDirectory, fileName);
        string json;
        try
        {
            json = Storage.ClipboardFileStateStore.ReadStateFile(path);
        }
        catch (FileNotFoundException)
        {
            // A missing file means nothing has been saved yet, so return an empty list instead of
            // failing. Other IO errors still reach the caller.
            return Array.Empty<ClipboardLibraryEntry>();
        }
        catch (DirectoryNotFoundException)
        {
            return Array.Empty<ClipboardLibraryEntry>();
        }

        // The file read may be slow, so check again before parsing the JSON.
        cancellationToken.ThrowIfCancellationRequested();
        return common
            ? SnapshotCommon(ClipboardHistoryJson.ReadCommonGroupsCollection(json), cancellationToken)
            : SnapshotHistory(ClipboardHistoryJson.ReadItems(json), cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> SnapshotHistory(
        IEnumerable<ClipboardItem> items,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var entries = new List<ClipboardLibraryEntry>();
        // Pinned entries come first, and each part is sorted newest first. For example, a pinned
        // entry from last week comes before an unpinned one from today.
        foreach (var item in items
            .OrderByDescending(static item => item.IsPinned)
            .ThenByDescending(static item => item.CapturedAtUtc))
        {
            // Check once per entry, so cancelling a large library stops quickly.
            cancellationToken.ThrowIfCancellationRequested();
            entries.Add(new ClipboardLibraryEntry(item));
        }
        return entries.AsReadOnly();
    }

    internal static IReadOnlyList<ClipboardLibraryEntry> SnapshotCommon(
        IEnumerable<CommonGroup> groups,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var entries = new List<ClipboardLibraryEntry>();
        // Groups and their items keep their stored order and are flattened into one list. Each
        // entry carries its group's ID and title.
        foreach (var group in groups)
        {
            foreach (var item in group.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                entries.Add(new ClipboardLibraryEntry(item, group.Id, group.Title));
            }
        }

        return entries.AsReadOnly();
    }
}
