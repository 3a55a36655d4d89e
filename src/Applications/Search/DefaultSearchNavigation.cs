/*
 * The launcher's navigation: one input preset per source that has a provider, in the saved source
 * order, after an "all" preset; the filter that keeps only the chosen source's providers; the
 * header menu that jumps to a management page; and opening the management window.
 */
using System.Windows.Controls;
using ValroTra.UI.Controls;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>快捷来源按钮、来源筛选、搜索栏菜单与搜索管理入口。</summary>
internal static class DefaultSearchNavigation
{
    /// <summary>不限来源时的搜索标题。</summary>
    internal const string AllTitle = "全部";

    private const string AllIcon = "fa:Solid_Search";

    /// <summary>
    /// “全部”之后按来源顺序为每个有提供器的来源生成一个按钮；再次点击已选中的来源回到“全部”。
    /// </summary>
    public static IReadOnlyList<SearchInputPreset> CreatePresets(
        IReadOnlyList<ISearchProvider> providers,
        string[]? order)
    {
        ArgumentNullException.ThrowIfNull(providers);
        var present = providers
            .Select(static provider => SearchSourceOrder.GetSourceId(provider.Id))
            .Where(static id => id.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var presets = new List<SearchInputPreset>
        {
            new(AllTitle, static (window, _) => window.SetSearchHeader(AllTitle, AllIcon))
            {
                Icon = AllIcon,
                ToolTip = "搜索全部来源",
                CategoryKey = ApplicationSearchRunner.AllCategoryKey,
            },
        };
        foreach (var id in SearchSourceOrder.Normalize(order))
        {
            if (!present.Contains(id) || SearchSourceOrder.Find(id) is not { } source)
            {
                continue;
            }

            presets.Add(new SearchInputPreset(
                source.Title,
                (window, _) =>
                {
                    var selected = string.Equals(window.SearchTitle, source.Title, StringComparison.Ordinal);
                    window.SetSearchHeader(selected ? AllTitle : source.Title, selected ? AllIcon : source.Icon);
                })
            {
                Icon = source.Icon,
                ToolTip = source.Description,
                CategoryKey = source.Id,
            });
        }

        return presets;
    }

    /// <summary>
    /// 标题为空、“全部”或不是来源标题时，所有提供器都参与；否则只有属于该来源的提供器参与。
    /// </summary>
    public static bool IncludesProvider(ISearchProvider provider, string searchTitle)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var title = searchTitle?.Trim() ?? string.Empty;
        if (title.Length == 0 || title == AllTitle)
        {
            return true;
        }

        var source = SearchSourceOrder.AllDefinitions.FirstOrDefault(definition => definition.Title == title);
        return source is null
            || string.Equals(SearchSourceOrder.GetSourceId(provider.Id), source.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>在搜索窗口的调度器上打开（或切换到）搜索管理的指定页。</summary>
    public static void OpenManagement(SearchWindow window, SearchManagementPage page)
    {
        ArgumentNullException.ThrowIfNull(window);
        SearchManagementHost.Show(window.Dispatcher, page);
    }

    /// <summary>搜索栏右键菜单：打开搜索管理的各页。</summary>
    public static ContextMenu? CreateHeaderMenu(SearchWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var menu = new ContextMenu();
        (SearchManagementPage Page, string Header, string Icon)[] pages =
        [
            (SearchManagementPage.Sources, "搜索来源与顺序", "fa:Solid_Cog:#63727F"),
            (SearchManagementPage.Folders, "文件夹", "fa:Regular_FolderOpen:#B58B48"),
            (SearchManagementPage.Urls, "网址与搜索站点", "fa:Regular_Globe:#508996"),
            (SearchManagementPage.Texts, "常用文本", "fa:Regular_FileAlt:#957FA3"),
            (SearchManagementPage.Clipboard, "剪贴板", "fa:Regular_Clipboard:#729A8E"),
            (SearchManagementPage.Calculator, "计算与划词", "fa:Solid_Calculator:#498A77"),
            (SearchManagementPage.Browser, "浏览器书签与历史", "fa:Regular_Bookmark:#508996"),
        ];
        foreach (var (page, header, icon) in pages)
        {
            var item = new MenuItem { Header = header, Icon = new IconControl { Icon = icon, Width = 16, Height = 16 } };
            item.Click += (_, _) => OpenManagement(window, page);
            menu.Items.Add(item);
        }

        return menu;
    }
}
