/*
 * The program's start. It runs with no main window and explicit shutdown: at start it opens the
 * launcher, starts the clipboard manager silently and registers the file-preview window as the
 * clipboard's file preview action. A notification-area icon calls the parts up again (launcher,
 * clipboard window, desktop pet) and ends the program once the clipboard has saved and stopped.
 * A clipboard session that refuses to start over an unreadable data file is shown as an error and
 * the rest of the program keeps running.
 */
using System.IO;
using System.Windows;

namespace ValroTra;

/// <summary>
/// 程序入口：不带主窗口运行，在启动时创建并启动各部分。
/// </summary>
public partial class App : Application
{
    private System.Windows.Forms.NotifyIcon? _notifyIcon;

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartLauncher();
        StartClipboard();
        RegisterFilePreview();
        CreateNotifyIcon();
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
    /// 文件预览由 <see cref="RegisterFilePreview"/> 注册；剪贴板窗口的退出请求会先保存并停止剪贴板，再结束程序。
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
        RunClipboard(Clipboard.ClipboardWindowHost.StartSilent);
    }

    /// <summary>
    /// 调用剪贴板入口；数据文件无法读取时剪贴板会话拒绝启动，这时以错误通知显示会话的说明，程序其余部分照常运行。
    /// </summary>
    private static void RunClipboard(Action action)
    {
        try
        {
            action();
        }
        catch (InvalidDataException exception)
        {
            Utilities.AppHelper.ShowError(exception.Message);
        }
    }

    /// <summary>
    /// 把文件预览窗口注册为剪贴板的文件预览动作。
    /// </summary>
    private void RegisterFilePreview()
    {
        Clipboard.ClipboardWindowHost.ConfigureFilePreviewAction(path => Dispatcher.Invoke(() => FilePreview.Views.FilePreviewWindow.ShowPreview(path)));
    }

    /// <summary>
    /// 通知区域图标：双击或“搜索”打开启动器，菜单还可打开剪贴板窗口、显示桌面宠物和退出程序。
    /// </summary>
    private void CreateNotifyIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("搜索", null, (_, _) => ValroTra.Applications.Search.SearchHost.Show());
        menu.Items.Add("剪贴板", null, (_, _) => RunClipboard(() => Clipboard.ClipboardWindowHost.Show()));
        menu.Items.Add("桌面宠物", null, (_, _) => RunClipboard(Clipboard.ClipboardWindowHost.ShowPet));
        menu.Items.Add("退出", null, (_, _) => ExitProgram());
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ValroTra",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _notifyIcon.DoubleClick += (_, _) => ValroTra.Applications.Search.SearchHost.Show();
    }

    /// <summary>
    /// 先保存并停止剪贴板，再移除通知区域图标并结束程序；停止失败时给出警告，程序继续运行。
    /// </summary>
    private async void ExitProgram()
    {
        try
        {
            await Clipboard.ClipboardWindowHost.StopAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Utilities.AppHelper.ShowWarning($"剪贴板未能保存并停止，当前会话已保留：{exception.Message}");
            return;
        }

        _notifyIcon?.Dispose();
        _notifyIcon = null;
        Shutdown();
    }
}
