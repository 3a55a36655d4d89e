/*
 * The records that travel between the browser catalog reader, the cache and the search providers:
 * the read request, one bookmark, the browser connection a read came from, the result of one read
 * and the immutable snapshot the cache publishes.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>一次书签与历史读取的配置；按值比较，决定缓存是否可复用。</summary>
public sealed record BrowserCatalogReadRequest
{
    /// <summary>浏览器进程名，如 chrome、msedge；为空时由浏览器桥自行选择。</summary>
    public string BrowserName { get; init; } = string.Empty;

    /// <summary>打开搜索前位于前台的窗口，用于确定目标浏览器；比较配置时忽略。</summary>
    public nint PreferredWindow { get; init; }

    public bool IncludeBookmarks { get; init; } = true;

    public bool IncludeHistory { get; init; } = true;

    public int HistoryDays { get; init; } = 90;

    public int MaxHistoryItems { get; init; } = 10_000;

    public int MaxBookmarkItems { get; init; } = 10_000;
}

/// <summary>一个浏览器书签及其所在文件夹路径。</summary>
public sealed record BrowserBookmarkEntry(string Title, string Url, IReadOnlyList<string> FolderPath);

/// <summary>一次读取所连接的浏览器、进程、配置环境与连接标识。</summary>
public sealed record BrowserCatalogTargetIdentity(
    string BrowserName,
    int ProcessId,
    string EnvironmentName,
    Guid ConnectionId)
{
    /// <summary>该连接自身报告的错误；没有时为 <see langword="null"/>。</summary>
    public string? Error { get; init; }

    /// <summary>复制一个连接标识，使快照不与读取结果共享同一实例。</summary>
    public static BrowserCatalogTargetIdentity FromIdentity(BrowserCatalogTargetIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return identity with { };
    }
}

/// <summary>
/// 一次读取的结果。单个来源失败或被截断时，另一来源仍然保留；<see cref="Error"/> 汇总两者的错误与截断说明。
/// </summary>
public sealed record BrowserCatalogReadResult(
    BrowserCatalogTargetIdentity? Target,
    IReadOnlyList<BrowserBookmarkEntry>? Bookmarks,
    IReadOnlyList<BrowserHistoryEntry>? History,
    string? BookmarkError,
    string? HistoryError,
    bool BookmarkTruncated,
    bool HistoryTruncated)
{
    /// <summary>已整理好的历史记录；为 <see langword="null"/> 时缓存从 <see cref="History"/> 整理。</summary>
    public IReadOnlyList<BrowserHistoryEntry>? HistoryEntries { get; init; }

    /// <summary>读取完成的时间。</summary>
    public DateTimeOffset RefreshedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>两个来源的错误与截断说明，以分号连接；都没有时为 <see langword="null"/>。</summary>
    public string? Error
    {
        get
        {
            string?[] messages =
            [
                BookmarkError is null ? null : "书签：" + BookmarkError,
                HistoryError is null ? null : "历史记录：" + HistoryError,
                BookmarkTruncated ? "书签超过数量上限，只读取了一部分。" : null,
                HistoryTruncated ? "历史记录超过数量上限，只读取了最近的一部分。" : null,
            ];
            string text = string.Join("；", messages.Where(static message => message is not null));
            return text.Length == 0 ? null : text;
        }
    }
}

/// <summary>
/// 缓存发布的不可变快照。设置书签或历史时同时生成对应的搜索结果，因此 <c>with</c> 复制不会带着旧结果。
/// </summary>
public sealed record BrowserCatalogCacheSnapshot
{
    private readonly IReadOnlyList<BrowserBookmarkEntry> _bookmarks = [];
    private readonly IReadOnlyList<BrowserHistoryEntry> _history = [];

    public BrowserCatalogReadRequest? Request { get; init; }

    public BrowserCatalogTargetIdentity? Target { get; init; }

    public IReadOnlyList<BrowserBookmarkEntry> Bookmarks
    {
        get => _bookmarks;
        init
        {
            _bookmarks = value ?? [];
            BookmarkSearchItems = BrowserCatalogSearchProvider.ProjectBookmarks(_bookmarks);
        }
    }

    public IReadOnlyList<BrowserHistoryEntry> History
    {
        get => _history;
        init
        {
            _history = value ?? [];
            HistorySearchItems = BrowserCatalogSearchProvider.ProjectHistory(_history);
        }
    }

    public string? Error { get; init; }

    public string? RefreshError { get; init; }

    public bool IsRefreshing { get; init; }

    public bool IsCanceled { get; init; }

    public long DataVersion { get; init; }

    public DateTimeOffset? LastAttemptUtc { get; init; }

    public DateTimeOffset? LastSuccessUtc { get; init; }

    public int BookmarkCount => _bookmarks.Count;

    public int HistoryCount => _history.Count;

    public IReadOnlyList<SearchResultItem> BookmarkSearchItems { get; private init; } = [];

    public IReadOnlyList<SearchResultItem> HistorySearchItems { get; private init; } = [];
}
