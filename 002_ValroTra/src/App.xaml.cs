using System.Windows;

namespace ValroTra;

/// <summary>
/// 程序入口：不带主窗口运行，在启动时创建并启动各部分。
/// </summary>
public partial class App : Application
{
    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartLauncher();
    }

    /// <summary>
    /// 创建并显示启动器；浏览器书签与历史读取完成时刷新它的结果。
    /// </summary>
    private void StartLauncher()
    {
        ValroTra.Applications.Search.BrowserCatalogCache.Shared.Changed += (_, _) =>
            Dispatcher.InvokeAsync(() => ValroTra.Applications.Search.SearchHost.Current?.TryRefreshResults());
        ValroTra.Applications.Search.SearchHost.Show();
    }
}
