/*
 * Keeps the one launcher window and shows it. Each Show reloads the settings and rebuilds the window
 * only when they changed, remembers the window that was in front (the browser bridge reads the
 * browser behind it), asks the browser catalog cache for a refresh, and, when the setting is on,
 * starts reading the selected text before the launcher takes focus and fills it in as the query.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.Applications.Search;

/// <summary>启动器窗口的宿主：按设置创建、复用并显示搜索窗口。</summary>
public static class SearchHost
{
    private static SearchWindow? _current;
    private static string? _settingsKey;
    private static nint _externalWindow;

    /// <summary>当前的启动器窗口；尚未创建或已关闭时为 <see langword="null"/>。</summary>
    public static SearchWindow? Current => _current;

    /// <summary>记下前台窗口，只要它不属于本程序。</summary>
    public static void CaptureExternalWindow()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        var ownWindows = Application.Current?.Windows.OfType<Window>().Select(static window => new WindowInteropHelper(window).Handle) ?? [];
        if (foreground != IntPtr.Zero && !ownWindows.Contains(foreground))
        {
            _externalWindow = foreground;
        }
    }

    /// <summary>显示启动器；设置变化后先按新设置重建窗口。</summary>
    public static SearchWindow Show()
        => ApplicationDispatcher.Invoke(ApplicationDispatcher.Resolve(_current?.Dispatcher), ShowCore);

    private static SearchWindow ShowCore()
    {
        CaptureExternalWindow();
        var settings = SearchSettingsStore.Load();
        if (settings.LoadError is not null)
        {
            Trace.TraceWarning("Search settings could not be read: {0}", settings.LoadError);
        }

        // The simulated copy must reach the window that was in front, so it starts before the
        // launcher is shown.
        var selection = settings.SelectedTextEnabled ? new CancellationTokenSource() : null;
        var selectedText = selection is null ? null : SelectedTextQuery.BeginReadAsync(settings.SelectedTextMaxLength, selection.Token);

        var options = settings.ToDefaultSearchOptions();
        options.PreferredWindow = _externalWindow;
        options.Placeholder = "搜索文件、网址、常用文本和剪贴板，或输入算式";
        options.LoadingText = "正在搜索…";
        options.ProviderFailed = static failure => Trace.TraceWarning("Search provider {0} failed: {1}", failure.ProviderId, failure.Exception);
        options.InteractionFailed = static exception => AppHelper.ShowWarning("搜索操作失败：" + exception.Message);

        var key = SearchSettingsStore.CreateSnapshotKey(settings);
        if (_current is null || key != _settingsKey)
        {
            var previous = _current;
            var window = new SearchWindow(ApplicationSearchRunner.CreateWindowOptions(DefaultSearchCatalog.CreateOptions(options)));
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_current, window))
                {
                    _current = null;
                }
            };
            _current = window;
            _settingsKey = key;
            previous?.Close();
        }

        BrowserCatalogCache.Shared.RequestRefresh(options.CreateBrowserRequest());
        _current.ShowSearch();
        if (selectedText is not null)
        {
            _ = new SearchSelectionPrefill(_current, selectedText, selection!);
        }

        return _current;
    }
}
