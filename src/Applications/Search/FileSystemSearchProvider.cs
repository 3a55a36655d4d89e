/*
 * Finds files and folders under the chosen roots whose names match the query. The roots are walked
 * breadth first on the thread pool, each one recursively or not as its options say, and the walk
 * stops after a fixed number of entries or matches; either limit marks the result as limited. An
 * empty query lists the most recently used documents instead.
 */
using System.IO;
using System.Runtime.InteropServices;
using ValroTra.UI.Windows;
using ValroTra.Utilities;

namespace ValroTra.Applications.Search;

/// <summary>在选定目录中按名称查找文件和文件夹，空查询时列出最近使用的文件。</summary>
public sealed class FileSystemSearchProvider : ISearchProvider
{
    /// <summary>
    /// Each folder is listed one level at a time, and Scan's queue does the recursion itself. This
    /// lets Scan apply each root's subdirectory option and skip reparse points. Hidden and system
    /// entries, and folders that can't be read, are skipped. ListRecent uses the same options for
    /// the Recent folder.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        RecurseSubdirectories = false,
    };

    /// <summary>
    /// The array order is the order in which roots are queued, so earlier roots are walked first
    /// and fill the result cap first.
    /// </summary>
    private readonly FileSystemSearchRoot[] _roots;
    private readonly int _maxScanEntries;
    private readonly int _maxFileResults;
    private readonly int _maxRecentResults;

    /// <param name="rootPaths">要递归搜索的目录；为 <see langword="null"/> 时使用 <see cref="GetDefaultRoots"/>。</param>
    /// <param name="roots">带子目录选项的目录；非空时代替 <paramref name="rootPaths"/>。</param>
    public FileSystemSearchProvider(
        string[]? rootPaths = null,
        int maxScanEntries = 20_000,
        int maxFileResults = 50,
        int maxRecentResults = 20,
        int priority = 70,
        FileSystemSearchRoot[]? roots = null)
    {
        // maxRecentResults may be zero, which turns the empty-query list off. The other two limits
        // must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxScanEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxFileResults);
        ArgumentOutOfRangeException.ThrowIfNegative(maxRecentResults);
        // The roots array wins only when it has at least one element. An empty roots array falls
        // back to rootPaths, and a null rootPaths falls back to GetDefaultRoots. Each of those
        // paths is wrapped with new FileSystemSearchRoot(path). An empty rootPaths array therefore
        // yields no roots at all.
        _roots = roots is { Length: > 0 }
            ? [.. roots]
            : [.. (rootPaths ?? GetDefaultRoots()).Select(static path => new FileSystemSearchRoot(path))];
        _maxScanEntries = maxScanEntries;
        _maxFileResults = maxFileResults;
        _maxRecentResults = maxRecentResults;
        Priority = priority;
    }

    public string Id => SearchSourceOrder.Files;

    public int Priority { get; }

    /// <summary>桌面、文档与下载目录中存在的那些。</summary>
    public static IEnumerable<string> GetDefaultRoots()
    {
        // If the profile path is empty, the Downloads candidate becomes an empty string, which the
        // Length check drops. Distinct merges candidates that differ only in letter case.
        // Directory.Exists runs when the sequence is enumerated; the constructor does this at once
        // through its spread.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            profile.Length == 0 ? string.Empty : Path.Combine(profile, "Downloads"),
        ];
        return candidates
            .Where(static path => path.Length > 0 && Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The argument check and the first cancellation check throw synchronously. The walk then
        // runs on the thread pool, and passing the token to Task.Run cancels the task if it hasn't
        // started yet. SearchProviderResultSet is returned directly as the item list.
        return Task.Run<IReadOnlyList<SearchResultItem>>(
            () => request.IsEmptyQuery ? ListRecent(cancellationToken) : Scan(request, cancellationToken),
            cancellationToken);
    }

    private SearchProviderResultSet Scan(SearchRequest request, CancellationToken cancellationToken)
    {
        var results = new List<SearchResultItem>();
        // Only roots that exist when the scan starts are queued. Because the walk is breadth
        // first, shallow matches are found before deep ones and take the result slots first.
        var pending = new Queue<(string Path, bool Recurse)>(
            _roots.Where(static root => Directory.Exists(root.Path)).Select(static root => (root.Path, root.IncludeSubdirectories)));
        // Overlapping recursive roots, such as a folder and one of its parents, can reach the same
        // entry twice. This set reports each path once, ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0;
        while (pending.TryDequeue(out var folder))
        {
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(folder.Path).EnumerateFileSystemInfos("*", ListOptions);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A folder that vanished or can't be read is skipped, and the walk moves on to the
                // next queued folder.
                continue;
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every entry counts, whether or not it matches, across all folders. With the
                // default 20 000, the 20 001st entry stops the walk before it is even scored.
                if (++scanned > _maxScanEntries)
                {
                    return new SearchProviderResultSet(results, isLimited: true);
                }

                var isFolder = entry is DirectoryInfo;
                // Only folders from recursive roots are queued, and they inherit recursion.
                // Junctions and symbolic links are not followed, so a link that points back up the
                // tree can't make the queue loop.
                if (isFolder && folder.Recurse && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    pending.Enqueue((entry.FullName, true));
                }

                // Only the name is matched: the full path would let every entry under a matching
                // folder through.
                if (!request.CompiledQuery.Score(new SearchResultItem(entry.Name)).IsMatch || !seen.Add(entry.FullName))
                {
                    continue;
                }

                results.Add(CreateItem(entry.FullName, entry.Name, isFolder));
                // The walk stops as soon as the cap is reached and reports the set as limited,
                // even if no further match exists. For example, with a cap of 50, the 50th match
                // returns immediately.
                if (results.Count >= _maxFileResults)
                {
                    return new SearchProviderResultSet(results, isLimited: true);
                }
            }
        }

        return new SearchProviderResultSet(results, isLimited: false);
    }

    /// <summary>
    /// 系统“最近使用”文件夹中仍然存在的目标，按快捷方式的修改时间从新到旧；打开时经由快捷方式启动。
    /// </summary>
    private SearchProviderResultSet ListRecent(CancellationToken cancellationToken)
    {
        string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        // A zero limit, or a missing Recent folder, gives an empty set that is not marked limited.
        if (_maxRecentResults == 0 || recent.Length == 0 || !Directory.Exists(recent))
        {
            return new SearchProviderResultSet([], isLimited: false);
        }

        var results = new List<SearchResultItem>();
        // OrderByDescending reads and sorts every shortcut before the first one is opened, so the
        // newest shortcuts are tried first.
        foreach (var shortcut in new DirectoryInfo(recent).EnumerateFiles("*.lnk", ListOptions).OrderByDescending(static file => file.LastWriteTimeUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cap is checked before the next shortcut is read. With a cap of 20, twenty valid
            // targets followed by no more shortcuts return unlimited. A 21st shortcut makes the
            // set limited even if its target would have been missing.
            if (results.Count == _maxRecentResults)
            {
                return new SearchProviderResultSet(results, isLimited: true);
            }

            string target;
            try
            {
                using var link = new ShellLink(shortcut.FullName);
                target = link.TargetPath;
            }
            catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException)
            {
                // A shortcut that can't be read is skipped and doesn't count toward the cap, just
                // like one whose target no longer exists.
                continue;
            }

            var isFolder = Directory.Exists(target);
            if (isFolder || File.Exists(target))
            {
                // The trailing separator is trimmed first so that a folder target ending in a
                // separator gets its folder name instead of an empty name.
                results.Add(CreateItem(target, Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar)), isFolder, launchPath: shortcut.FullName));
            }
        }

        return new SearchProviderResultSet(results, isLimited: false);
    }

    private static SearchResultItem CreateItem(string path, string name, bool isFolder, string? launchPath = null)
        => new(name, new ApplicationSearchTarget(isFolder ? ApplicationSearchResultKind.Folder : ApplicationSearchResultKind.File, path) { LaunchPath = launchPath })
        {
            // Scanned entries and recent entries both build StableKey from the target path. The
            // same file therefore gets the same key from either branch.
            Description = launchPath is null ? path : "最近使用 · " + path,
            DataType = isFolder ? "文件夹" : "文件",
            Hint = "打开",
            Icon = isFolder ? "fa:Regular_FolderOpen:#B58B48" : "fa:Regular_FileAlt:#5D7694",
            StableKey = "file:" + path,
            Keywords = [name]
        };
}
