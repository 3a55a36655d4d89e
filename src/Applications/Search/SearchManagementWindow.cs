/*
 * The search-management window: one tab per SearchManagementPage. Sources lists every source with
 * its switch and lets the user reorder them; Folders, Urls and Texts edit their catalogs in grids
 * and take bulk imports; Clipboard, Calculator and Browser hold their sources' switches and
 * options. The window edits a settings object loaded for it and writes it only on 保存, through
 * SearchSettingsStore.Save; SettingsSaved then tells the host to show the launcher again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.Win32;

namespace ValroTra.Applications.Search;

/// <summary>搜索管理窗口：来源、文件夹、网址、常用文本、剪贴板、计算与浏览器设置。</summary>
public sealed class SearchManagementWindow : Window
{
    /// <summary>每个来源的开关在设置中的位置。</summary>
    private static readonly Dictionary<string, (Func<SearchSettings, bool> Get, Action<SearchSettings, bool> Set)> SourceSwitches =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [SearchSourceOrder.Text] = (static s => s.TextSearchEnabled, static (s, v) => s.TextSearchEnabled = v),
            [SearchSourceOrder.Calculator] = (static s => s.CalculatorEnabled, static (s, v) => s.CalculatorEnabled = v),
            [SearchSourceOrder.ClipboardCurrent] = (static s => s.CurrentClipboardEnabled, static (s, v) => s.CurrentClipboardEnabled = v),
            [SearchSourceOrder.ClipboardCommon] = (static s => s.ClipboardCommonEnabled, static (s, v) => s.ClipboardCommonEnabled = v),
            [SearchSourceOrder.ClipboardHistory] = (static s => s.ClipboardHistoryEnabled, static (s, v) => s.ClipboardHistoryEnabled = v),
            [SearchSourceOrder.Files] = (static s => s.FileSearchEnabled, static (s, v) => s.FileSearchEnabled = v),
            [SearchSourceOrder.BrowserBookmarks] = (static s => s.BrowserBookmarksEnabled, static (s, v) => s.BrowserBookmarksEnabled = v),
            [SearchSourceOrder.BrowserHistory] = (static s => s.BrowserHistoryEnabled, static (s, v) => s.BrowserHistoryEnabled = v),
            [SearchSourceOrder.Url] = (static s => s.UrlSearchEnabled, static (s, v) => s.UrlSearchEnabled = v),
            [SearchSourceOrder.Ip] = (static s => s.IpSearchEnabled, static (s, v) => s.IpSearchEnabled = v),
        };

    private static readonly Dictionary<string, string> ColumnHeaders = new()
    {
        ["Path"] = "路径", ["IsEnabled"] = "启用", ["IncludeSubdirectories"] = "含子文件夹", ["Title"] = "标题", ["Url"] = "网址",
        ["Keywords"] = "关键词", ["Notes"] = "备注", ["HomeUrl"] = "主页", ["Content"] = "内容", ["Group"] = "分组",
    };

    /// <summary>
    /// The Switch, Field and template bindings write into this object as the user edits. The object
    /// therefore holds those edits even if the window is closed with 取消; only
    /// SearchSettingsStore.Save writes them out.
    /// </summary>
    private readonly SearchSettings _settings;
    /// <summary>
    /// Holds the source order and switches shown on the first tab. These reach _settings only in
    /// Save.
    /// </summary>
    private readonly ObservableCollection<SearchSourceListItem> _sources;
    /// <summary>
    /// The new collection holds the same entry objects as settings.Folders. Cell edits in a grid
    /// change those entries at once, while rows added or removed apply only when Save copies the
    /// collection back. The same holds for _urls and _texts.
    /// </summary>
    private readonly ObservableCollection<SearchFolderEntry> _folders;
    private readonly ObservableCollection<SearchUrlEntry> _urls;
    private readonly ObservableCollection<SearchTextEntry> _texts;
    private readonly TabControl _tabs = new();
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public SearchManagementWindow(SearchSettings settings, SearchManagementPage initialPage = SearchManagementPage.Sources)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Each id from Normalize must have a definition and a SourceSwitches entry, because both
        // are looked up directly here and in Save. A new source needs entries in both places.
        _sources = new(SearchSourceOrder.Normalize(settings.SourceOrder)
            .Select(static id => SearchSourceOrder.Find(id)!)
            .Select(definition => new SearchSourceListItem(definition, SourceSwitches[definition.Id].Get(settings))));
        _folders = new(settings.Folders ?? []);
        _urls = new(settings.Urls ?? []);
        _texts = new(settings.Texts ?? []);

        Title = "搜索管理";
        Width = 760;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The tabs are added in the same order as the SearchManagementPage members, because
        // SelectPage uses the member's number as the tab index. For example, Browser is 6, which
        // selects the seventh tab, 浏览器.
        _tabs.Items.Add(Page("来源与顺序", CreateSourcesPage()));
        _tabs.Items.Add(Page("文件夹", CreateFoldersPage()));
        _tabs.Items.Add(Page("网址", CreateUrlsPage()));
        _tabs.Items.Add(Page("常用文本", CreateTextsPage()));
        // SourceSwitch binds to the same SearchSourceListItem that the first tab lists, so both
        // tabs edit one object. The switch must therefore be built after _sources is filled.
        _tabs.Items.Add(Page("剪贴板", Stack(
            SourceSwitch(SearchSourceOrder.ClipboardCurrent),
            SourceSwitch(SearchSourceOrder.ClipboardHistory),
            SourceSwitch(SearchSourceOrder.ClipboardCommon))));
        _tabs.Items.Add(Page("计算与划词", Stack(
            SourceSwitch(SearchSourceOrder.Calculator),
            Switch("显示千分位格式", nameof(SearchSettings.CalculatorThousandsEnabled)),
            Switch("显示中文大写金额", nameof(SearchSettings.CalculatorChineseUppercaseEnabled)),
            Switch("单位换算（如 5 km to mi）", nameof(SearchSettings.UnitConversionEnabled)),
            Switch("打开搜索时用选中的文字作为查询", nameof(SearchSettings.SelectedTextEnabled)),
            Field("选中文字最多取用的字符数", nameof(SearchSettings.SelectedTextMaxLength)))));
        _tabs.Items.Add(Page("浏览器", Stack(
            SourceSwitch(SearchSourceOrder.BrowserBookmarks),
            SourceSwitch(SearchSourceOrder.BrowserHistory),
            Field("浏览器（如 chrome、msedge；留空自动选择）", nameof(SearchSettings.BrowserName)),
            Field("读取最近多少天的历史记录", nameof(SearchSettings.BrowserHistoryDays)),
            Field("历史记录最多读取条数", nameof(SearchSettings.BrowserHistoryLimit)))));

        // IsDefault makes Enter press 保存, and IsCancel makes Esc press 取消.
        var save = new Button { Content = "保存", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "取消", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        cancel.Click += (_, _) => Close();
        var footer = new DockPanel { Margin = new Thickness(8) };
        // Both buttons dock right in the order they are added, so 取消 ends up rightmost with 保存 to
        // its left. _status is added last and fills the remaining width.
        DockPanel.SetDock(cancel, Dock.Right);
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        footer.Children.Add(_status);
        var root = new DockPanel();
        // The footer is added before the tabs so that it takes the bottom edge and the tabs fill
        // the rest.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(_tabs);
        Content = root;
        // This must run after all seven tabs are added, since it selects a tab by index.
        SelectPage(initialPage);
    }

    /// <summary>保存成功后发出，宿主据此按新设置重新显示启动器。</summary>
    public event EventHandler? SettingsSaved;

    /// <summary>切换到指定页；页的顺序与 <see cref="SearchManagementPage"/> 相同。</summary>
    public void SelectPage(SearchManagementPage page) => _tabs.SelectedIndex = (int)page;

    private void Save()
    {
        // The source order and switches are copied into _settings before the template check. If
        // that check fails, they stay changed in memory even though nothing is written.
        _settings.SourceOrder = [.. _sources.Select(static source => source.Id)];
        foreach (var source in _sources)
        {
            SourceSwitches[source.Id].Set(_settings, source.IsEnabled);
        }

        _settings.Folders = [.. _folders];
        _settings.Urls = [.. _urls];
        _settings.Texts = [.. _texts];
        // Only the trimmed text is checked; the stored template keeps the value as typed. On
        // failure, the window stays open on the 网址 tab so the user can correct the template.
        if (!SearchSettings.IsValidWebSearchTemplate(_settings.WebSearchUrlTemplate?.Trim() ?? string.Empty))
        {
            _tabs.SelectedIndex = (int)SearchManagementPage.Urls;
            _status.Text = "网页搜索地址必须是 HTTP 或 HTTPS 地址，并包含 {searchText}。";
            return;
        }

        try
        {
            SearchSettingsStore.Save(_settings);
        }
        catch (Exception exception)
        {
            _status.Text = "保存失败：" + exception.Message;
            return;
        }

        // The window closes before SettingsSaved is raised, so the handlers already see it closed.
        Close();
        SettingsSaved?.Invoke(this, EventArgs.Empty);
    }

    private UIElement CreateSourcesPage()
    {
        var list = new ListBox
        {
            ItemsSource = _sources,
            ItemTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<CheckBox IsChecked='{Binding IsEnabled}' Content='{Binding Title}' ToolTip='{Binding Description}' Margin='2' /></DataTemplate>"),
        };
        // Move and Reorder change only _sources; the new order is kept only if Save runs.
        return WithButtons(list,
            ("上移", () => Move(list, -1)),
            ("下移", () => Move(list, 1)),
            ("恢复默认顺序", () => Reorder(SearchSourceOrder.DefaultOrder)));
    }

    private UIElement CreateFoldersPage()
    {
        var grid = Grid(_folders);
        return WithButtons(grid,
            ("添加文件夹…", () =>
            {
                var dialog = new OpenFolderDialog { Multiselect = true, Title = "选择要搜索的文件夹" };
                if (dialog.ShowDialog(this) != true) return;
                foreach (var folder in dialog.FolderNames)
                {
                    // Each picked folder is normalized before the duplicate check, which ignores
                    // case. This also drops repeats within a single pick, because _folders grows
                    // inside the loop. A path that fails normalization is dropped without a
                    // message.
                    if (SearchSettings.TryNormalizeFolderPath(folder, out var path)
                        && !_folders.Any(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        _folders.Add(new SearchFolderEntry { Path = path });
                    }
                }
            }),
            ("删除", () => RemoveSelected(grid, _folders)),
            ("恢复默认文件夹", () =>
            {
                // The list is replaced with the folders from a freshly built default settings
                // object.
                _folders.Clear();
                foreach (var folder in SearchSettings.CreateDefault().Folders) _folders.Add(folder);
            }));
    }

    private UIElement CreateUrlsPage()
    {
        var grid = Grid(_urls);
        var import = ImportBox("每行一个链接：网址；标题<Tab>网址<Tab>关键词；标题 | 网址 | 关键词；或 [标题](网址)。网址中可用 {searchText} 表示搜索词。");
        var template = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        // The template box binds straight to _settings with PropertyChanged. Every keystroke
        // therefore writes through, and Save checks the latest text.
        template.SetBinding(TextBox.TextProperty, new Binding(nameof(SearchSettings.WebSearchUrlTemplate)) { Source = _settings, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        var panel = new DockPanel();
        var header = Stack(new TextBlock { Text = "网页搜索地址（{searchText} 为搜索词）" }, template);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(WithButtons(grid,
            ("识别并添加", () =>
            {
                var result = SearchBatchImport.ParseUrls(import.Text);
                var added = 0;
                // An entry is skipped when an existing URL matches it exactly, including case.
                // Because _urls grows inside the loop, a repeat within the same batch is also
                // added only once. For example, 5 parsed entries with 2 already present gives "添加
                // 3".
                foreach (var entry in result.Entries.Where(entry => !_urls.Any(url => url.Url == entry.Url)))
                {
                    _urls.Add(entry);
                    added++;
                }

                _status.Text = $"添加 {added} 个链接；无效 {result.InvalidLines} 行，重复 {result.DuplicateLines} 行。";
                import.Clear();
            }),
            ("删除", () => RemoveSelected(grid, _urls))));
        return WithImport(panel, import);
    }

    private UIElement CreateTextsPage()
    {
        var grid = Grid(_texts);
        var import = ImportBox("粘贴要添加的文本；按行导入时，行首到第一个 Tab 为标题。");
        // The combo's item order must match the SearchTextImportMode members, because the selected
        // index is cast to that enum. For example, index 1 is 按空行分段.
        var mode = new ComboBox { ItemsSource = new[] { "按行", "按空行分段", "整体一条" }, SelectedIndex = 0, Margin = new Thickness(0, 4, 0, 0) };
        var group = new TextBox { Margin = new Thickness(0, 4, 0, 0), ToolTip = "分组（可留空）" };
        void AddTexts(IEnumerable<SearchTextEntry> entries)
        {
            var added = 0;
            // Text entries are deduplicated by exact Content against _texts as it grows. The
            // phrase packs can therefore be added twice without creating copies.
            foreach (var entry in entries.Where(entry => !_texts.Any(text => text.Content == entry.Content)))
            {
                _texts.Add(entry);
                added++;
            }

            _status.Text = $"添加 {added} 条常用文本。";
        }

        var buttons = WithButtons(grid,
            ("导入文本", () =>
            {
                AddTexts(SearchBatchImport.ParseTexts(import.Text, (SearchTextImportMode)mode.SelectedIndex, group.Text));
                import.Clear();
            }),
            ("添加工作沟通短语", () => AddTexts(SearchBatchImport.CreatePhrasePack(work: true))),
            ("添加日常回复短语", () => AddTexts(SearchBatchImport.CreatePhrasePack(work: false))),
            ("删除", () => RemoveSelected(grid, _texts)));
        var options = Stack(new TextBlock { Text = "导入方式与分组" }, mode, group);
        DockPanel.SetDock(options, Dock.Bottom);
        var panel = new DockPanel();
        panel.Children.Add(options);
        panel.Children.Add(buttons);
        return WithImport(panel, import);
    }

    private CheckBox SourceSwitch(string id)
    {
        // First throws if the id isn't in _sources, so this relies on Normalize returning every id
        // that the pages ask for.
        var source = _sources.First(item => item.Id == id);
        var box = new CheckBox { Content = source.Title + "：" + source.Description, Margin = new Thickness(0, 4, 0, 4) };
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(SearchSourceListItem.IsEnabled)) { Source = source });
        return box;
    }

    private CheckBox Switch(string text, string property)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 4) };
        // The property must be a bool on SearchSettings. The binding writes back to _settings when
        // the box is ticked.
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Source = _settings });
        return box;
    }

    private UIElement Field(string label, string property)
    {
        var box = new TextBox { Margin = new Thickness(0, 2, 0, 6), MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 200 };
        // Number fields go through WPF's text conversion. Text that can't be converted, such as
        // "abc" for BrowserHistoryDays, leaves the property at its last valid value.
        box.SetBinding(TextBox.TextProperty, new Binding(property) { Source = _settings, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return Stack(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) }, box);
    }

    private static DataGrid Grid<T>(ObservableCollection<T> items)
    {
        // CanUserAddRows is false, so rows can only be added through the buttons beside each grid.
        // Columns are generated from the entry type's public properties.
        var grid = new DataGrid { ItemsSource = items, CanUserAddRows = false, AutoGenerateColumns = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.AutoGeneratingColumn += (_, e) => e.Column.Header = ColumnHeaders.GetValueOrDefault(e.PropertyName, e.PropertyName);
        return grid;
    }

    private static TextBox ImportBox(string hint) => new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        Height = 90,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        ToolTip = hint,
        Margin = new Thickness(0, 6, 0, 0),
    };

    private static UIElement WithImport(UIElement content, TextBox import)
    {
        var panel = new DockPanel();
        DockPanel.SetDock(import, Dock.Bottom);
        panel.Children.Add(import);
        panel.Children.Add(content);
        return panel;
    }

    private static UIElement WithButtons(UIElement content, params (string Text, Action Click)[] actions)
    {
        var buttons = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        foreach (var (text, click) in actions)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (_, _) => click();
            buttons.Children.Add(button);
        }

        var panel = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        panel.Children.Add(buttons);
        panel.Children.Add(content);
        return panel;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static TabItem Page(string header, UIElement content)
        => new() { Header = header, Content = new Border { Padding = new Thickness(10), Child = content } };

    private void Move(ListBox list, int offset)
    {
        var index = list.SelectedIndex;
        // A move with nothing selected, or one that would go past either end, is ignored. For
        // example, index 0 with offset -1 returns without changing anything.
        if (index < 0 || index + offset < 0 || index + offset >= _sources.Count) return;
        _sources.Move(index, index + offset);
        // Selection follows the moved item, so repeated clicks keep moving the same source.
        list.SelectedIndex = index + offset;
    }

    private void Reorder(IEnumerable<string> order)
    {
        var index = 0;
        foreach (var id in order)
        {
            // Each listed id is moved to the next position in turn. Ids not listed stay after the
            // listed ones, in their current order. For example, order [A, B] applied to [C, B, A]
            // gives [A, C, B] and then [A, B, C].
            _sources.Move(_sources.IndexOf(_sources.First(source => source.Id == id)), index++);
        }
    }

    private static void RemoveSelected<T>(DataGrid grid, ObservableCollection<T> items)
    {
        // ToArray takes the selection first, because removing items from the collection changes
        // SelectedItems while it would be enumerated.
        foreach (var item in grid.SelectedItems.OfType<T>().ToArray()) items.Remove(item);
    }
}
