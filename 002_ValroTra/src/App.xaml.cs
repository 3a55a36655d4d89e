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
        StartClipboard();
        RegisterFilePreview();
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

    /// <summary>
    /// 启动剪贴板：新记录经 AppHelper 通知，点击通知打开剪贴板窗口；随后静默开始监听。
    /// 文件预览由预览窗口自行通过 ConfigureFilePreviewAction 注册；剪贴板窗口的退出请求会先保存并停止剪贴板，再结束程序。
    /// </summary>
    private static void StartClipboard()
    {
        Clipboard.ClipboardWindowHost.Configure(new Clipboard.ClipboardWindowHostOptions
        {
            CaptureNotificationAction = (item, _) => Utilities.AppHelper.ShowInformation(
                item switch
                {
                    Clipboard.TextClipboardItem text => "已记录文本：" + (text.DisplayTitle.Length > 60 ? text.DisplayTitle[..60] + "…" : text.DisplayTitle),
                    Clipboard.ImageClipboardItem image => $"已记录图片：{image.PixelWidth} × {image.PixelHeight}",
                    Clipboard.FileClipboardItem files => $"已记录 {files.FilePaths.Length} 个文件",
                    _ => "已记录剪贴板内容"
                },
                () => Clipboard.ClipboardWindowHost.Show()),
        });
        Clipboard.ClipboardWindowHost.StartSilent();
    }

    /// <summary>
    /// 把文件预览窗口注册为剪贴板的文件预览动作。
    /// </summary>
    private void RegisterFilePreview()
    {
        Clipboard.ClipboardWindowHost.ConfigureFilePreviewAction(path => Dispatcher.Invoke(() => FilePreview.Views.FilePreviewWindow.ShowPreview(path)));
    }
}
