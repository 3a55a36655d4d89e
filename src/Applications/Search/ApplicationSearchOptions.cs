/*
 * The launcher's complete configuration: the window texts and behaviour that SearchWindowOptions
 * takes, plus the providers and the rules the runner applies to them (scope, preset filter,
 * priority overrides, timeout and failure callbacks). ApplicationSearchRunner turns it into the
 * window's options.
 */
using ValroTra.UI.Windows;
using ValroTra.Utilities.Win32;

namespace ValroTra.Applications.Search;

/// <summary>启动器搜索配置：窗口选项，以及提供器与运行规则。</summary>
public sealed class ApplicationSearchOptions
{
    public string Title { get; init; } = "搜索";

    public string Placeholder { get; init; } = "输入关键词";

    public string InitialQuery { get; init; } = string.Empty;

    public string SearchTitle { get; init; } = "全部";

    public object? SearchIcon { get; init; } = "fa:Solid_Search";

    public IReadOnlyList<SearchInputPreset> InputPresets { get; init; } = [];

    /// <summary>按提供器 Id（忽略大小写）覆盖其 <see cref="ISearchProvider.Priority"/>。</summary>
    public IReadOnlyDictionary<string, int>? ProviderPriorityOverrides { get; init; }

    public SearchToolbarAction? ToolbarAction { get; init; }

    public Func<SearchWindow, System.Windows.Controls.ContextMenu?>? SearchHeaderContextMenuFactory { get; init; }

    public Func<SearchWindow, SearchResultItem, string, System.Windows.Controls.ContextMenu?>? ResultContextMenuFactory { get; init; }

    /// <summary>决定一个提供器是否参与当前搜索标题下的搜索；为 <see langword="null"/> 时全部参与。</summary>
    public Func<ISearchProvider, string, bool>? ProviderFilter { get; init; }

    public string Scope { get; init; } = string.Empty;

    public IReadOnlyList<ISearchProvider> Providers { get; init; } = [];

    public int MaxResults { get; init; } = 100;

    public bool SearchOnEmptyQuery { get; init; } = true;

    public TimeSpan DebounceInterval { get; init; } = TimeSpan.FromMilliseconds(150);

    /// <summary>单个提供器的最长用时；超时按失败处理，其余来源照常显示。</summary>
    public TimeSpan ProviderTimeout { get; init; } = TimeSpan.FromSeconds(3);

    public bool HideOnResultInvoked { get; init; } = true;

    public bool ClearQueryOnHide { get; init; } = true;

    public bool IsPinned { get; init; }

    public WindowLocation Location { get; init; } = WindowLocation.UpperCenter;

    public string EmptyQueryText { get; init; } = string.Empty;

    public string NoResultsText { get; init; } = "没有找到匹配结果";

    public string LoadingText { get; init; } = string.Empty;

    public string SearchFailedText { get; init; } = "搜索失败，请重试";

    public Func<SearchResultItem, string, Task>? OnSelectedAsync { get; init; }

    public Action<SearchProviderFailure>? ProviderFailed { get; init; }

    public Action<Exception>? SearchFailed { get; init; }

    public Action<Exception>? InteractionFailed { get; init; }
}
