/*
 * The launcher's settings in the form DefaultSearchCatalog builds from: which sources are on, their
 * catalogs and limits, and the window texts and callbacks. Validate rejects out-of-range values
 * before any provider is built; the Snapshot methods copy each list so later edits can't reach a
 * built catalog; CreateBrowserRequest gives the browser cache's read request.
 */
using ValroTra.UI.Windows;
using ValroTra.Utilities.Win32;

namespace ValroTra.Applications.Search;

/// <summary>默认启动器的来源开关、目录、上限与窗口选项。</summary>
public sealed class DefaultSearchOptions
{
    /// <summary>
    /// Every built-in source defaults to on. Validate reads only one of these switches,
    /// IncludeUrlSearch, and uses it to decide whether to check WebSearchUrlTemplate.
    /// </summary>
    public bool IncludeCalculator { get; set; } = true;
    public bool IncludeThousandsFormat { get; set; } = true;
    public bool IncludeChineseUppercase { get; set; } = true;
    public bool IncludeUnitConversion { get; set; } = true;
    public bool IncludeFileSearch { get; set; } = true;
    public bool IncludeUrlSearch { get; set; } = true;
    public bool IncludeTextSearch { get; set; } = true;
    public bool IncludeCurrentClipboard { get; set; } = true;
    public bool IncludeClipboardHistory { get; set; } = true;
    public bool IncludeClipboardCommon { get; set; } = true;
    public bool IncludeBrowserBookmarks { get; set; } = true;
    public bool IncludeBrowserHistory { get; set; } = true;
    public bool IncludeIpSearch { get; set; } = true;

    /// <summary>
    /// CreateBrowserRequest turns a null name into an empty string, so the reader never receives
    /// null here.
    /// </summary>
    public string BrowserName { get; set; } = string.Empty;
    /// <summary>
    /// Validate keeps this between 1 and BrowserCatalogReader.MaxHistoryDays, and keeps both item
    /// limits below between 1 and BrowserCatalogReader.MaxItemLimit. A fresh instance passes
    /// Validate only while these defaults stay inside those bounds.
    /// </summary>
    public int BrowserHistoryDays { get; set; } = 90;
    public int MaxBrowserHistoryItems { get; set; } = 10_000;
    public int MaxBookmarkItems { get; set; } = 10_000;

    /// <summary>打开搜索前的前台窗口，交给浏览器桥确定目标浏览器。</summary>
    public nint PreferredWindow { get; set; }

    /// <summary>为 <see langword="null"/> 时文件搜索使用默认目录；空数组表示不搜索任何目录。</summary>
    public string[]? FileRoots { get; set; }
    /// <summary>
    /// In FileSystemSearchProvider, a non-empty roots array replaces the plain path list. An empty
    /// roots array falls back to that path list instead.
    /// </summary>
    public FileSystemSearchRoot[]? FileRootOptions { get; set; }
    public int MaxFileScanEntries { get; set; } = 20_000;
    public int MaxFileResults { get; set; } = 50;
    public int MaxRecentResults { get; set; } = 20;

    public IReadOnlyList<SearchResultItem>? UrlItems { get; set; }
    public IReadOnlyList<SearchResultItem>? TextItems { get; set; }
    public IReadOnlyList<string>? SourceOrder { get; set; }
    /// <summary>
    /// Validate checks this template only through UrlSearchTemplate.TryNormalize and discards the
    /// normalized text. The value stored here is therefore the one used later.
    /// </summary>
    public string WebSearchUrlTemplate { get; set; } = "https://www.bing.com/search?q={searchText}";
    public IReadOnlyList<ISearchProvider>? AdditionalProviders { get; set; }

