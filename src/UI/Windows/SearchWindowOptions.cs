/*
 * Defines the building blocks of a search window: preset input buttons and a toolbar button whose
 * callbacks receive the window, result items with a hint, a stable key and extra match keywords,
 * and the window configuration. The configuration is built either from an async search callback or
 * from a fixed item list. For a fixed list it stores its own callback that filters and ranks the
 * list in the background, capped at MaxResultCount. An optional incremental SearchUpdatesAsync
 * stream can be set alongside. Every collection passed to an init setter is copied into an array
 * and rejected if it holds a null entry.
 */
using ValroTra.UI;
using ValroTra.UI.Models;
using ValroTra.Utilities.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 搜索窗口左侧快捷输入按钮。
    /// </summary>
    public sealed class SearchInputPreset
    {
        /// <summary>
        /// Only the title and the callback are set here; IsEnabled, Icon, ToolTip and CategoryKey
        /// come from an object initializer. The callback receives the window and a string when the
        /// preset runs.
        /// </summary>
        public SearchInputPreset(string title, Action<SearchWindow, string> execute)
        {
            // A title that is null, empty or only whitespace throws, so every preset shows visible
            // text.
            ArgumentException.ThrowIfNullOrWhiteSpace(title);
            ArgumentNullException.ThrowIfNull(execute);
            Title = title;
            Execute = execute;
        }

        /// <summary>
        /// 按钮是否可用。
        /// </summary>
        public bool IsEnabled { get; init; } = true;

        /// <summary>
        /// 按钮标题。
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// 按钮图标。
        /// </summary>
        public object? Icon { get; init; }

        /// <summary>
        /// 按钮提示。
        /// </summary>
        public string? ToolTip { get; init; }

        /// <summary>
        /// 所属分类标识。
        /// </summary>
        public string? CategoryKey { get; init; }

        /// <summary>
        /// 执行按钮。
        /// </summary>
        public Action<SearchWindow, string> Execute { get; }
    }

    /// <summary>
    /// 搜索窗口顶栏右侧工具按钮。
    /// </summary>
    public sealed class SearchToolbarAction
    {
        public SearchToolbarAction(object icon, string toolTip, Action<SearchWindow> execute)
        {
            // The icon is checked before the tooltip, so a call where both are invalid reports the
            // null icon first.
            Icon = icon ?? throw new ArgumentNullException(nameof(icon));
            // An empty or whitespace-only tooltip is rejected as well as null, so the button
            // always has hover text.
            ArgumentException.ThrowIfNullOrWhiteSpace(toolTip);
            ToolTip = toolTip;
            Execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// 按钮图标。支持字符串格式与一般 UIElement。
        /// </summary>
        public object Icon { get; }

        /// <summary>
        /// 按钮提示。
        /// </summary>
        public string ToolTip { get; }

        /// <summary>
        /// 执行按钮。
        /// </summary>
        public Action<SearchWindow> Execute { get; }
    }

    /// <summary>
    /// 浮窗搜索结果对象。
    /// </summary>
    public sealed class SearchResultItem : CommonItem
    {
        /// <summary>
        /// The title and the optional data pass unchanged to the CommonItem base constructor; Hint,
        /// StableKey and Keywords are optional init properties.
        /// </summary>
        public SearchResultItem(string title, object? data = null) : base(title, data)
        {
        }

        /// <summary>
        /// 次要提示。
        /// </summary>
        public string? Hint { get; init; }

        /// <summary>
        /// 业务稳定标识。
        /// </summary>
        public string? StableKey { get; init; }

        /// <summary>
        /// Starting with an empty collection means Keywords is never null, even when no initializer
        /// sets it.
        /// </summary>
        private IReadOnlyList<string> _keywords = [];

        /// <summary>
        /// 外部补充的匹配关键词。
        /// 通常用于连接串水印、简称、拼音缩写等不直接展示但需要参与搜索的文本。
        /// </summary>
        public IReadOnlyList<string> Keywords
        {
            get => _keywords;
            init
            {
                ArgumentNullException.ThrowIfNull(value);
                // Copying into a new array fixes the keyword list when the item is built, so later
                // changes to the caller's collection have no effect. The null check then runs on
                // the copy, so a lazy sequence is enumerated only once.
                string[] keywords = [.. value];
                // A single null entry rejects the whole set, and no keywords are stored.
                if (keywords.Any(keyword => keyword is null))
                {
                    throw new ArgumentException("附加关键词集合不能包含 null。", nameof(Keywords));
                }
                _keywords = keywords;
            }
        }
    }

    /// <summary>
    /// 浮窗搜索窗口配置。
    /// </summary>
    public sealed class SearchWindowOptions
    {
        /// <summary>
        /// Only the item-list constructor sets this; with the callback constructor it stays null.
        /// </summary>
        private readonly IReadOnlyList<SearchResultItem>? _localItems;
        /// <summary>
        /// The empty default means InputPresets is never null when no initializer sets it.
        /// </summary>
        private IReadOnlyList<SearchInputPreset> _inputPresets = [];

        /// <summary>
        /// The callback gets two strings and a cancellation token and returns the full result list;
        /// it is stored exactly as given.
        /// </summary>
        public SearchWindowOptions(
            Func<string, string, CancellationToken, Task<IReadOnlyList<SearchResultItem>>> searchAsync)
        {
            SearchAsync = searchAsync ?? throw new ArgumentNullException(nameof(searchAsync));
        }

        public SearchWindowOptions(IEnumerable<SearchResultItem> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            // The items are taken once as a snapshot, so items added to the source sequence later
            // never show up in searches.
            SearchResultItem[] allItems = [.. items];
            // Any null item throws, so the local search never has to handle null entries.
            if (allItems.Any(item => item is null))
            {
                throw new ArgumentException("搜索结果集合不能包含 null。", nameof(items));
            }

            _localItems = allItems;
            // The stored callback ignores the second string argument. It reads MaxResultCount only
            // when a search runs, so a value set in an object initializer after this constructor
            // is used, not the default of 100.
            SearchAsync = (query, _, cancellationToken) => SearchLocalAsync(query, cancellationToken);
        }

        /// <summary>
        /// 读取完整结果集的兼容搜索方式。
        /// </summary>
        internal Func<string, string, CancellationToken, Task<IReadOnlyList<SearchResultItem>>> SearchAsync { get; }

        /// <summary>
        /// 基于增量更新的搜索方式。
        /// </summary>
        public Func<string, string, CancellationToken, IAsyncEnumerable<SearchUpdate>>? SearchUpdatesAsync { get; init; }

        /// <summary>
        /// 窗口标题。
        /// </summary>
        public string Title { get; init; } = "搜索";

        /// <summary>
        /// 搜索框占位文本。
        /// </summary>
        public string Placeholder { get; init; } = "输入关键词";

        /// <summary>
        /// 初始查询文本。
        /// </summary>
        public string InitialQuery { get; init; } = string.Empty;

        /// <summary>
        /// 搜索框问句标题。
        /// </summary>
        public string SearchTitle { get; init; } = string.Empty;

        /// <summary>
        /// 搜索框 HC 几何图标。支持 "geo:Toolbar_Search24"、"mi:Search"、"fa:Solid_Search" 格式。
        /// </summary>
        public object? SearchIcon { get; init; } = "fa:Solid_Search";

        /// <summary>
        /// 输入防抖时间。
        /// </summary>
        public TimeSpan DebounceInterval { get; init; } = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// 空查询时是否也调用搜索回调。
        /// true 适合数据会随光标、选区或频繁变化的查询（如代码标签）；
        /// false 适合默认展示固定候选项的查询（如搜索匹配）。
        /// </summary>
        public bool SearchOnEmptyQuery { get; init; } = true;

        /// <summary>
        /// 最大结果数量。
        /// 纯前端本地搜索会在后台排序后夹取；Search API 等会执行外部 IO 的操作必须自行限制返回数量。
        /// </summary>
        public int MaxResultCount { get; init; } = 100;

        /// <summary>
        /// 窗口宽度。
        /// </summary>
        public double Width { get; init; } = 800;

        /// <summary>
        /// 列表区域最多显示的结果数量，超出后滚动。
        /// </summary>
        public int MaxVisibleResultCount { get; init; } = 8;

        /// <summary>
        /// 单个结果行高。
        /// </summary>
        public double ResultRowHeight { get; init; } = SearchWindow.DefaultResultRowHeight;

        /// <summary>
        /// 调用方回调启动后隐藏窗口。
        /// </summary>
        public bool HideOnResultInvoked { get; init; } = true;

        /// <summary>
        /// 隐藏窗口时清空查询文本。
        /// </summary>
        public bool ClearQueryOnHide { get; init; } = true;

        /// <summary>
        /// 是否固定窗口。
        /// </summary>
        public bool IsPinned { get; init; }

        /// <summary>
        /// 窗口位置。
        /// </summary>
        public WindowLocation Location { get; init; } = WindowLocation.UpperCenter;

        /// <summary>
        /// 空查询时的提示文本。
        /// </summary>
        public string EmptyQueryText { get; init; } = string.Empty;

        /// <summary>
        /// 无结果时的提示文本。
        /// </summary>
        public string NoResultsText { get; init; } = "没有找到匹配结果";

        /// <summary>
        /// 搜索中的提示文本。
        /// </summary>
        public string LoadingText { get; init; } = string.Empty;

        /// <summary>
        /// 搜索失败时的提示文本。
        /// </summary>
        public string SearchFailedText { get; init; } = "搜索失败，请重试";

        /// <summary>
        /// 搜索结果项模板。
        /// 模板可用 CommonItem.Title/Data，也可用 SearchResultItem 的其他公开属性。
        /// </summary>
        public DataTemplate? ItemTemplate { get; init; }

        /// <summary>
        /// 左侧快捷输入区。
        /// </summary>
        public IReadOnlyList<SearchInputPreset> InputPresets
        {
            get => _inputPresets;
            init
            {
                ArgumentNullException.ThrowIfNull(value);
                // Same copy-then-validate rule as Keywords: the array is a snapshot of the
                // caller's presets, and a null entry rejects the whole set.
                SearchInputPreset[] presets = [.. value];
                if (presets.Any(preset => preset is null))
                {
                    throw new ArgumentException("快捷输入集合不能包含 null。", nameof(value));
                }
                _inputPresets = presets;
            }
        }

        /// <summary>
        /// 搜索框右侧顶栏按钮。
        /// </summary>
        public SearchToolbarAction? ToolbarAction { get; init; }

        /// <summary>
        /// 搜索栏右键菜单工厂。
        /// </summary>
        public Func<SearchWindow, System.Windows.Controls.ContextMenu?>? SearchHeaderContextMenuFactory { get; init; }

        /// <summary>
        /// 搜索结果行右键菜单工厂，参数 3 为当前搜索文本。
        /// </summary>
        public Func<SearchWindow, SearchResultItem, string, System.Windows.Controls.ContextMenu?>? ResultContextMenuFactory { get; init; }

        /// <summary>
        /// 精确到结果行的处理器，参数 3 为当前搜索文本。
        /// </summary>
        public Func<SearchWindow, SearchResultItem, string, Task>? ResultHandlerAsync { get; init; }

        /// <summary>
        /// 搜索窗口函数调用失败通知。
        /// </summary>
        public Action<Exception>? InteractionFailed { get; init; }

        /// <summary>
        /// 搜索回调失败通知。
        /// </summary>
        public Action<Exception>? SearchFailed { get; init; }

        /// <summary>
        /// This is reached only through the callback created by the item-list constructor. It moves
        /// the ranking off the calling thread and returns a task that can be cancelled.
        /// </summary>
        private Task<IReadOnlyList<SearchResultItem>> SearchLocalAsync(string query, CancellationToken cancellationToken)
        {
            // The limit is read on the calling thread and captured in a local, so the background
            // delegate uses a fixed value.
            int maxResultCount = MaxResultCount;
            // Passing the token to Task.Run means a search cancelled before it starts ends as a
            // cancelled task without running the delegate.
            return Task.Run(() =>
            {
                // A second check covers cancellation that happens while the work is still waiting
                // in the thread pool.
                cancellationToken.ThrowIfCancellationRequested();
                // The `?? []` fallback gives an empty source if no list was stored. The token is
                // passed on so a long ranking can stop partway, and the limit caps how many
                // results are returned.
                return SearchMatcher.FilterAndRank(_localItems ?? [], query, maxResultCount, cancellationToken);
            }, cancellationToken);
        }
    }
}