    public string Title { get; set; } = "搜索";
    public string Placeholder { get; set; } = "输入关键词";
    public string InitialQuery { get; set; } = string.Empty;
    public string SearchTitle { get; set; } = "全部";
    public object? SearchIcon { get; set; } = "fa:Solid_Search";
    public string Scope { get; set; } = string.Empty;
    /// <summary>
    /// Must be at least 1. Validate throws ArgumentOutOfRangeException for zero or a negative
    /// value.
    /// </summary>
    public int MaxResults { get; set; } = 100;
    public bool SearchOnEmptyQuery { get; set; } = true;
    /// <summary>
    /// A zero debounce passes Validate, but a zero ProviderTimeout does not. The timeout must be
    /// strictly positive.
    /// </summary>
    public TimeSpan DebounceInterval { get; set; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan ProviderTimeout { get; set; } = TimeSpan.FromSeconds(3);
    public bool HideOnResultInvoked { get; set; } = true;
    public bool ClearQueryOnHide { get; set; } = true;
    public bool IsPinned { get; set; }
    public WindowLocation Location { get; set; } = WindowLocation.UpperCenter;
    public string EmptyQueryText { get; set; } = string.Empty;
    public string NoResultsText { get; set; } = "没有找到匹配结果";
    public string LoadingText { get; set; } = string.Empty;
    public string SearchFailedText { get; set; } = "搜索失败，请重试";

    /// <summary>为 true 时先执行结果自身的动作（打开、复制），再调用自定义回调。</summary>
    public bool ExecuteBuiltInResults { get; set; } = true;
    public Func<SearchResultItem, string, Task>? OnSelectedAsync { get; set; }
    public Action<SearchResultItem, string>? OnSelected { get; set; }
    public Action<SearchProviderFailure>? ProviderFailed { get; set; }
    public Action<Exception>? SearchFailed { get; set; }
    public Action<Exception>? InteractionFailed { get; set; }

    /// <summary>已配置文件目录（哪怕为空）时为 true；此时不再回退到默认目录。</summary>
    public bool HasFileRoots => FileRoots is not null || FileRootOptions is not null;

    /// <summary>检查上限与模板；不合法时抛出 <see cref="ArgumentException"/>。</summary>
    public void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxResults);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxFileScanEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxFileResults);
        // MaxRecentResults is the only limit allowed to be zero. At zero,
        // FileSystemSearchProvider.ListRecent returns an empty set, so an empty query lists
        // nothing.
        ArgumentOutOfRangeException.ThrowIfNegative(MaxRecentResults);
        if (ProviderTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(ProviderTimeout));
        if (DebounceInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(DebounceInterval));
        // The `is < 1 or > max` pattern accepts both ends of the range. For example, 1 and
        // MaxHistoryDays both pass, while 0 throws.
        if (BrowserHistoryDays is < 1 or > BrowserCatalogReader.MaxHistoryDays)
            throw new ArgumentOutOfRangeException(nameof(BrowserHistoryDays));
        if (MaxBrowserHistoryItems is < 1 or > BrowserCatalogReader.MaxItemLimit)
            throw new ArgumentOutOfRangeException(nameof(MaxBrowserHistoryItems));
        if (MaxBookmarkItems is < 1 or > BrowserCatalogReader.MaxItemLimit)
            throw new ArgumentOutOfRangeException(nameof(MaxBookmarkItems));
        // The template is only checked while URL search is on. A template that fails TryNormalize
        // is accepted as long as IncludeUrlSearch is false.
        if (IncludeUrlSearch && !UrlSearchTemplate.TryNormalize(WebSearchUrlTemplate, out _))
            throw new ArgumentException("网页搜索地址必须是 HTTP 或 HTTPS 地址，且只支持 {searchText} 占位符。", nameof(WebSearchUrlTemplate));
        // A null AdditionalProviders list counts as empty, but a null entry inside it throws. The
        // text and URL item snapshots behave differently: they drop null entries without an error.
        if ((AdditionalProviders ?? []).Any(static provider => provider is null))
            throw new ArgumentException("附加搜索提供器不能为 null。", nameof(AdditionalProviders));
    }

    /// <summary>
    /// A null list and an empty list both come back as an empty array. Any check that depends on
    /// whether roots were configured must therefore use HasFileRoots and not the snapshot's length.
    /// Only the array is new; its elements are the same references as before.
    /// </summary>
    public string[] SnapshotFileRoots() => [.. FileRoots ?? []];

    public FileSystemSearchRoot[] SnapshotFileRootOptions() => [.. FileRootOptions ?? []];

    /// <summary>
    /// Null items are filtered out here. For example, a list of [a, null, b] becomes a two-item
    /// array.
    /// </summary>
    public SearchResultItem[] SnapshotTextItems() => [.. (TextItems ?? []).Where(static item => item is not null)];

    public SearchResultItem[] SnapshotUrlItems() => [.. (UrlItems ?? []).Where(static item => item is not null)];

    public ISearchProvider[] SnapshotAdditionalProviders() => [.. AdditionalProviders ?? []];

    public string[] SnapshotSourceOrder() => [.. SourceOrder ?? []];

    /// <summary>书签与历史共用的读取请求。</summary>
    public BrowserCatalogReadRequest CreateBrowserRequest() => new()
    {
        BrowserName = BrowserName ?? string.Empty,
        PreferredWindow = PreferredWindow,
        IncludeBookmarks = IncludeBrowserBookmarks,
        IncludeHistory = IncludeBrowserHistory,
        HistoryDays = BrowserHistoryDays,
        MaxHistoryItems = MaxBrowserHistoryItems,
        MaxBookmarkItems = MaxBookmarkItems,
    };
}
